using System.Collections.Generic;

namespace D2.Data.Corpus;

// One record per event kind of the corpus log, each built on the shared CorpusEvent
// (sequence number and thread id).

/// ## Armor
/// One armor event for a unit, with its result in `Ret`.
public sealed record ArmorEvent(
    long Seq,
    long Tid,
    string Unit,
    long Ret) : CorpusEvent(Seq, Tid);

/// ## Power
/// One power event for a unit, with its result in `Ret`.
public sealed record PowerEvent(
    long Seq,
    long Tid,
    string Unit,
    long Ret) : CorpusEvent(Seq, Tid);

/// ## Income
/// One player income: the six economy counters, plus the optional turn, the `Purse`
/// bank and the optional `T` round number.
public sealed record IncomeEvent(
    long Seq,
    long Tid,
    string Player,
    long Gold,
    long Infernal,
    long Life,
    long Death,
    long Runic,
    long Grove,
    long? Turn = null,
    Rules.Map.Bank? Purse = null,
    long? T = null) : CorpusEvent(Seq, Tid);

/// ## Round
/// The order list and the per-unit state at a round boundary, with the optional
/// round RNG index.
public sealed record RoundEvent(
    long Seq,
    long Tid,
    long Round,
    IReadOnlyList<OrderEntry> Order,
    IReadOnlyList<UnitState> Units,
    long? RngIndex = null) : CorpusEvent(Seq, Tid);

/// ## Turn
/// One turn begin (`After: false`) or turn end (`After: true`); `Unit` is the unit the
/// event is about, `Next` the one active after it. `Round` and `Order`/`Units` carry the
/// same round state a `RoundEvent` does.
public sealed record TurnEvent(
    long Seq,
    long Tid,
    bool After,
    string Unit,
    string Next,
    long Round,
    IReadOnlyList<OrderEntry> Order,
    IReadOnlyList<UnitState> Units) : CorpusEvent(Seq, Tid);
