/*
 * Picks a target for each special attack kind, with one selector per kind reached from Find by the
 * attack's class. Most selectors make one pass over the candidates and keep two bests: a preferred
 * one and a fallback, ranked by a value such as XP on kill. They return the preferred one when it
 * exists. Equal values go to ctx.Tie, so the context decides which of two tied units wins. Summon
 * also writes ctx.SummonSlot and returns the acting unit itself, so a caller must read that slot
 * after this call.
 */
using D2.Rules.Units;

namespace D2.Rules.Battle;

/// <summary>Target selection for the special attack kinds.</summary>
public static class AiRareTargets
{
    /// <summary>
    /// The AI's chosen target for a special attack, or <c>null</c> (the unit AI's default step
    /// covers whatever this answers <c>null</c> for).
    /// </summary>
    public static BattleUnit? Find(AiContext ctx, BattleUnit unit, AttackType attack, IReadOnlyList<BattleUnit> targets, int dmg) => attack.Class switch
    {
        AttackClass.Revive => Revive(targets),
        AttackClass.Cure => Cure(ctx, targets),
        AttackClass.Summon => Summon(ctx, unit),
        AttackClass.TransformOther => TransformOther(ctx, targets),
        AttackClass.Doppelganger => Doppelganger(ctx, unit, attack, targets),
        AttackClass.TransformSelf => TransformSelfPossible(ctx.State, unit) ? unit : null,
        AttackClass.DrainLevel => DrainLevel(ctx, targets),
        AttackClass.GiveAttack => GiveAttack(ctx, targets),
        AttackClass.BestowWards => BestowWards(ctx, unit, targets),
        AttackClass.Shatter => ByValue(ctx, targets, static u => u.Type.Armor),
        AttackClass.Fear => Fear(ctx, targets),
        _ => null
    };

    /// <summary>
    /// The dead unit of highest XP; a later one wins a tie.
    /// </summary>
    public static BattleUnit? Revive(IReadOnlyList<BattleUnit> targets)
    {
        BattleUnit? best = null;
        // Starting at 0 with >= lets a dead unit worth 0 XP still be chosen; dead units worth 50
        // and then 50 pick the second.
        var bestXp = 0;
        foreach (var target in targets)
            if (!target.Alive && target.Type.XpKilled >= bestXp)
            {
                best = target;
                bestXp = target.Type.XpKilled;
            }
        return best;
    }

    // Cure ranks: Transformed 1, Paralyzed/Petrified 2, Poison 3, Frostbite 4, Blister 5; the lowest
    // rank wins, then the highest XP, ties decided by the context.

    private static int CureRank(BattleUnit u) => u.Transformed ? 1
        : u.Paralyzed || u.Petrified ? 2
        : Dot(u, AttackClass.Poison) ? 3
        : Dot(u, AttackClass.Frostbite) ? 4
        : Dot(u, AttackClass.Blister) ? 5 : 999;

    private static bool Dot(BattleUnit u, AttackClass cls) => u.Dots.Any(d => d.Class == cls);

    private static BattleUnit? Cure(AiContext ctx, IReadOnlyList<BattleUnit> targets)
    {
        // Two bests: a retreating ally only when no fighting one needs cure, and only with
        // something to cure.
        BattleUnit? fighting = null, retreating = null;
        // Starting both ranks at 99 keeps out units with nothing to cure, whose rank is 999, from
        // either bucket.
        var fightingRank = 99; var fightingXp = 0;
        var retreatingRank = 99; var retreatingXp = 0;
        foreach (var target in targets)
        {
            var rank = CureRank(target);
            var xp = target.Type.XpKilled;
            // Retreating and summoned allies share the fallback bucket, which stops updating once
            // any fighting candidate has been found.
            if (target.Retreating || target.Summoned)
            {
                // A retreating target never displaces a summoned unit already held as the
                // fallback.
                if (fighting == null && (!target.Retreating || retreating == null || !retreating.Summoned) && rank <= retreatingRank)
                {
                    if (rank < retreatingRank) retreatingXp = 0;
                    if (xp > retreatingXp || ctx.Tie(xp, retreatingXp)) { retreating = target; retreatingXp = xp; retreatingRank = rank; }
                }
                continue;
            }
            if (rank > fightingRank) continue;
            // A better rank resets the XP bar, so a paralysed ally worth 40 XP displaces a
            // poisoned one worth 100.
            if (rank < fightingRank) fightingXp = 0;
            if (xp > fightingXp || ctx.Tie(xp, fightingXp)) { fighting = target; fightingXp = xp; fightingRank = rank; }
        }
        return fighting ?? retreating;
    }

    private static BattleUnit? Summon(AiContext ctx, BattleUnit unit)
    {
        var cells = ctx.State.SummonCells(unit);
        if (cells.Count == 0) return null;
        // The scan starts at a random cell and wraps around, taking the first cell with an even
        // value. If no value is even, the random start cell stays chosen. For cells 3, 4, 5 and
        // start 2, it checks 5, then 3, then takes 4.
        var start = ctx.Rng.Next(cells.Count);
        var chosen = start;
        for (var i = 0; i < cells.Count; i++)
        {
            var idx = (start + i) % cells.Count;
            if (cells[idx] % 2 == 0) { chosen = idx; break; }
        }
        // The chosen cell goes into the context, and the summoner itself is returned as the
        // target.
        ctx.SummonSlot = cells[chosen];
        return unit;
    }

    private static BattleUnit? TransformOther(AiContext ctx, IReadOnlyList<BattleUnit> targets)
    {
        BattleUnit? bestNotNow = null, bestAlternative = null;
        var bestNotNowXp = 0; var bestAlternativeXp = 0;
        foreach (var target in targets)
        {
            if (target.Transformed) continue;
            var xp = target.Type.XpKilled;
            // Every candidate, fallback ones included, must beat or tie the preferred bucket's XP,
            // so a weaker unit can't become the fallback after a stronger healthy one is found.
            if (xp <= bestNotNowXp && !ctx.Tie(xp, bestNotNowXp)) continue;
            // At 20 of 100 HP or less, or while retreating, a unit only goes to the fallback. The
            // division is done in double, so 20/100 gives 0.2 rather than 0.
            if ((double)target.Hp / target.HpMax <= 0.2 || target.Retreating)
            {
                if (xp > bestAlternativeXp || ctx.Tie(xp, bestAlternativeXp)) { bestAlternative = target; bestAlternativeXp = xp; }
                continue;
            }
            bestNotNow = target;
            bestNotNowXp = xp;
        }
        return bestNotNow ?? bestAlternative;
    }

    private static BattleUnit? Doppelganger(AiContext ctx, BattleUnit unit, AttackType attack, IReadOnlyList<BattleUnit> targets)
    {
        // When CopyTargets with false yields any unit, the copied attack is judged against the
        // unit's enemies; otherwise it is judged against its allies.
        var self = BattleTargets.CopyTargets(ctx.State, unit, attack, false).Count > 0;
        var mine = (self ? ctx.State.Enemies(unit) : ctx.State.Allies(unit)).ToList();
        // An even slot matches copies with adjacent reach; an odd slot matches every other reach.
        var reachForward = unit.Slot % 2 == 0;
        BattleUnit? bestSameReach = null, bestOtherReach = null;
        var bestSameXp = 0; var bestOtherXp = 0;
        foreach (var target in targets)
        {
            // The catalogue type the copy resolves to.
            var effective = ctx.State.Rules?.Units.GetValueOrDefault(target.Type.GlobalId) ?? target.Type;
            // Without rules or a catalogue entry, the target's own type and attack are used.
            var copyAttack = ctx.State.Rules?.AttackOf(effective) ?? target.Attack;
            if (!EffectiveAgainst(copyAttack, mine)) continue;
            var xp = effective.XpKilled;
            // A same-reach target wins outright; an other-reach one is only tracked until the
            // first same-reach target appears.
            if ((copyAttack.Reach == AttackReach.Adjacent) == reachForward)
            {
                if (xp > bestSameXp || ctx.Tie(xp, bestSameXp)) { bestSameReach = target; bestSameXp = xp; }
            }
            else if (bestSameReach == null && (xp > bestOtherXp || ctx.Tie(xp, bestOtherXp))) { bestOtherReach = target; bestOtherXp = xp; }
        }
        return bestSameReach ?? bestOtherReach;
    }

    /// <summary>Some enemy is not always immune to a damaging copy's source.</summary>
    private static bool EffectiveAgainst(AttackType a, IReadOnlyList<BattleUnit> group) =>
        (!AiTargets.IsDamaging(a.Class) && a.Class != AttackClass.Summon)
        || group.Any(u => !AiTargets.AlwaysImmune(u, a.Source, a.Class));

    /// <summary>Not already transformed, an odd-slot unit only with no ally in an even slot,
    /// above a quarter of its hit points, and fewer than three enemies on the field.</summary>
    public static bool TransformSelfPossible(BattleState state, BattleUnit unit)
    {
        if (unit.TransformedSelf) return false;
        if (unit.Slot % 2 == 1 && state.Allies(unit).Any(u => u.Slot % 2 == 0)) return false;
        // The HP ratio must exceed a quarter: 25 of 100 HP refuses, while 26 passes.
        if ((double)unit.Hp / unit.HpMax <= 0.25) return false;
        // Only enemies on the field count, so two enemies there still allow it.
        return state.Enemies(unit).Count(u => u.OnField) < 3;
    }

    private static BattleUnit? DrainLevel(AiContext ctx, IReadOnlyList<BattleUnit> targets)
    {
        BattleUnit? best = null, bestRetreating = null;
        var bestXp = 0; var bestRetreatingXp = 0;
        // minLevel tracks the highest level seen so far; level-1 units and units below that
        // running maximum are skipped.
        var minLevel = 1;
        foreach (var target in targets)
        {
            var level = target.Type.Level;
            if (level == 1 || level < minLevel) continue;
            // Reaching a higher level resets the non-retreating XP bar. A level-2 unit worth 80
            // followed by a level-3 unit worth 30 leaves the level-3 one chosen.
            if (level > minLevel) bestXp = 0;
            minLevel = level;
            var xp = target.Type.XpKilled;
            if (target.Retreating)
            {
                if (xp > bestRetreatingXp || ctx.Tie(xp, bestRetreatingXp)) { bestRetreating = target; bestRetreatingXp = xp; }
            }
            else if (xp > bestXp || ctx.Tie(xp, bestXp)) { best = target; bestXp = xp; }
        }
        return best ?? bestRetreating;
    }

    private static BattleUnit? GiveAttack(AiContext ctx, IReadOnlyList<BattleUnit> targets)
    {
        BattleUnit? bestDirect = null, bestIndirect = null;
        var bestDirectXp = 0; var bestIndirectXp = 0;
        // haveBoost stays true until a non-boost indirect unit is taken; from then on,
        // boost-damage units can't replace it.
        var haveBoost = true;
        foreach (var target in targets)
        {
            if (target.Retreating || target.Paralyzed || target.Petrified) continue;
            var xp = target.Type.XpKilled;
            if (AiTargets.IsDirect(target.Attack.Class))
            {
                // Direct attackers must also be able to attack now, and any direct pick stops all
                // further indirect tracking.
                if ((xp > bestDirectXp || ctx.Tie(xp, bestDirectXp)) && AiTargets.CanAttack(ctx.State, target)) { bestDirect = target; bestDirectXp = xp; }
                continue;
            }
            if (bestDirect != null || (xp <= bestIndirectXp && !ctx.Tie(xp, bestIndirectXp))) continue;
            var boost = target.Attack.Class == AttackClass.BoostDamage;
            if (boost && !haveBoost) continue;
            if (!AiTargets.CanAttack(ctx.State, target)) continue;
            bestIndirect = target; bestIndirectXp = xp; haveBoost = boost;
        }
        return bestDirect ?? bestIndirect;
    }

    /// <summary>
    /// Wards go to an ally:
    /// the heal choice when no enemy on the field is fighting; otherwise the highest-XP ally
    /// as <see cref="ByValue"/> picks it.
    /// </summary>
    private static BattleUnit? BestowWards(AiContext ctx, BattleUnit unit, IReadOnlyList<BattleUnit> targets)
    {
        // With no enemy on the field that is still fighting, wards follow the heal choice instead.
        if (!ctx.State.Enemies(unit).Any(u => u.OnField && !u.Retreating))
            return AiTargets.FindHeal(ctx, targets);
        return ByValue(ctx, targets, static u => u.Type.XpKilled);
    }

    /// <summary>The highest-valued non-paralysed target apart from a badly-wounded one (under a
    /// quarter), which is the fallback.</summary>
    private static BattleUnit? ByValue(AiContext ctx, IReadOnlyList<BattleUnit> targets, Func<BattleUnit, int> value)
    {
        BattleUnit? best = null, badlyWounded = null;
        var bestValue = 0; var badlyWoundedValue = 0;
        foreach (var target in targets)
        {
            if (target.Retreating || target.Paralyzed || target.Petrified) continue;
            var v = value(target);
            // As in TransformOther, a fallback candidate must first beat or tie the preferred
            // value.
            if (v <= bestValue && !ctx.Tie(v, bestValue)) continue;
            // The cut is strict here: exactly a quarter of HP still counts as healthy, unlike the
            // self-transform check.
            if ((double)target.Hp / target.HpMax < 0.25)
            {
                if (v > badlyWoundedValue || ctx.Tie(v, badlyWoundedValue)) { badlyWounded = target; badlyWoundedValue = v; }
                continue;
            }
            best = target; bestValue = v;
        }
        return best ?? badlyWounded;
    }

    /// <summary>The highest XP, retreaters excepted, with a unit that can attack before any
    /// that can't.</summary>
    private static BattleUnit? Fear(AiContext ctx, IReadOnlyList<BattleUnit> targets)
    {
        BattleUnit? best = null, bestNonRetreating = null;
        var bestXp = 0; var bestNonRetreatingXp = 0;
        foreach (var target in targets)
        {
            if (target.Retreating) continue;
            var xp = target.Type.XpKilled;
            if (xp <= bestXp && !ctx.Tie(xp, bestXp)) continue;
            // A unit that can attack takes the preferred place; others only fill the fallback,
            // which is returned when no attacker qualifies.
            if (AiTargets.CanAttack(ctx.State, target)) { best = target; bestXp = xp; continue; }
            if (xp > bestNonRetreatingXp || ctx.Tie(xp, bestNonRetreatingXp)) { bestNonRetreating = target; bestNonRetreatingXp = xp; }
        }
        return best ?? bestNonRetreating;
    }
}
