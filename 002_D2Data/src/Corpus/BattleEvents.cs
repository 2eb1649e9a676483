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

/// <summary>
/// One battle out of the journal: its BATTLE_START, the BATTLE_END (null when the journal ends
/// before it) and every event between them in seq order, the start and end included.
/// </summary>
public sealed record Battle(BattleStartEvent Start, BattleEndEvent? End, IReadOnlyList<CorpusEvent> Events)
{
    /// <summary>The unit catalogue of the battle's first BATTLE_UNITS; null when it has none (v1 journals, a cut battle).</summary>
    public IReadOnlyList<UnitIdentity>? Units => Events.OfType<BattleUnitsEvent>().FirstOrDefault()?.Units;
}
