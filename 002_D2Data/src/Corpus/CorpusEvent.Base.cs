using System;
using System.Collections.Generic;

namespace D2.Data.Corpus;

/// <summary>
/// Typed representation of one corpus NDJSON event (CORPUS_FORMAT_V1.md §5). Common envelope
/// (Seq/Tid) is on the base; each variant carries the fields the §5 schema requires plus the
/// v1.4 diagnostics. Unknown <c>Kind</c> strings round-trip as <see cref="UnknownEvent"/>
/// preserving every field (§5.21), so a newer corpus with new kinds still replays under an older
/// reader.
/// </summary>
public abstract record CorpusEvent(long Seq, long Tid);

public sealed record ProceduralEvent(long Seq, long Tid, string Site, long? Value, long Rng)
    : CorpusEvent(Seq, Tid);

/// <summary>
/// Transitions are synthetic annotations and are filtered out of the parity alignment, so they
/// never count as a mismatch.
/// </summary>
public sealed record TransitionEvent(long Seq, long Tid, long T, string Name, string? BinAddr)
    : CorpusEvent(Seq, Tid);

/// <summary>
/// The relation and battle counters are nullable, but Rng is required on every builtin call.
/// </summary>
public sealed record BuiltinEvent(long Seq, long Tid, long T, string Name, string? BinAddr,
    long Rng, long? Rel, long? RelAfter, long? CoreBattles, long? CoreBattles2) : CorpusEvent(Seq, Tid);

/// <summary>
/// The callee address is kept as a separate segment and offset, and RngBefore and RngAfter let
/// replay compare the generator state across the call.
/// </summary>
public sealed record DynCallEvent(long Seq, long Tid, string? Callsite, long FnaddrSeg, long FnaddrOfs,
        long DsBefore, IReadOnlyList<long> ArgBytes, long RngBefore, long RngAfter, string? RetAddr)
    : CorpusEvent(Seq, Tid);

/// <summary>
/// Every alternative and snapshot list is nullable, so a consumer has to handle null separately
/// from an empty list. RngBefore and RngAfter bracket the decision, so replay can check how far it
/// advanced the generator.
/// </summary>
public sealed record AiDecisionEvent(long Seq, long Tid, long T, string DecisionType, string PlayerId,
        long SelfGold, long SelfUpkeep, long SelfGlobalPower, long SelfEnemies,
        long SatAvg, long EnemyPower, long BestRival, long Max, long AllyPower, long LairPower,
        string DecisionTypeName, string? Site, string? Object,
        long? ChosenRow, string? ChosenLabel, long? ChosenValue, string? ChosenReason,
        IReadOnlyList<AiRoundAlt>? Rounds, IReadOnlyList<AiPriceAlt>? Prices,
        IReadOnlyList<AiScoredAlt>? Scored, IReadOnlyList<AiFreecitiesAlt>? Freecities,
        IReadOnlyList<AiPlayer>? Players, IReadOnlyList<AiCity>? Cities,
        long RngBefore, long RngAfter, string? RetAddr, long SeqEnd)
    : CorpusEvent(Seq, Tid);

public sealed record AiRoundAlt(string Type, string? Object, long Time,
    long? Speed, long? Gold, long? Upkeep, long? Needed, long? Turns);

public sealed record AiPriceAlt(string? Which, long? Offer);

public sealed record AiScoredAlt(string Type, string? Object, long Score, int Picked);

public sealed record AiFreecitiesAlt(string Class, string? Entity, long Meet, long Border, long Zoc, long Enemy);

public sealed record AiPlayer(string Player, long? Rel, long? Tax, long? CityCount, long? SatAvg,
    long? Faith, long? GoldDebt, long? Income, long? Military);

/// <summary>
/// Only the player and coordinates are required; every other city figure may be absent.
/// </summary>
public sealed record AiCity(string Player, long CX, long CY, long? Size, long? Pop, long? DistCap,
    long? Garrison, long? Need);

/// <summary>
/// Accept and Ret are nullable, so an answer can be recorded without an accept flag or a return
/// value.
/// </summary>
public sealed record AiAnswerEvent(long Seq, long Tid, long T, string Kind, string Player, string Proposer,
        long? Rel, long? Gold, long? Price, string Object, long? Roll, bool? Accept,
        long RngBefore, long RngAfter, string? RetAddr, long? Ret, long SeqEnd)
    : CorpusEvent(Seq, Tid);

public sealed record AiStrategicStepEvent(long Seq, long Tid, long T, string Player, string Id,
        long Type, long Turn, long Pass, long Step, long RngBefore, long RngAfter, string? RetAddr)
    : CorpusEvent(Seq, Tid);

/// <summary>
/// GateTrained prefix-matched an <c>ai_answer</c> event (CORPUS_FORMAT_V1.md §5 v1.6): the DLL
/// substituted a trained model's answer for the original FP_* routine's computed one. Filtered
/// out of the alignment the same way <see cref="TransitionEvent"/> and the other synthetic
/// annotations are — the oracle's own events are what the parity diff compares, not the
/// substitution bookkeeping.
/// </summary>
public sealed record GateAttemptEvent(long Seq, long Tid, string Site, string Object,
        long AutoValue, long GateValue)
    : CorpusEvent(Seq, Tid);

/// <summary>
/// ui_input: a replayable appEXE-level UI input, pre-XLAT_buff (CORPUS_FORMAT_V1.md §5.22 v1.7).
/// `xb` is the raw extended-keyboard bytes that will be injected whole into
/// <c>XLAT_buff</c> at <c>DS:0xf622</c> — the consumer reads <c>XLAT_idx</c> and indexes
/// <c>XLAT_buff[XLAT_idx]</c> for the leading byte, so a multi-byte `xb` carries the
/// extended-keyboard sub-code at <c>XLAT_buff[XLAT_idx+1]</c> (`~F8`'s `0x41`, `Alt+F5`'s
/// `0x68`, etc.) — the empty case (no keystrokes pulled) is presense-only on the wire.
/// `x`/`y` are non-zero only for `lmb_click` (`MOU_X`/`MOU_Y` at injection); `text_channel`
/// is non-zero only for `text_read` (`91e8h` of the matching `Text_read_*`). Event kinds:
/// `key` / `key_repeat` / `lmb_click` / `text_read` (§5.22).
/// </summary>
public sealed record UiInputEvent(long Seq, long Tid, string Kind, byte[] Xb,
        long X, long Y, string? Object, long TextChannel, byte[]? TextPayload)
    : CorpusEvent(Seq, Tid);
