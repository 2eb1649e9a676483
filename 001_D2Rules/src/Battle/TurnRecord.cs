/*
 * Records one attack's outcome: hit or miss, damage, target's remaining HP.
 */
namespace D2.Rules.Battle;

public sealed record TurnRecord(
    int Round,
    string Unit,
    string Target,
    bool Miss,
    int Damage,
    int TargetHpAfter,
    int Attack = 1,
    int Crit = 0);
