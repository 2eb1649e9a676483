using D2.Rules.Units;

namespace D2.Rules.Battle;

/// <summary>The AI's relative-strength measure.</summary>
public static class AiStrength
{
    /// <summary>
    /// Strength of my group relative to the enemies: 0 when effectively defenceless, 1 when
    /// the enemies have no strength, otherwise half our strength over theirs, capped at 1.
    /// </summary>
    public static double Relative(BattleState state, BattleUnit unit, RulesConstants c)
    {
        var my = state.Allies(unit).ToList();
        var enemies = state.Enemies(unit).ToList();
        // Each side's reach factor uses the other side's unit count. Only my side gets the lower
        // doppelganger factor.
        var myStrength = Group(my.Select(Seen), ignoreCity: true, enemies.Count, c);
        var enemyStrength = Group(enemies.Select(Seen), ignoreCity: false, my.Count, c);
        // Checked on boosted stats, while the strengths above use the view the opponent sees.
        if (!CanDamage(my.Select(Effective).ToList(), enemies.Select(Effective).ToList())) return 0;
        // Also keeps the division below from dividing by zero.
        if (enemyStrength == 0) return 1;
        // Equal strengths give 0.5. For example, 30 against 20 gives 0.75, and 40 against 20
        // reaches the cap of 1.
        return Math.Min(1, myStrength / enemyStrength * 0.5);
    }

    /// <summary>
    /// The unit as the opponent sees it: a transformed unit shows its original type and
    /// attacks.
    /// </summary>
    public static BattleUnit Seen(BattleUnit u) =>
        u.Transformed && u.OrigType is { } t && u.OrigAttack is { } a
            ? new BattleUnit { Id = u.Id, Type = t, Attack = a, Attack2 = u.OrigAttack2, Attacker = u.Attacker, Slot = u.Slot, HpMax = u.HpMax, Hp = u.Hp, Xp = u.Xp }
            : Effective(u);

    /// <summary>
    /// The unit with current boosts applied — raised armour and merged immunities — so the AI
    /// judges what the unit is now, not its catalogue stats.
    /// </summary>
    public static BattleUnit Effective(BattleUnit u)
    {
        var mods = u.Chain; // the unit's active modifiers
        // With no modifiers the same instance is returned. Otherwise a new unit carries only the
        // members set below.
        if (mods.Count == 0) return u;
        var stats = EffectiveStats.Of(u.Type, mods, 0, 0, 0, 0);
        var type = u.Type with
        {
            Armor = stats.Armor,
            ImmunitiesBySource = stats.Immunities.Count > 0 ? (u.Type.ImmunitiesBySource ?? Array.Empty<ImmunityGrant>()).Concat(stats.Immunities).ToArray() : u.Type.ImmunitiesBySource,
            ImmunitiesByClass = stats.ClassImmunities.Count > 0 ? (u.Type.ImmunitiesByClass ?? Array.Empty<ImmunityGrant>()).Concat(stats.ClassImmunities).ToArray() : u.Type.ImmunitiesByClass
        };
        return new BattleUnit
        {
            Id = u.Id, Type = type, Attack = EffectiveStats.OfAttack(u.Attack, mods).Attack, Attack2 = u.Attack2,
            Attacker = u.Attacker, Slot = u.Slot, HpMax = u.HpMax, Hp = u.Hp, Xp = u.Xp,
            FortificationArmor = u.FortificationArmor
        };
    }

    /// <summary>A group's strength: the sum of each living unit's strength.</summary>
    public static double Group(IEnumerable<BattleUnit> units, bool ignoreCity, int enemies, RulesConstants c) =>
        units.Where(u => u.Alive).Sum(u => Unit(u, ignoreCity, enemies, c));

    /// <summary>
    /// Whether the group's damaging attacks can hurt the other group: always when the other
    /// group is empty, otherwise when some living damaging attacker of the group can hurt
    /// some unit of it.
    /// </summary>
    public static bool CanDamage(IReadOnlyList<BattleUnit> group, IReadOnlyList<BattleUnit> other)
    {
        if (other.Count == 0) return true;
        return group.Any(d =>
        {
            var attack = d.Attack;
            return d.Alive && AiTargets.IsDamaging(attack.Class)
                && other.Any(o => !AiTargets.AlwaysImmune(o, attack.Source, attack.Class));
        });
    }

    /// <summary>
    /// The strength of one unit: effective HP over plain HP, times the power, the damage
    /// rate, the reach and class factors and the immunity-weighted HP, counted 25% more for
    /// infinite ammo or else multiplied by the second attack, and doubled for attacking twice.
    /// <c>ignoreCity</c> selects the lower doppelganger factor.
    /// </summary>
    public static double Unit(BattleUnit u, bool ignoreCity, int enemies, RulesConstants c, int fortArmor = 0)
    {
        if (!u.Alive) return 0;
        var a = u.Attack;
        var hp = (double)u.Hp;
        // Unit armour caps at 90.
        var armor = Math.Min(u.Type.Armor + u.FortificationArmor + fortArmor, 90);
        // Armour 50 gives hp/30, making the ratio below 1/(1 - armour/100) = 2. The 90 cap limits
        // that ratio to 10.
        var effectiveHp = armor == 0 ? hp / 60 : hp / (60 - 60 * armor * 0.01);
        var damageFactor = Power(a) * 0.01 * DamageFactor(u, c) * Reach(a, enemies) * ClassFactor(a, ignoreCity) * ((ImmunityWeight(u.Type) * 0.01 + 1) * hp);
        // Example: 100 HP, armour 50, power 80, damage 50, reach and class factors 1, no
        // immunities. The damage factor is 0.8 * 50 * 100 = 4000, and the strength is 2 * 4000 *
        // 0.01 = 80.
        var strength = effectiveHp / (hp / 60) * damageFactor * 0.01;
        // Infinite ammo on these classes takes the place of the second-attack multiplier.
        if (a.Infinite && InfiniteCounts(a.Class)) strength *= 1.25;
        else if (u.Attack2 is { } second) strength *= Second(second.Class);
        if (u.Type.AttackTwice) strength *= 2;
        return strength;
    }

    /// <summary>The classes infinite ammo raises strength for.</summary>
    public static bool InfiniteCounts(AttackClass cls) =>
        cls is AttackClass.Paralyze or AttackClass.DrainOverflow or AttackClass.Petrify or AttackClass.Shatter
            or AttackClass.LowerDamage or AttackClass.LowerInitiative;

    // Resistance weight per immunity category.
    private static readonly (int Category, int Weight)[] SourceWeights =
        [(0, 57), (1, 5), (2, 6), (3, 10), (4, 9), (5, 2), (7, 5), (6, 3)];

    public static int ImmunityWeight(UnitType t)
    {
        // The source weights total 97, or 102 with class 12, so the HP factor in Unit lies between
        // 1 and 2.02.
        var sum = 0;
        foreach (var (category, weight) in SourceWeights)
            if (Has(t.ImmunitiesBySource, category)) sum += weight;
        if (Has(t.ImmunitiesByClass, 12)) sum += 5;
        return sum;
    }

    // "Not immune" entries grant nothing.
    private static bool Has(IReadOnlyList<ImmunityGrant>? grants, int category) =>
        grants != null && grants.Any(g => g.Category == category && g.Level != ImmunityLevel.NotImmune);

    /// <summary>
    /// Support classes count at full power 100 instead of their own Power.
    /// </summary>
    private static double Power(AttackType a) =>
        a.Class is AttackClass.Heal or AttackClass.BoostDamage or AttackClass.Cure or AttackClass.Summon
            or AttackClass.GiveAttack or AttackClass.Doppelganger ? 100 : a.Power;

    /// <summary>
    /// Direct damage is capped at the formula maximum for the unit's type, and heal uses its heal
    /// amount.
    /// </summary>
    private static double DamageFactor(BattleUnit u, RulesConstants c) => u.Attack.Class switch
    {
        _ when AiTargets.IsDirect(u.Attack.Class) => Math.Min(u.Attack.QtyDamage, Formulas.DamageMax(c, u.Type.GlobalId)),
        AttackClass.Heal => u.Attack.QtyHeal,
        _ => 1
    };

    /// <summary>
    /// Reach 1 grows with the enemy count: 1 enemy gives 1 and 6 give 3. With no enemies it drops
    /// to 0.6.
    /// </summary>
    private static double Reach(AttackType a, int enemies) => a.Reach switch
    {
        2 => 1.5,
        1 => (enemies - 1) * 0.4 + 1,
        _ => 1
    };

    private static double ClassFactor(AttackType a, bool ignoreCity) => a.Class switch
    {
        AttackClass.Paralyze => 30,
        AttackClass.Fear => 30,
        AttackClass.Drain => 1.5,
        AttackClass.BoostDamage or AttackClass.LowerDamage or AttackClass.LowerInitiative or AttackClass.BestowWards => 40,
        AttackClass.DrainOverflow => 2,
        AttackClass.Petrify => 30,
        AttackClass.Shatter => 30,
        AttackClass.Summon => 200,
        AttackClass.DrainLevel => 100,
        AttackClass.TransformSelf => 100,
        AttackClass.GiveAttack => 50,
        AttackClass.Doppelganger => ignoreCity ? 100 : 200,
        AttackClass.TransformOther => a.Reach == AttackReach.All ? 100 : 60,
        _ => 1
    };

    private static double Second(AttackClass cls) => cls switch
    {
        AttackClass.Cure => 1.1,
        AttackClass.Poison or AttackClass.Frostbite or AttackClass.Blister => 1.15,
        AttackClass.Revive => 3,
        _ => 1
    };
}
