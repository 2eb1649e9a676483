/*
 * Immutable records holding AI inputs: per-stack flags and numbers, a crystal's foreign rods and
 * optional cell, and a candidate action on a rod or crystal.
 */
using System.Collections.Generic;

namespace D2.Rules.Map;

public sealed record AiNobleStackFacts(
    bool Invisible,
    bool Inside,
    bool Neutral,
    bool IsMoveTarget,
    bool SummonLeader,
    bool Allied,
    bool Human,
    bool HasSpyRiotSteal,
    bool OnlyDuelWithRod,
    int Influence,
    double Distance,
    int StatusToday,
    int StatusYesterday);

public sealed record AiCrystal(
    IReadOnlyList<string> ForeignRods,
    (int Row, int Col)? Cell,
    int CellDistance);

public readonly record struct AiRodCandidate(
    AiActionType Type,
    string Rod,
    int Crystal)
{
    /// <summary>
    /// Only AttackRod prints the rod; every other type prints the crystal, so Crystal 3 gives
    /// "plant:3".
    /// </summary>
    public override string ToString() => Type == AiActionType.AttackRod ? "attack:" + Rod : $"plant:{Crystal}";
}
