namespace D2.Data.Corpus;

using System.Collections.Generic;

using D2.Rules.Map;

// Events for the AI decision loop: the native functions the ranking calls, the per-turn budget
// banks, and the signal-ranked city list it spends the budget down.

/// <summary>
/// One native function invocation in the AI loop: DivideBank (move-budget divide), CityIdle, or one
/// queue-retry strategy. Action is the first argument's leading alias, or null for a non-alias
/// argument.
/// </summary>
public sealed record AiExecEvent(
    long Seq, long Tid, long T, string Player, long Pass,
    string Fn, AiObject? Action, long RngBefore, long RngAfter, string RetAddr, bool Ret,
    long SeqEnd) : CorpusEvent(Seq, Tid);

/// <summary>
/// A per-turn bank spend with the before/after active banks: DivideBank (Type 0/1, Reserve the
/// floor) or ReduceAICityRankBank (Type 2/3/4). Start is the turn's leftover snapshot.
/// </summary>
public sealed record AiBudgetSpendEvent(
    long Seq, long Tid, long T, string Player, long Pass, long Type, long? Reserve,
    Bank BudgetBefore, Bank BudgetAfter, Bank StartBefore, Bank StartAfter,
    Bank SpellStartBefore, Bank SpellStartAfter, string RetAddr) : CorpusEvent(Seq, Tid);

/// <summary>The signal-ranked city list SortByRank assembled.</summary>
public sealed record AiCityRankEvent(
    long Seq, long Tid, long T, string Player, long Pass, long? Count,
    IReadOnlyList<AiCityRank> Cities, string RetAddr) : CorpusEvent(Seq, Tid);
