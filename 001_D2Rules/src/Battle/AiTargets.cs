using D2.Rules.Rng;
using D2.Rules.Units;

namespace D2.Rules.Battle;

/// <summary>
/// Targeting helpers of the basic AI: best-kill selection, any-damage target,
/// adjacency, heal/boost/paralyze/petrify targeting and the "offensive
/// units remain" check. Priorities and tie-breaking follow dispatch order.
/// </summary>
public static class AiTargets
{
    /// <summary>
    /// Cut is a float literal widened to double, so it sits slightly under 0.7 and the truncation
    /// in Reduce lands one lower on round products: 10000 becomes 6999 and 10040 becomes 7027.
    /// </summary>
    private static readonly double Cut = 0.7f;

    // The damage estimate never rolls: a scripted RNG that never serves a
    // value reproduces that without drawing.
    private static readonly IRng NoRolls = new ScriptedRng(System.Array.Empty<int>());

    private static readonly AttackClass[] Offence =
    {
        AttackClass.Damage,
        AttackClass.Drain,
        AttackClass.DrainOverflow,
        AttackClass.Summon,
        AttackClass.Poison,
        AttackClass.Blister,
        AttackClass.Frostbite,
    };

    public static bool IsDamaging(AttackClass cls) => cls is
        AttackClass.Damage or
        AttackClass.Drain or
        AttackClass.Poison or
        AttackClass.Frostbite or
        AttackClass.DrainOverflow or
        AttackClass.Blister;

    public static bool IsDirect(AttackClass cls) =>
        cls is AttackClass.Damage or AttackClass.Drain or AttackClass.DrainOverflow;

    /// <summary>Best-kill target priority of a unit.</summary>
    public static int Priority(AiContext ctx, BattleUnit u, int dmg)
    {
        // Small units, except reach-3 attackers and damage boosters, are ranked by kill XP instead
        // of by hp. XpKilled 50 with a Heal attack gives 10000 + 50 * 2 = 10100.
        if (u.Type.SizeSmall && u.Attack.Reach != AttackReach.Adjacent &&
            u.Attack.Class != AttackClass.BoostDamage)
        {
            // XP-based priority for small units.
            return 10000 + u.Type.XpKilled * XpFactor(u.Attack.Class, u.Attack2?.Class);
        }

        var eff = ctx.EffectiveHp(u);
        // A unit this damage can kill ranks above every unit it cannot, and among killable ones
        // more hp ranks higher. With dmg 50, eff 40 gives 10040 and eff 60 gives 9940. Effective
        // hp above 10000 makes the result negative.
        return eff <= dmg ? 10000 + eff : 10000 - eff;
    }

    // in order: Heal, Paralyze, Petrify, Summon, TransformOther,
    // GiveAttack, otherwise 1
    private static readonly (AttackClass Class, int Factor)[] XpFactors =
    {
        (AttackClass.Heal, 2),
        (AttackClass.Paralyze, 8),
        (AttackClass.Petrify, 8),
        (AttackClass.Summon, 10),
        (AttackClass.TransformOther, 9),
        (AttackClass.GiveAttack, 3),
    };

    private static int XpFactor(AttackClass c1, AttackClass? c2)
    {
        // The table order decides, not the larger factor, and both attacks are checked against
        // each entry. Heal plus Summon gives 2, not 10. A null second attack never matches.
        foreach (var (c, f) in XpFactors)
        {
            if (c1 == c || c2 == c)
            {
                return f;
            }
        }

        return 1;
    }

    /// <summary>
    /// Best kill target: hp reachable by <paramref name="dmg"/>, living,
    /// not summoned, with a priority better than the previous (strict >, so
    /// the FIRST of the equally good ones wins). Fully immune ones are
    /// skipped; a live once-immunity lowers the priority.
    /// </summary>
    public static BattleUnit? SelectKill(AiContext ctx,
        IReadOnlyList<BattleUnit> targets, int dmg, int source)
    {
        var ret = 0;
        BattleUnit? target = null;
        foreach (var x in targets)
        {
            if (x.Summoned || x.Hp > dmg || x.Hp == 0)
            {
                continue;
            }

            var hpx = ctx.EffectiveHp(x);
            if (hpx > dmg)
            {
                continue;
            }

            var priority = Priority(ctx, x, dmg);
            // Immunity is looked up for the Damage class whatever class the attack has, so only
            // general and Damage-class immunities count here.
            var (level, _) = Immunity.LevelsFor(x, source, AttackClass.Damage);
            if (level == ImmunityLevel.Once && Immunity.OnceLive(x, source))
            {
                priority = Reduce(priority);
            }

            // ret starts at 0, so a priority of 0 or less is never chosen. An Always-immune unit
            // is skipped even though its priority was already computed.
            if (priority > ret && level != ImmunityLevel.Always)
            {
                ret = priority;
                target = x;
            }
        }

        return target;
    }

    public static int Reduce(int p) => (int)(p * Cut);

    /// <summary>Damage estimate of the unit's attacks.</summary>
    public static int DamageEstimate(AiContext ctx, BattleUnit unit)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        return DamageEstimate(unit, ctx.Constants, ctx.State.Rules);
    }

    /// <summary>
    /// A self-transforming unit is estimated by its alternative attack,
    /// otherwise by the SUM of the unit's two attacks (with the unit's
    /// boost/lower damage levels).
    /// </summary>
    public static int DamageEstimate(BattleUnit unit, RulesConstants c, GameRules? rules)
    {
        ArgumentNullException.ThrowIfNull(unit);
        if (unit.Attack.Class == AttackClass.TransformSelf)
        {
            // Only the alternative attack counts. With no rules, or no alternative, the estimate
            // is 0.
            return Dwb(c, unit, rules?.AltAttackOf(unit.Attack));
        }

        // A missing or non-damaging attack adds 0, so the estimate equals the damaging attack's
        // value alone.
        return Dwb(c, unit, unit.Attack) + Dwb(c, unit, unit.Attack2);
    }

    private static int Dwb(RulesConstants c, BattleUnit unit, AttackType? attack)
    {
        if (attack == null || !IsDamaging(attack.Class))
        {
            return 0;
        }

        // the attack as graded by the unit's chain
        var a = Units.EffectiveStats.OfAttack(attack, unit.Chain).Attack;
        return Formulas.DamageWithBuffs(a,
            Formulas.DamageMax(c, unit.Type.GlobalId),
            c.BoostDamagePercent(unit.BoostDamageLevel),
            c.LowerDamagePercent(unit.LowerDamageLevel),
            false, NoRolls, c);
    }

    /// <summary>
    /// The damage-dealing attack used for kill prediction: the primary one, or
    /// the second attack when the primary deals none.
    /// </summary>
    public static int KillSource(BattleUnit unit) =>
        !IsDamaging(unit.Attack.Class) && unit.Attack2 is { } a2 && IsDamaging(a2.Class)
            ? a2.Source
            : unit.Attack.Source;

    /// <summary>
    /// The adjacent one: lowest effective hp first, skipping fully immune
    /// ones; the summoned are only considered as long as no non-summoned
    /// target was found.
    /// </summary>
    public static BattleUnit? FindAdjacent(AiContext ctx,
        IReadOnlyList<BattleUnit> targets, AttackClass cls, int source)
    {
        BattleUnit? target = null;
        BattleUnit? targetSum = null;
        var hprt = int.MaxValue;
        var hprs = int.MaxValue;
        foreach (var x in targets)
        {
            // Summoned units are compared only while no non-summoned target exists. Until then
            // hprt stays at int.MaxValue, so only hprs limits them.
            if (x.Summoned && target != null)
            {
                continue; // no summoned when a non-summoned was already found
            }

            var hpx = ctx.EffectiveHp(x);
            if (hpx > 0 && hpx < hprt && !AlwaysImmune(x, source, cls))
            {
                if (!x.Summoned)
                {
                    target = x;
                    hprt = hpx;
                }
                else if (hpx < hprs || ctx.Tie(hpx, hprs))
                {
                    targetSum = x;
                    hprs = hpx;
                }
            }
        }

        return target ?? targetSum;
    }

    /// <summary>
    /// Whether the unit is fully immune (100%) to an attack of this class from
    /// this source: the strongest of its general and the class immunity.
    /// </summary>
    public static bool AlwaysImmune(BattleUnit x, int source, AttackClass cls)
    {
        var (level, classLevel) = Immunity.LevelsFor(x, source, cls);
        return level == ImmunityLevel.Always || classLevel == ImmunityLevel.Always;
    }

    /// <summary>
    /// Whether a once-immunity (general or class) is still alive.
    /// </summary>
    private static bool OnceLive(BattleUnit x, int source, AttackClass cls)
    {
        var (level, classLevel) = Immunity.LevelsFor(x, source, cls);
        // The general once-immunity is tracked per source and the class once-immunity per class,
        // so either one still live lowers the priority.
        return (level == ImmunityLevel.Once && Immunity.OnceLive(x, source)) ||
            (classLevel == ImmunityLevel.Once && Immunity.OnceLive(x, cls));
    }

    /// <summary>
    /// Highest kill priority target; prefers a target the dot is not
    /// already on.
    /// </summary>
    public static BattleUnit? FindAny(AiContext ctx,
        IReadOnlyList<BattleUnit> targets, int dmg, AttackClass cls, int source,
        AttackClass? dot = null)
    {
        var ret = 0;
        BattleUnit? target = null;
        foreach (var x in targets)
        {
            if (dot.HasValue && x.Dots.Any(e => e.Class == dot.Value))
            {
                continue;
            }

            if (AlwaysImmune(x, source, cls))
            {
                continue; // fully immune to that class of attack
            }

            var priority = Priority(ctx, x, dmg);
            // Negative priorities, which come from effective hp above 10000, are dropped. Zero is
            // dropped by the strict > against ret.
            if (priority < 0)
            {
                continue;
            }

            // a once-only immunity lowers priority of the target
            if (OnceLive(x, source, cls))
            {
                priority = Reduce(priority);
            }

            if (priority > ret)
            {
                ret = priority;
                target = x;
            }
        }

        return target;
    }


    /// <summary>
    /// Target of a non-ALL attack: the adjacent one for reach 3,
    /// otherwise the FindAny (the overload without a dot).
    /// </summary>
    public static BattleUnit? FindNonAll(AiContext ctx, AttackType attack, int dmg,
        IReadOnlyList<BattleUnit> targets)
    {
        // Reach 3 picks the lowest effective hp target. Other reaches rank by kill priority
        // without a dot filter.
        return attack.Reach == AttackReach.Adjacent
            ? FindAdjacent(ctx, targets, attack.Class, attack.Source)
            : FindAny(ctx, targets, dmg, attack.Class, attack.Source);
    }

    /// <summary>
    /// Heal target: the most hurt non-retreating, non-summoned ally (HP
    /// fraction), otherwise the most hurt of the others.
    /// </summary>
    public static BattleUnit? FindHeal(AiContext ctx, IReadOnlyList<BattleUnit> targets)
    {
        var hpfix = 1.0;
        var hpfixRt = 1.0;
        BattleUnit? target = null;
        BattleUnit? targetRt = null;
        foreach (var x in targets)
        {
            var hp = (double)x.Hp / x.HpMax;
            // hpfix only tightens on main picks, yet every candidate is tested against it. Once
            // the main target is at 0.5, a summoned or retreating ally at 0.6 can no longer become
            // the fallback.
            if (hp >= hpfix && !ctx.Tie(hp, hpfix))
            {
                continue;
            }

            if (x.Retreating)
            {
                // never replace a summoned fallback with a retreating one
                if (targetRt != null && targetRt.Summoned)
                {
                    continue;
                }
            }
            else if (!x.Summoned)
            {
                target = x;
                hpfix = hp;
                continue;
            }

            // Summoned allies and retreating ones that got past the check above compete here for
            // the fallback. Tie lets a later equal one replace the earlier one.
            if (hp < hpfixRt || ctx.Tie(hp, hpfixRt))
            {
                targetRt = x;
                hpfixRt = hp;
            }
        }

        return target ?? targetRt;
    }

    /// <summary>
    /// The unit can currently attack: has a possible target, and (for a
    /// non-ally attack) not only targets fully immune to it.
    /// </summary>
    public static bool CanAttack(BattleState state, BattleUnit x)
    {
        if (x.Retreated || x.Retreating)
        {
            return false; // only alive ones, not retreated or retreating
        }

        var attack = x.Attack;
        var targets = BattleTargets.Possible(state, x, attack, false); // without 'used' units
        if (targets.Count == 0)
        {
            return false; // no target
        }

        // Ally-targeting attacks need only a possible target. Immunity is not consulted for them.
        if (Attacks.TargetsAllies(attack.Class))
        {
            return true; // selects an ally (heal or boost) - to ignore immunity
        }

        // can he deal damage to at least one of the possible targets
        return !targets.All(y => AlwaysImmune(y, attack.Source, attack.Class));
    }

    /// <summary>
    /// An ally of the member can still attack with an offensive attack:
    /// alive, able to attack; a summon attack is enough on its own, the
    /// others need a target not fully immune to them.
    /// </summary>
    public static bool GroupOffence(BattleState state, BattleUnit member)
    {
        foreach (var x in state.Allies(member))
        {
            var attack = x.Attack;
            // Offence holds the damaging classes plus Summon. Dead allies and other classes never
            // count as offence.
            if (!(x.Alive && Offence.Contains(attack.Class)))
            {
                continue;
            }

            if (!CanAttack(state, x))
            {
                continue;
            }

            if (attack.Class == AttackClass.Summon)
            {
                return true;
            }

            var targets = BattleTargets.Possible(state, x, attack, false);
            if (targets.Any(y => !AlwaysImmune(y, attack.Source, attack.Class)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Target of a paralyze/petrify attack: only if the unit's group still
    /// has offence. Picks the highest-XP target that can attack, otherwise
    /// the highest-XP one that cannot; a retreating one only if nothing
    /// else is left.
    /// </summary>
    public static BattleUnit? FindParalyze(AiContext ctx, BattleUnit unit,
        IReadOnlyList<BattleUnit> targets)
    {
        // With no offence left in the group, no paralyze or petrify target is chosen at all.
        if (!GroupOffence(ctx.State, unit))
        {
            return null;
        }

        BattleUnit? tartm = null;
        BattleUnit? tarbm = null;
        BattleUnit? target = null;
        var prt = 0;
        var prb = 0;
        foreach (var x in targets)
        {
            if (x.Paralyzed || x.Petrified)
            {
                continue;
            }

            if (x.Retreating)
            {
                // The last retreating target in list order is remembered, and it is used only when
                // no other target qualified.
                target = x; // kept (if nothing better) below
                continue;
            }

            var pr = x.Type.XpKilled;
            // A unit that cannot attack must also beat the best attacker's XP to be kept. A target
            // with XpKilled 0 is never picked, because prt starts at 0.
            if (pr <= prt)
            {
                continue;
            }

            if (CanAttack(ctx.State, x))
            {
                tartm = x;
                prt = pr;
            }
            else if (pr > prb || ctx.Tie(pr, prb))
            {
                tarbm = x;
                prb = pr;
            }
        }

        if (tartm != null || tarbm != null)
        {
            return tartm ?? tarbm;
        }

        // if the source group has no offence left - do not use the paralyze
        return target != null && GroupOffence(ctx.State, unit) ? target : null;
    }

    /// <summary>
    /// Target of a boost-damage attack: a non-retreating, able direct
    /// attacker with the highest XP; the ones under 1/4 hp are only kept
    /// as a fallback.
    /// </summary>
    public static BattleUnit? FindBoost(AiContext ctx,
        IReadOnlyList<BattleUnit> targets)
    {
        BattleUnit? target = null;
        BattleUnit? target2 = null;
        var pr = 0;
        var pr2 = 0;
        foreach (var x in targets)
        {
            if (x.Retreating || x.Paralyzed || x.Petrified || !IsDirect(x.Attack.Class))
            {
                continue;
            }

            var pr3 = x.Type.XpKilled;
            // A candidate below a quarter hp must still match or beat the best healthy attacker's
            // XP before it is considered as a fallback.
            if (pr3 <= pr && !ctx.Tie(pr3, pr))
            {
                continue;
            }

            // With 100 max hp, 24 hp goes to the fallback and 25 hp is a main candidate.
            if ((double)x.Hp / x.HpMax < 0.25)
            {
                if (pr3 > pr2 || ctx.Tie(pr3, pr2))
                {
                    target2 = x;
                    pr2 = pr3;
                }

                continue;
            }

            target = x;
            pr = pr3;
        }

        return target ?? target2;
    }

    /// <summary>
    /// Target of an item spell; falls back to attack targeting for the
    /// other classes.
    /// </summary>
    public static BattleUnit? FindItemTarget(AiContext ctx, BattleUnit bearer,
        AttackType attack, IReadOnlyList<BattleUnit> targets)
    {
        var c = ctx.Constants;
        // This is evaluated before the switch for every damaging class, including the direct
        // branch that ignores it. It passes ctx.Rng, unlike the estimate's NoRolls.
        var dmg = IsDamaging(attack.Class)
            ? Formulas.DamageWithBuffs(attack, c.MaxDamage, 0, 0, false, ctx.Rng, c)
            : 0;
        return attack.Class switch
        {
            _ when IsDirect(attack.Class) && attack.Reach != AttackReach.All =>
                FindNonAll(ctx, attack, Math.Min(c.MaxDamage, attack.QtyDamage), targets),
            AttackClass.Poison or AttackClass.Frostbite or AttackClass.Blister =>
                FindAny(ctx, targets, dmg, attack.Class, attack.Source, attack.Class) ??
                FindAny(ctx, targets, dmg, attack.Class, attack.Source),
            _ => FindAttackTarget(ctx, bearer, attack, targets, dmg),
        };
    }

    /// <summary>
    /// Target of an attack; the item variant is <see cref="FindItemTarget"/>.
    /// </summary>
    public static BattleUnit? FindAttackTarget(AiContext ctx, BattleUnit unit,
        AttackType attack, IReadOnlyList<BattleUnit> targets, int dmg)
    {
        switch (attack.Class)
        {
            case AttackClass.Heal:
                return FindHeal(ctx, targets);
            case AttackClass.Poison or AttackClass.Frostbite or AttackClass.Blister:
                // prefer a target the dot is not on yet, else any
                var primary = unit.Attack;
                // Immunity and priority use the unit's primary attack, while the dot filter uses
                // the class of this attack. The second call drops the filter when every candidate
                // already carries that dot.
                return FindAny(ctx, targets, dmg, primary.Class, primary.Source, attack.Class) ??
                    FindAny(ctx, targets, dmg, primary.Class, primary.Source);
            case AttackClass.Paralyze or AttackClass.Petrify:
                return FindParalyze(ctx, unit, targets);
            case AttackClass.BoostDamage:
                return FindBoost(ctx, targets);
            case AttackClass.LowerDamage or AttackClass.LowerInitiative:
                // These classes get no target from this method.
                return null;
            default:
                if (IsDirect(attack.Class))
                {
                    if (attack.Reach == AttackReach.All)
                    {
                        // A single-reach attack takes the first possible target, so the order of
                        // the list decides.
                        return targets.FirstOrDefault();
                    }

                    // a direct attack without single reach, target is selected
                    // by best kill or by adjacency
                    var dmgest = Math.Min(
                        Formulas.DamageMax(ctx.Constants, unit.Type.GlobalId),
                        attack.QtyDamage);
                    return FindNonAll(ctx, attack, dmgest, targets);
                }

                // basically everything else
                return AiRareTargets.Find(ctx, unit, attack, targets, dmg);
        }
    }
}
