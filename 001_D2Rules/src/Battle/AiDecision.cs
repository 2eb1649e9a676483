/*
 * An immutable record of one AI choice: its action, an optional target, and an item index and
 * summon slot that stay -1 unless set. Defend and Retreat are shared instances with no target.
 */
using D2.Rules.Rng;
using D2.Rules.Units;

namespace D2.Rules.Battle;

public sealed record AiDecision(
    AiAction Action,
    BattleUnit? Target,
    int ItemIndex = -1)
{
    public static readonly AiDecision Defend = new(AiAction.Defend, null);
    public static readonly AiDecision Retreat = new(AiAction.Retreat, null);

    public int SummonSlot { get; init; } = -1;

    /// Attack needs a target; without one the unit defends.
    public static AiDecision AttackOrDefend(BattleUnit? target) =>
        target == null ? Defend : new AiDecision(AiAction.Attack, target);
}
