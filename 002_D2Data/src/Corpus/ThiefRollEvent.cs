using System.Diagnostics.CodeAnalysis;

namespace D2.Data.Corpus;

/// <summary>
/// One thief roll: the action and its target, the dice and the chance, the random-generator
/// state before and after the roll, and the roll's result.
/// </summary>
public sealed record ThiefRollEvent(
    long Seq, long Tid, long T, long? Action, string? Target,
    long? Dice1, long? Dice2, long? Chance, long RngBefore, long RngAfter, bool Ret)
    : CorpusEvent(Seq, Tid);
