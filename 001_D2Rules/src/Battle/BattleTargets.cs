/*
 * Picks which units an attack may target on a battlefield of numbered slots. Self-transform and
 * copy attacks follow their own rules or fall back to the alternative attack. All other attacks go
 * through Reachable, which uses Eligible to filter the attacker's allies or enemies. For
 * adjacent-reach attacks, Reachable then keeps only the units nearest by Distance. When human is
 * false, targets that AiTargets reports as always immune are dropped.
 */
using D2.Rules.Units;

namespace D2.Rules.Battle;

public static class BattleTargets
{
    /// <summary>
    /// Both slots are mapped to grid cells, and the result is (dy + 2·dx)/2, multiplied by dx for
    /// enemies. Example: attacker slot 0 is cell (1,0) and enemy slot 4 is (2,2), so dx=1, dy=2,
    /// half=2 and the result is 2. From slot 1 to enemy slot 1 the cells are (0,0) and (3,0), so
    /// half=3 and the result is 9.
    /// </summary>
    public static int Distance(int from, int to, bool ally)
    {
        var (fx, fy) = Coord(from, own: true);
        var (tx, ty) = Coord(to, ally);
        var dx = Math.Abs(fx - tx);
        var dy = Math.Abs(fy - ty);
        var half = (dy + 2 * dx) / 2;
        return ally ? half : half * dx;
    }

    /// <summary>
    /// Own odd slots sit in column 0 and even ones in column 1. Enemy even slots sit in column 2
    /// and odd ones in column 3, so even slots of both sides occupy the middle columns. The row is
    /// slot/2.
    /// </summary>
    private static (int X, int Y) Coord(int slot, bool own)
    {
        int x;
        if (!own) x = slot % 2 == 0 ? 2 : 3;
        else x = slot % 2 != 0 ? 0 : 1;
        return (x, slot / 2);
    }


    public static List<BattleUnit> Possible(BattleState state, BattleUnit unit, AttackType attack, bool human = false)
    {
        if (attack.Class == AttackClass.TransformSelf)
        {
            var list = state.Rules?.AltAttackOf(attack) is { } alt ? Possible(state, unit, alt, human) : [];
            // The player may also pick the unit itself, while the AI gets only the alternative
            // attack's targets.
            if (human && unit.OnField) list.Add(unit);
            return list;
        }
        if (attack.Class == AttackClass.Doppelganger)
        {
            var copies = CopyTargets(state, unit, attack, human);
            return copies.Count > 0
                ? copies
                : state.Rules?.AltAttackOf(attack) is { } alt ? Possible(state, unit, alt, human) : [];
        }
        if (attack.Class == AttackClass.Summon && state.SummonCells(unit).Count == 0) return [];
        var reach = Reachable(state, unit, attack);
        return human ? reach : reach.Where(u => !AiTargets.AlwaysImmune(u, attack.Source, attack.Class)).ToList();
    }

    private static List<BattleUnit> Reachable(BattleState state, BattleUnit unit, AttackType attack)
    {
        var allyTarget = Attacks.TargetsAllies(attack.Class);
        var pool = allyTarget ? state.Allies(unit) : state.Enemies(unit);
        var alive = pool.Where(u => Eligible(unit, attack, u)).OrderBy(u => u.Slot).ToList();
        if (attack.Reach != AttackReach.Adjacent || allyTarget || alive.Count == 0) return alive;
        // An odd-slot attacker with any on-field ally in an even slot gets no adjacent targets at
        // all.
        if (unit.Slot % 2 == 1 && state.Allies(unit).Any(u => u.Slot % 2 == 0 && u.OnField)) return [];
        var near = alive.Min(u => Distance(unit.Slot, u.Slot, ally: false));
        return alive.Where(u => Distance(unit.Slot, u.Slot, ally: false) == near).ToList();
    }

    public static bool Eligible(BattleUnit attacker, AttackType attack, BattleUnit u) =>
        attack.Class == AttackClass.Revive ? Revivable(u)
        : attack.Class == AttackClass.Heal ? HealEligible(attacker, attack, u)
        : u.OnField && Attacks.CanPerform(attacker, attack, u);

    private static bool Revivable(BattleUnit u) => !u.Alive && !u.Retreated && !u.Revived;

    private static bool HealEligible(BattleUnit attacker, AttackType attack, BattleUnit u)
    {
        if (u.Retreated) return false;
        if (u.OnField && u.Hp < u.HpMax) return Attacks.CanPerform(attacker, attack, u);
        // A full-health or off-field unit qualifies only for the primary attack. Even then, it
        // qualifies only if the second attack allows it: revive for the dead, or cure for a
        // curable unit on the field.
        if (attack != attacker.Attack) return false;
        return attacker.Attack2?.Class switch
        {
            AttackClass.Revive => Revivable(u),
            AttackClass.Cure => u.OnField && Attacks.CanBeCured(u),
            _ => false,
        };
    }

    private static readonly HashSet<string> NotCopyable = new(StringComparer.OrdinalIgnoreCase)
    {
        "g000uu8003", "g000uu8006", "g000uu8103", "g000uu8106", "g000uu8150",
    };

    public static List<BattleUnit> CopyTargets(BattleState state, BattleUnit unit, AttackType attack, bool human = false) =>
        unit.Transformed || unit.TransformedLong || unit.TransformedSelf || unit.TransformedDoppelganger || unit.LevelDrained
            ? []
            : Copies(state, unit, attack, human);

    /// <summary>
    /// Enemies come first, highest slot first, followed by allies from the lowest slot.
    /// </summary>
    private static List<BattleUnit> Copies(BattleState state, BattleUnit unit, AttackType attack, bool human) =>
        state.Enemies(unit).OrderByDescending(u => u.Slot).Concat(state.Allies(unit).OrderBy(u => u.Slot))
            .Where(u => u.OnField && u.Type.SizeSmall && u.Attack.Class != AttackClass.Doppelganger
                && u.Type.Category is not (UnitCategory.Illusion or UnitCategory.Guardian)
                && !NotCopyable.Contains(u.Type.Id)
                && (human || !AiTargets.AlwaysImmune(u, attack.Source, attack.Class)))
            .ToList();
}
