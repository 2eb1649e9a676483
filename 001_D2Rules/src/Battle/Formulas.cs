/*
 * Holds the numeric battle rules as pure functions: attack power and its difficulty shift, hit
 * rolls, maximum damage, damage after buffs and armor, and critical hits. The only randomness is
 * the rng draw inside DamageWithBuffs. DamageMax supplies the cap that DamageWithBuffs applies,
 * and the damage then shrinks by the armor percent from Armor.
 */
using D2.Rules.Rng;
using D2.Rules.Units;

namespace D2.Rules.Battle;

public static class Formulas
{
    public const int MageLeaderPowerStep = 10;
    public const int CriticalHitPercent = 5;
    public const int LeaderAbilityCriticalHit = 17;

    public static bool ClassHasPower(AttackClass cls) => cls is
        AttackClass.Damage or AttackClass.Drain or AttackClass.Paralyze or AttackClass.Fear or AttackClass.Petrify
        or AttackClass.LowerDamage or AttackClass.LowerInitiative or AttackClass.Poison or AttackClass.Frostbite
        or AttackClass.DrainOverflow or AttackClass.DrainLevel or AttackClass.TransformOther or AttackClass.Blister;

    /// <summary>
    /// Classes outside ClassHasPower get power 100 whatever the attack's own Power field holds.
    /// </summary>
    public static int AttackPower(AttackType attack) => ClassHasPower(attack.Class) ? attack.Power : 100;

    public static int AiPowerShift(Map.Difficulty difficulty) => difficulty switch
    {
        Map.Difficulty.Easy => -15,
        Map.Difficulty.Hard => 5,
        Map.Difficulty.VeryHard => MageLeaderPowerStep,
        _ => 0,
    };

    // Сдвиг не применяется, если выводит мощность за диапазон ±100.
    public static int ShiftPower(int power, int shift)
    {
        var shifted = power + shift;
        return shifted is >= -100 and <= 100 ? power + shift : power;
    }

    private static readonly HashSet<string> MageLeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "G000UU8010", "G000UU0021", "G000UU0046", "G000UU0098", "G000UU0097", "G000UU0072",
    };

    public static int MageLeaderPowerReduction(string globalUnitId, int place) =>
        MageLeaders.Contains(globalUnitId) ? MageLeaderPowerStep * place : 0;

    /// <summary>
    /// The attack misses when the integer average of two rolls exceeds power. Rolls 90 and 75
    /// average 82, which misses at power 80 and hits at 82.
    /// </summary>
    public static bool ShouldMiss(int power, int roll1, int roll2) => (roll1 + roll2) / 2 > power;

    public static int DamageMax(RulesConstants c, string unitTypeId)
    {
        if (unitTypeId.Length != 10) throw new ArgumentException($"id типа юнита не 10 символов: '{unitTypeId}'", nameof(unitTypeId));
        // Characters 4–5 of the id give its scope. Only uu ids can earn the leader bonus, matched
        // by reading the last four characters as hex and looking the number up in
        // LeaderBonusTypeIndices.
        var scope = unitTypeId[4..6].ToLowerInvariant();
        if (scope == "ug") throw new NotSupportedException(
            $"{unitTypeId}: UG-id прокачанного лидера нужно свести к базовому UU (getGlobalUnitImplId), в правилах этого сведения нет");
        if (scope != "uu") return c.MaxDamage;
        var t = Convert.ToInt32(unitTypeId[6..10], 16);
        return c.MaxDamage + (LeaderBonusTypeIndices.Contains(t) ? c.LeaderBonusMaxDamage : 0);
    }

    public static int DamageWithBuffs(AttackType attack, int damageMax, int boostPercent, int lowerPercent, bool addRandom, IRng rng, RulesConstants c, bool humanOnEasy = false)
    {
        var baseDamage = Math.Min(attack.QtyDamage, damageMax);
        // The random addition is drawn from rng with bound BatDamage, which is doubled for a human
        // on easy.
        var damage = baseDamage + (addRandom ? rng.Next(humanOnEasy ? 2 * c.BatDamage : c.BatDamage) : 0);
        // Boost and lower are each a percent of the capped base, truncated separately. Example:
        // base 50, boost 25 and lower 10 add 12 − 5 = 7 before the final cap.
        damage += baseDamage * boostPercent / 100 - baseDamage * lowerPercent / 100;
        return Math.Min(damage, damageMax);
    }

    public static int Armor(BattleUnit unit, RulesConstants c)
    {
        var fortification = unit.FortificationArmor;
        // Shattered armor lowers the soldier's armor, but the result never drops below the
        // fortification value.
        var armor = Math.Max(SoldierArmor(unit, c.MaxArmor) - unit.ShatteredArmor, fortification);
        // Defending closes DefendBonus percent of the gap to 100. Example: armor 40 with bonus 50
        // becomes 40 + 30 = 70, capped at MaxArmor.
        return unit.Defending ? Math.Min(armor + c.DefendBonus * (100 - armor) / 100, c.MaxArmor) : armor;
    }

    public static int SoldierArmor(BattleUnit unit, int maxArmor = 90)
    {
        var own = EffectiveStats.Of(unit.Type, unit.Chain, 0, 0, 0, 0).Armor;
        var fortification = unit.FortificationArmor;
        // Without fortification, the unit's own armor is returned unclamped.
        return fortification > 0 ? Math.Clamp(own + fortification, 0, maxArmor) : own;
    }

    /// <summary>
    /// Armor works as a truncated percent cut: 100 damage against armor 30 leaves 70.
    /// </summary>
    public static int ComputeDamage(int damageWithBuffs, int armor) => damageWithBuffs - damageWithBuffs * armor / 100;

    /// <summary>
    /// The critical bonus is 5 percent, truncated: 60 damage adds 3.
    /// </summary>
    public static int CriticalDamage(int damageWithBuffs) => damageWithBuffs * CriticalHitPercent / 100;

    /// <summary>
    /// Only Damage-class attacks can crit, either through the attack's flag or through the
    /// attacker's leader ability 17.
    /// </summary>
    public static bool HasCriticalHit(AttackType attack, BattleUnit attacker) =>
        attack.Class == AttackClass.Damage
        && (attack.CritHit || EffectiveStats.Of(attacker.Type, attacker.Chain, 0, 0, 0, 0).LeaderAbilities.Contains(LeaderAbilityCriticalHit));

    private static readonly HashSet<int> LeaderBonusTypeIndices = [25, 32, 68, 69, 71, 112, 113, 150, 0x8009, 0x8011];
}
