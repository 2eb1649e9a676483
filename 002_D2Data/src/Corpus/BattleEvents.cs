using System.Collections.Generic;

namespace D2.Data.Corpus;

/// <summary>
/// Token BATTLE_START — the start of a battle: attacking and defending groups and players,
/// the round and the state of the units.
/// </summary>
public sealed record BattleStartEvent(
    long Seq,
    long Tid,
    string AttackerGroup,
    string DefenderGroup,
    string AttackerPlayer,
    string DefenderPlayer,
    long Round,
    IReadOnlyList<UnitState> Units,
    long? RngIndex = null) : CorpusEvent(Seq, Tid);

/// <summary>
/// Token BATTLE_UNITS — the unit catalogue used by the battle.
/// </summary>
public sealed record BattleUnitsEvent(
    long Seq,
    long Tid,
    IReadOnlyList<OrderEntry> Order,
    IReadOnlyList<UnitIdentity> Units) : CorpusEvent(Seq, Tid);

/// <summary>
/// Token BATTLE_TURN — number of a round.
/// </summary>
public sealed record BattleTurnEvent(long Seq, long Tid, long Round) : CorpusEvent(Seq, Tid);

/// <summary>
/// Token BATTLE_END — battle result.
/// </summary>
public sealed record BattleEndEvent(
    long Seq,
    long Tid,
    string Winner,
    long Round,
    IReadOnlyList<UnitState> Units,
    long? RngIndex = null,
    long? T = null) : CorpusEvent(Seq, Tid);

/// <summary>Token AUTOBATTLE_FORCED — session flag.</summary>
public sealed record AutobattleForcedEvent(long Seq, long Tid) : CorpusEvent(Seq, Tid);
