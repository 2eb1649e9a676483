/*
 * Picks a monster's battle action. The public Choose builds one AiContext that every helper
 * shares. It then works in a fixed order: retreat checks first, then a kill search against targets
 * reachable with the first attack, then an item when no kill was found, and a defend when nothing
 * can be targeted. Last comes an area or single-target pick. A slot stored in the context during
 * that pass is copied onto a returned Attack.
 */
using D2.Rules.Rng;

namespace D2.Rules.Battle;

/// <summary>Monster AI.</summary>
public static class BattleAi
{
    public static AiDecision Choose(BattleState state, BattleUnit unit, IRng rng, RulesConstants constants)
    {
        AiContext ctx = new AiContext(state, rng, constants);
        AiDecision d = Choose(ctx, unit);
        // A summon is chosen as an Attack; only a summon sets ctx.SummonSlot.
        if (d.Action == AiAction.Attack && ctx.SummonSlot >= 0)
        {
            // Copies the record, so the instance returned by the inner Choose stays untouched.
            d = d with { SummonSlot = ctx.SummonSlot };
        }

        return d;
    }

    private static AiDecision Choose(AiContext ctx, BattleUnit unit)
    {
        BattleState s = ctx.State;
        RulesConstants k = ctx.Constants;
        // Relative strength is computed once and reused by both retreat checks and the item
        // choice.
        double str = AiStrength.Relative(s, unit, k);

        // Retreat is checked before any target search, so it wins over attacking, items and
        // defending.
        AiDecision? retreat = AiRetreat.Check(ctx, unit, str);
        if (retreat != null)
            return retreat;
        if (AiRetreat.LeaderRetreats(s, unit, str))
            return AiDecision.Retreat;

        AttackType a1 = unit.Attack;
        var targets = BattleTargets.Possible(s, unit, a1, false);
        int dmg = 0;
        BattleUnit? kill = null;
        if (targets.Count > 0)
        {
            // Damage is estimated only when a target exists. With dmg 0 no kill is searched, and
            // ChooseSingle receives 0.
            dmg = AiTargets.DamageEstimate(ctx, unit);
            if (dmg > 0)
                kill = AiTargets.SelectKill(ctx, targets, dmg, AiTargets.KillSource(unit));
        }

        // An item is considered only when no kill was found, so a killing attack takes precedence
        // over item use.
        if (kill == null && AiItems.Choose(ctx, unit, str) is { } item)
            return item;

        // a castable Light among the same-attack units is a possible target
        bool extraRareTarget = a1.Class == AttackClass.TransformSelf &&
                               AiRareTargets.TransformSelfPossible(s, unit);
        if (targets.Count == 0 && !extraRareTarget)
            return AiDecision.Defend;

        // Area attacks go to ChooseArea even when a kill target was found.
        if (a1.Reach == AttackReach.All)
            return ChooseArea(ctx, unit, targets);
        if (kill != null)
            return new AiDecision(AiAction.Attack, kill);
        return ChooseSingle(ctx, unit, targets, dmg);
    }

    private static AiDecision ChooseArea(AiContext ctx, BattleUnit unit, List<BattleUnit> targets)
    {
        AttackType a1 = unit.Attack;
        // A damaging or summon area attack defends only when every target is always immune to its
        // source and class. An empty list also counts as all immune.
        if (!Attacks.TargetsAllies(a1.Class) &&
            (AiTargets.IsDamaging(a1.Class) || a1.Class == AttackClass.Summon) &&
            targets.All(t => AiTargets.AlwaysImmune(t, a1.Source, a1.Class)))
            return AiDecision.Defend;
        // Paralyze and Petrify area attacks are used only when GroupOffence holds for this unit.
        if ((a1.Class == AttackClass.Paralyze || a1.Class == AttackClass.Petrify) &&
            !AiTargets.GroupOffence(ctx.State, unit))
            return AiDecision.Defend;
        return new AiDecision(AiAction.Attack, targets[0]);
    }

    private static AiDecision ChooseSingle(AiContext ctx, BattleUnit unit, List<BattleUnit> targets, int dmg)
    {
        AttackType a1 = unit.Attack;
        AttackType a2 = unit.Attack2;
        // With no second attack, a direct one, or a Petrify or Paralyze second, the target is searched
        // with the first attack alone.
        if (AiTargets.IsDirect(a1.Class) && (a2 == null || AiTargets.IsDirect(a2.Class) ||
                                             a2.Class is AttackClass.Petrify or AttackClass.Paralyze))
            return AiDecision.AttackOrDefend(AiTargets.FindNonAll(ctx, a1, dmg, targets));
        // A direct first attack paired with a non-direct second searches with the second;
        // otherwise the first is used.
        AttackType attack = AiTargets.IsDirect(a1.Class) ? a2 : a1;
        BattleUnit? target = AiTargets.FindAttackTarget(ctx, unit, attack, targets, dmg);
        if (target != null)
            return new AiDecision(AiAction.Attack, target);
        // the record's "Alt" attack: Light's Turn-to-Stone, else the other attack
        AttackType? alt = a1.Class == AttackClass.TransformSelf
            ? ctx.State.Rules?.AltAttackOf(a1)
            : ReferenceEquals(attack, a1) ? a2 : a1;
        if (alt == null)
            return AiDecision.Defend;
        // A direct alternative goes through FindAreaAlt, which handles both single and area reach.
        target = AiTargets.IsDirect(alt.Class) ? FindAreaAlt(ctx, alt, dmg, targets)
            : AiTargets.FindAttackTarget(ctx, unit, alt, targets, dmg);
        return AiDecision.AttackOrDefend(target);
    }

    // an area attack that is always immune falls through to defend
    private static BattleUnit? FindAreaAlt(AiContext ctx, AttackType alt, int dmg, List<BattleUnit> targets)
    {
        if (alt.Reach != AttackReach.All)
            return AiTargets.FindNonAll(ctx, alt, dmg, targets);
        // With an empty list All is true, so this returns null and the caller defends.
        return targets.All(t => AiTargets.AlwaysImmune(t, alt.Source, alt.Class))
            ? null
            : targets.FirstOrDefault();
    }
}
