using D2.Rules.Rng;
using D2.Rules.Units;

namespace D2.Rules.Battle;

public static class Attacks
{
    public static bool IsHealer(BattleUnit u) => u.Attack.Class == AttackClass.Heal || u.Attack2?.Class == AttackClass.Heal;

    public static bool HasDamage(AttackClass cls) => cls is AttackClass.Damage or AttackClass.Drain
        or AttackClass.Poison or AttackClass.Frostbite
        or AttackClass.DrainOverflow or AttackClass.Blister or AttackClass.Shatter;

    /// Item attacks never roll accuracy, and neither do classes without power.
    public static bool RollsAccuracy(AttackClass cls, bool itemAttack) => !itemAttack && Formulas.ClassHasPower(cls);

    public static AttackOutcome Apply(BattleUnit attacker, AttackType attack, BattleUnit target, IRng rng, RulesConstants c, int round, BattleState? state = null, int powerReduction = 0, bool itemAttack = false, bool sureHit = false)
    {
        // The class is read from the attack as passed. The item chain then replaces the attack,
        // but this class still picks the branch.
        var cls = attack.Class;
        var immune = Immunity.Checked(cls);

        // The attack's effective values include the attacker's item chain.
        var effective = EffectiveStats.OfAttack(attack, attacker.Chain);
        // From here on the attack carries the chain's values, including for immunity and the
        // alternative-attack lookup.
        attack = effective.Attack;

        // A class with no power skips the accuracy roll; a blocking immunity still stops it.
        if (!Formulas.ClassHasPower(cls)) return immune && Immunity.Blocks(target, attack) ? new AttackOutcome(false, 0, 0, false, true) : ApplyWithoutPower(attacker, attack, target, rng, c, round, state);

        // The power is the base plus the attacker's shift, less the reduction. Immunity is
        // tested after the accuracy roll, and a sure hit ignores a rolled miss.
        var power = Formulas.ShiftPower(Formulas.AttackPower(attack), state?.PowerShift(attacker) ?? 0);
        // The reduction cannot push power below zero: with power 70 and a reduction of 80, the
        // accuracy test sees 0.
        var reduced = Math.Max(0, power - powerReduction);
        // Both accuracy rolls are drawn only when the class rolls accuracy. They are drawn before
        // immunity is checked, so a blocked attack still consumes them.
        var miss = RollsAccuracy(cls, itemAttack) && Formulas.ShouldMiss(reduced, rng.Next(100), rng.Next(100));
        // A blocked attack reports whatever miss was rolled, together with the immunity flag.
        if (immune && Immunity.Blocks(target, attack)) return new AttackOutcome(miss, 0, 0, false, true);
        if (miss && !sureHit) return new AttackOutcome(true, 0, 0, false, false);

        // A sure hit that rolled a miss still lands and is reported as a miss.
        var result = cls switch
        {
            AttackClass.Damage       => ApplyDamage(attacker, attack, target, effective.DrainPercent, rng, c, state),
            AttackClass.Drain or AttackClass.DrainOverflow
                                     => LifeAttacks.Drain(attacker, attack, target, effective.DrainPercent, rng, c, state, cls == AttackClass.DrainOverflow),
            AttackClass.DrainLevel   => LifeAttacks.DrainLevel(target, state),
            AttackClass.TransformOther => TransformAttacks.TransformOther(attack, target, state),
            AttackClass.Paralyze     => ApplyDisable(attack, target, round, false),
            AttackClass.Poison or AttackClass.Frostbite or AttackClass.Blister
                                     => ApplyDot(cls, attack, target, round),
            AttackClass.Petrify      => ApplyDisable(attack, target, round, true),
            AttackClass.Fear         => ApplyFear(target, state),
            AttackClass.LowerDamage  => ApplyLowerDamage(attack, target),
            AttackClass.LowerInitiative => ApplyLowerInitiative(attack, target),
            _ => throw NotImplemented(cls),
        };
        return miss ? result with { Miss = true } : result;
    }

    /// Classes without power, resolved without an accuracy roll.
    private static AttackOutcome ApplyWithoutPower(BattleUnit attacker, AttackType attack, BattleUnit target, IRng rng, RulesConstants c, int round, BattleState? state) => attack.Class switch
    {
        AttackClass.Heal        => ApplyHeal(attack, target),
        AttackClass.Cure        => ApplyCure(target),
        AttackClass.BoostDamage => ApplyBoostDamage(attack, target),
        AttackClass.Revive      => LifeAttacks.Revive(target),
        AttackClass.Summon      => LifeAttacks.Summon(attacker, attack, state),
        AttackClass.GiveAttack  => TransformAttacks.GiveAttack(target),
        AttackClass.Shatter     => WardAttacks.Shatter(attack, target),
        AttackClass.BestowWards => WardAttacks.BestowWards(attacker, attack, target, state),
        // An already transformed DOPPELGANGER falls back to its alternative attack.
        AttackClass.Doppelganger => attacker.IsTransformed
            ? AltAttack(attacker, attack, target, rng, c, round, state)
            : TransformAttacks.Doppelganger(attacker, target, state),
        // TRANSFORM_SELF on its own side transforms; on the other side it uses the alternative attack.
        AttackClass.TransformSelf => attacker.Attacker == target.Attacker
            ? TransformAttacks.TransformSelf(attack, target, state)
            : AltAttack(attacker, attack, target, rng, c, round, state),
        _ => throw NotImplemented(attack.Class),
    };

    /// Resolves the alternative attack instead; looking it up needs the battle's rules.
    private static AttackOutcome AltAttack(BattleUnit attacker, AttackType attack, BattleUnit target, IRng rng, RulesConstants c, int round, BattleState? state)
    {
        // Without the battle's rules there is nowhere to find the alternative attack, so this
        // throws.
        var rules = state?.Rules ?? throw new InvalidOperationException(
            $"атака {attack.Id} ({attack.Class}) уходит к запасной (ALT_ATTACK {attack.AltAttackId}), " +
            "а для неё нужен BattleState.Rules; бой собран без справочников");
        // An attack that defers to an empty alternative has nothing to resolve and throws.
        var alt = rules.AltAttackOf(attack) ?? throw new NotSupportedException(
            $"{attack.Class} атакой {attack.Id}: движок в этом случае отдаёт удар запасной атаке, " +
            "но ALT_ATTACK у неё пуст — воспроизводить нечем");
        // The alternative goes through Apply from the top, with its own chain and accuracy roll.
        // Power reduction, item flag and sure hit fall back to their defaults.
        return Apply(attacker, alt, target, rng, c, round, state);
    }

    private static AttackOutcome ApplyDamage(BattleUnit attacker, AttackType attack, BattleUnit target, int drainPercent, IRng rng, RulesConstants c, BattleState? state)
    {
        // Without a battle state the easy-difficulty adjustment is treated as off.
        var damage = Formulas.DamageWithBuffs(attack, Formulas.DamageMax(c, attacker.Type.GlobalId),
            c.BoostDamagePercent(attacker.BoostDamageLevel), c.LowerDamagePercent(attacker.LowerDamageLevel), true, rng, c, state?.HumanOnEasy(attacker) ?? false);
        var armor = Formulas.Armor(target, c);
        var inflicted = Formulas.ComputeDamage(damage, armor);
        // The critical part comes from the damage before armour and is added on top of the
        // armoured hit.
        var critical = Formulas.HasCriticalHit(attack, attacker) ? Formulas.CriticalDamage(damage) : 0;
        // The hit is clamped to the target's hit points; the drain restores what was actually taken.
        var before = target.Hp;
        // The critical part is reported separately from the inflicted damage.
        target.Hp = Math.Max(0, target.Hp - (inflicted + critical));
        // Drain works from hit points actually lost. A target at 30 hit points taking 40 plus 5
        // critical loses 30, and the drain is figured on 30.
        var restored = LifeAttacks.Restore(attacker, LifeAttacks.ModifierDrain(before - target.Hp, drainPercent));
        return new AttackOutcome(false, inflicted, 0, true, false, restored, critical);
    }

    private static AttackOutcome ApplyDisable(AttackType attack, BattleUnit target, int round, bool petrify)
    {
        if (petrify) target.Petrified = true; else target.Paralyzed = true;
        // Paralysis and petrification share one duration flag and one applied round, so the later
        // disable overwrites both.
        target.DisableLong = attack.Infinite;
        target.DisableAppliedRound = round;
        return new AttackOutcome(false, 0, 0, true, false);
    }

    /// Every damage over time keeps its own pending record, and each application
    /// replaces only the pending record of the same class.
    private static AttackOutcome ApplyDot(AttackClass cls, AttackType attack, BattleUnit target, int round)
    {
        // A new record replaces a same-class record of any strength. Only targeting refuses a
        // weaker one.
        target.Dots.RemoveAll(d => d.Class == cls);
        target.Dots.Add(new DotEffect { Class = cls, Damage = attack.QtyDamage, AppliedRound = round, Long = attack.Infinite });
        return new AttackOutcome(false, 0, 0, true, false);
    }

    /// A fear attack that cannot make its target flee paralyzes it instead.
    private static AttackOutcome ApplyFear(BattleUnit target, BattleState? state)
    {
        // Without a battle state the target always flees rather than being paralyzed.
        if (state?.CanRetreat(target) == false) target.Paralyzed = true; else target.Retreating = true;
        return new AttackOutcome(false, 0, 0, true, false);
    }

    /// The lowering replaces the boosting.
    private static AttackOutcome ApplyLowerDamage(AttackType attack, BattleUnit target)
    {
        target.LowerDamageLevel = attack.Level;
        target.LowerDamageLong = attack.Infinite;
        // Any boost on the target is wiped even when the lowering level is zero.
        target.BoostDamageLevel = 0;
        target.BoostDamageLong = false;
        // The attack counts as landed only for a level above zero.
        return new AttackOutcome(false, 0, 0, attack.Level > 0, false);
    }

    private static AttackOutcome ApplyLowerInitiative(AttackType attack, BattleUnit target)
    {
        target.LowerInitiativeLevel = attack.Level;
        target.LowerInitiativeLong = attack.Infinite;
        return new AttackOutcome(false, 0, 0, attack.Level > 0, false);
    }

    private static AttackOutcome ApplyHeal(AttackType attack, BattleUnit target)
    {
        if (!target.Alive) return new AttackOutcome(false, 0, 0, false, false);
        // A full or dead target gains nothing, and the outer Max keeps a unit above its maximum
        // from losing hit points. Healing 50 on 80 of 100 restores 20.
        var healed = Math.Max(0, Math.Min(attack.QtyHeal, target.HpMax - target.Hp));
        target.Hp += healed;
        return new AttackOutcome(false, 0, healed, healed > 0, false);
    }

    private static AttackOutcome ApplyCure(BattleUnit target)
    {
        // The removal test has to run before the damage over time is cleared.
        var removed = CanBeCured(target);
        target.Dots.Clear();
        // Lasting effects are cleared at once. The rest waits for ResolveCured, so CanBeCured
        // still sees them until then.
        target.Cured = true; // Paralyzed, Petrified and the transformation unwind in ResolveCured
        return new AttackOutcome(false, 0, 0, removed, false);
    }

    /// Whether the unit carries anything a cure can remove.
    public static bool CanBeCured(BattleUnit u) => u.Paralyzed || u.Petrified || u.Dots.Count > 0 || u.Transformed;

    /// Unwinds the disabling and the transformation of every unit a cure landed on.
    public static void ResolveCured(BattleState state)
    {
        foreach (var u in state.Units)
        {
            if (!u.Cured) continue;
            // The flag is reset first so a unit is resolved once per cure.
            u.Cured = false;
            // The long-duration flag goes with the disable it belonged to.
            u.Paralyzed = u.Petrified = u.DisableLong = false;
            if (u.Transformed) TransformAttacks.Untransform(u, state);
        }
    }

    /// Whether an attack may be performed on a chosen target.
    public static bool CanPerform(BattleUnit attacker, AttackType attack, BattleUnit target)
    {
        // A unit that has turned and is fleeing draws no attack its class points at it.
        if (target.Retreating && RejectsRetreating(attack.Class)) return false;
        return attack.Class switch
        {
            AttackClass.Shatter     => ShatterAccepted(target),
            AttackClass.DrainLevel  => HasPrevLevel(target),
            AttackClass.LowerInitiative => SlowAccepted(target),
            AttackClass.LowerDamage => WeakenAccepted(attack, target),
            AttackClass.Poison or AttackClass.Frostbite or AttackClass.Blister => !target.Dots.Any(d => d.Class == attack.Class && d.Damage > attack.QtyDamage),
            AttackClass.BoostDamage => BoostAccepted(attacker, attack, target),
            AttackClass.Cure        => CanBeCured(target),
            // A target already paralysed or petrified is not targeted.
            AttackClass.Paralyze or AttackClass.Fear or AttackClass.Petrify => !target.Paralyzed && !target.Petrified,
            AttackClass.GiveAttack  => !ReferenceEquals(target, attacker) && target.Attack.Class != AttackClass.GiveAttack,
            _ => true,
        };
    }

    /// Shattering is accepted while the armour left after earlier shattering is above
    /// the fortification armour and above zero.
    private static bool ShatterAccepted(BattleUnit target)
    {
        // Earlier shattering is taken off the soldier armour before the comparison.
        var current = Formulas.SoldierArmor(target, 90) - target.ShatteredArmor;
        return current > target.FortificationArmor && current > 0;
    }

    /// <summary>
    /// An empty previous-level id means there is no level to drain.
    /// </summary>
    private static bool HasPrevLevel(BattleUnit target) => target.Type.PrevId.Length > 0;

    /// Speed attacks change nothing on a paralysed or petrified unit and on one that was already slowed.
    private static bool SlowAccepted(BattleUnit target) => !target.Paralyzed && !target.Petrified && target.LowerInitiativeLevel == 0;

    /// Weakening needs a damage attack in either slot, a unit neither paralyzed nor
    /// petrified, and a level above the lowering the unit already carries.
    private static bool WeakenAccepted(AttackType attack, BattleUnit target) =>
        HasDamageAttack(target) && !target.Paralyzed && !target.Petrified &&
        target.LowerDamageLevel != 2 && (target.LowerDamageLevel != 1 || attack.Level > 1);

    /// Boosting needs a higher level, a damage attack and a unit neither paralyzed nor
    /// petrified; a caster whose second attack cures may still pick a target it can cure.
    private static bool BoostAccepted(BattleUnit attacker, AttackType attack, BattleUnit target) =>
        target.BoostDamageLevel < attack.Level && HasDamageAttack(target) && !target.Paralyzed && !target.Petrified ||
        attacker.Attack2?.Class == AttackClass.Cure && CanBeCured(target);

    public static bool HasDamageAttack(BattleUnit u) => IsDamageClass(u.Attack.Class) || u.Attack2 is { } second && IsDamageClass(second.Class);

    /// <summary>
    /// Narrower than HasDamage: damage over time and shattering do not count as a damage attack
    /// here.
    /// </summary>
    private static bool IsDamageClass(AttackClass cls) => cls is AttackClass.Damage or AttackClass.Drain or AttackClass.DrainOverflow;

    private static AttackOutcome ApplyBoostDamage(AttackType attack, BattleUnit target)
    {
        // A unit with no damage attack keeps its level, and the boost is reported as not landed.
        if (!HasDamageAttack(target)) return new AttackOutcome(false, 0, 0, false, false);
        target.BoostDamageLevel = attack.Level; // replaces the level, not adds to it
        target.BoostDamageLong = attack.Infinite;
        return new AttackOutcome(false, 0, 0, attack.Level > 0, false);
    }

    /// An attack class the rules do not handle raises rather than defaulting to no effect.
    private static NotSupportedException NotImplemented(AttackClass cls) => new(
        $"класс атаки {cls} ({(int)cls}) не реализован: в Globals/LattC.dbf двадцать три класса, и все " +
        "двадцать три модель умеет (Ф4 — Damage, Heal, Paralyze, Poison/Frostbite/Blister; задача 5 Ф6 — " +
        "Fear, Petrify, Cure, BoostDamage, LowerDamage, LowerInitiative; задача 6 — Drain, DrainOverflow, " +
        "Revive, Summon, DrainLevel; задача 7 — GiveAttack, Doppelganger, TransformSelf, TransformOther; " +
        "задача 8 — BestowWards, Shatter). Значит это класс из мода");

    /// Classes that cannot be aimed at a retreating unit.
    public static bool RejectsRetreating(AttackClass cls) => cls is AttackClass.Fear or AttackClass.BoostDamage or AttackClass.LowerDamage
        or AttackClass.LowerInitiative or AttackClass.Poison or AttackClass.Frostbite or AttackClass.Blister or AttackClass.DrainLevel
        or AttackClass.GiveAttack or AttackClass.BestowWards or AttackClass.Shatter;

    /// <summary>
    /// Classes aimed at the attacker's own side.
    /// </summary>
    public static bool TargetsAllies(AttackClass cls) => cls is AttackClass.Heal or AttackClass.BoostDamage or AttackClass.Revive or AttackClass.Cure
        or AttackClass.Summon or AttackClass.GiveAttack or AttackClass.Doppelganger or AttackClass.TransformSelf or AttackClass.BestowWards;

    /// Damage over time: each pending record deals its damage, in class order. A unit
    /// driven to zero keeps nothing pending. A short effect ends after its tick; a long
    /// one ends once it breaks.
    public static void TickDots(BattleUnit unit, IRng rng, RulesConstants c, int round)
    {
        // The snapshot lets records be removed during the loop. Records are ticked in ascending
        // class value.
        foreach (var dot in unit.Dots.OrderBy(d => d.Class).ToList())
        {
            unit.Hp = Math.Max(0, unit.Hp - dot.Damage);
            // Records not yet ticked are dropped with the rest and deal no damage.
            if (!unit.Alive) { unit.Dots.Clear(); break; }
            // The break roll is drawn only for long effects. With BatBreak 60, BatBmodif 10 and
            // two rounds passed, a roll of 40 or more breaks it.
            if (!dot.Long || LongEffectBreaks(rng, c, round - dot.AppliedRound)) unit.Dots.Remove(dot);
        }
    }

    /// A long effect breaks when random(100)+1 reaches BatBreak less BatBmodif for every round passed.
    public static bool LongEffectBreaks(IRng rng, RulesConstants c, int roundsPassed) => rng.Next(100) + 1 >= c.BatBreak - c.BatBmodif * roundsPassed;

    /// Reverses the group, then swaps each unit from the second on with a random earlier one.
    public static List<BattleUnit> Shuffle(IEnumerable<BattleUnit> group, IRng rng)
    {
        // One draw per unit from the second on, so n units consume n − 1 draws.
        var order = group.Reverse().ToList();
        for (var i = 1; i < order.Count; i++)
        {
            var j = rng.Next(i);
            (order[i], order[j]) = (order[j], order[i]);
        }
        return order;
    }

    /// A unit that attacks twice gets two attacks per turn.
    public static int AttacksPerTurn(BattleUnit unit) => unit.Type.AttackTwice ? 2 : 1;
}
