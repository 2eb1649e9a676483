/*
 * Decides whether a unit's immunities stop an attack, and manages wards bestowed on units.
 * Immunity is looked up separately by the attack's source and by its class. Each lookup takes the
 * highest level among the unit type's grants and its chain's effective stats. A Once level is
 * spent by setting a bit in the target's SourceImmunityUsed or ClassImmunityUsed mask. Bestow
 * records each ward on the caster so that ClearWards can remove it later, and it re-arms source
 * charges granted by new wards.
 */
using D2.Rules.Units;

namespace D2.Rules.Battle;

public static class Immunity
{
    public const int WardLimit = 8;

    /// <summary>
    /// Heal, revive, summon, transform-self, doppelganger and ward-giving classes are exempt, so
    /// immunity is checked for every other class.
    /// </summary>
    public static bool Checked(AttackClass cls) => cls is not (
        AttackClass.Heal or AttackClass.BoostDamage or AttackClass.Revive or AttackClass.Cure
        or AttackClass.Summon or AttackClass.GiveAttack or AttackClass.Doppelganger
        or AttackClass.TransformSelf or AttackClass.BestowWards);

    public static ImmunityLevel LevelOf(BattleUnit target, AttackType attack)
    {
        var (bySource, byClass) = Levels(target, attack);
        // Relies on the enum's numeric order to rank levels, keeping the stronger of the two.
        return (int)bySource > (int)byClass ? bySource : byClass;
    }

    public static bool Blocks(BattleUnit target, AttackType attack)
    {
        var (bySource, byClass) = Levels(target, attack);
        // A negative source yields bit 0, so a Once source immunity can never fire for it, though
        // an Always one still does.
        var srcBit = attack.Source >= 0 ? 1 << attack.Source : 0;
        var classBit = 1 << (int)attack.Class;
        var bySourceFires = Fires(bySource, target.SourceImmunityUsed, srcBit);
        var byClassFires = Fires(byClass, target.ClassImmunityUsed, classBit);
        if (!bySourceFires && !byClassFires) return false;
        // After any block, every Once level gets its bit set, including one whose own check didn't
        // fire.
        if (bySource == ImmunityLevel.Once) target.SourceImmunityUsed |= srcBit;
        if (byClass == ImmunityLevel.Once) target.ClassImmunityUsed |= classBit;
        return true;
    }

    /// Навешивает чары на цель; возвращает число добавленных.
    public static int Bestow(BattleUnit target, IEnumerable<Modifier> wards, BattleUnit? caster = null)
    {
        int added = 0;
        foreach (var ward in wards)
        {
            if (Has(target, ward)) continue;
            // The caster's record and the target's ward list are each capped at WardLimit. Wards
            // past either cap are skipped silently and left out of the count.
            if (caster is not null && caster.BestowedWards.Count >= WardLimit) continue;
            if (target.Wards.Count >= WardLimit) continue;
            target.Wards.Add(ward);
            caster?.BestowedWards.Add((target, ward));
            // A new ward granting source immunity clears that source's used bit, which re-arms its
            // once charge. Class bits are left as they are.
            RefreshOnceCharge(target, ward);
            added++;
        }
        return added;
    }

    private static bool Has(BattleUnit target, Modifier ward)
    {
        foreach (var w in target.Wards)
            if (string.Equals(w.Id, ward.Id, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static void RefreshOnceCharge(BattleUnit target, Modifier ward)
    {
        foreach (var e in ward.Elements)
            if (e.Type == ModifierElementType.Immunity && e.Immunity is { } idx and >= 0 and < 32)
                target.SourceImmunityUsed &= ~(1 << idx);
    }

    /// Снимает чары, навешенные caster.
    public static void ClearWards(BattleUnit caster)
    {
        // Removes only the wards this caster recorded, then empties the record.
        foreach (var (target, ward) in caster.BestowedWards)
            target.Wards.Remove(ward);
        caster.BestowedWards.Clear();
    }

    private static (ImmunityLevel BySource, ImmunityLevel ByClass) Levels(BattleUnit target, AttackType attack)
        => LevelsFor(target, attack.Source, attack.Class);

    public static (ImmunityLevel BySource, ImmunityLevel ByClass) LevelsFor(
        BattleUnit target, int source, AttackClass cls)
    {
        var stats = ChainStats(target);
        var bySource = Level(target.Type.ImmunitiesBySource, source);
        var bySourceFull = Level(stats?.Immunities, source);
        var byClass = Level(target.Type.ImmunitiesByClass, (int)cls);
        var byClassFull = Level(stats?.ClassImmunities, (int)cls);
        // The type's own grants and the chain's grants are compared, and the higher level is kept.
        // With an empty chain, the second lookup is NotImmune.
        return ((int)bySource > (int)bySourceFull ? bySource : bySourceFull,
                (int)byClass > (int)byClassFull ? byClass : byClassFull);
    }

    /// Ещё не сработавший разовый иммунитет.
    public static bool OnceLive(BattleUnit target, int source)
        => source is >= 0 and < 32 && (target.SourceImmunityUsed & (1 << source)) == 0;

    public static bool OnceLive(BattleUnit target, AttackClass cls)
        => (target.ClassImmunityUsed & (1 << (int)cls)) == 0;

    /// Иммунитеты юнита с учётом его чар.
    private static EffectiveStats? ChainStats(BattleUnit unit)
    {
        var chain = unit.Chain;
        return chain.Count == 0 ? null : EffectiveStats.Of(unit.Type, chain, 0, 0, 0, 0);
    }

    private static ImmunityLevel Level(IReadOnlyList<ImmunityGrant>? grants, int category)
    {
        var level = ImmunityLevel.NotImmune;
        // Missing grants or a negative category give NotImmune. When several grants share a
        // category, the highest level wins.
        if (grants is null || category < 0) return level;
        foreach (var g in grants)
            if (g.Category == category && (int)g.Level > (int)level) level = g.Level;
        return level;
    }

    internal static bool Fires(ImmunityLevel level, int used, int bit)
        => level == ImmunityLevel.Always || (level == ImmunityLevel.Once && bit != 0 && (used & bit) == 0);
}
