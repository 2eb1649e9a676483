namespace D2.Rules.Battle;

/// <summary>
/// Классы атаки «броня» и «защита»: обрушение брони цели и наложение на цель
/// модификаторов защиты из <c>Gmodif</c>.
/// </summary>
internal static class WardAttacks
{
    /// <summary>Потолок обрушения брони.</summary>
    public const int ShatteredArmorMax = 100;

    /// <summary>
    /// Класс атаки «броня»: к обрушению брони цели прибавляется <c>QtyDamage</c>
    /// (не выше <see cref="ShatteredArmorMax"/>).
    /// </summary>
    public static AttackOutcome Shatter(AttackType attack, BattleUnit target)
    {
        // Capped at 100: armour 90 hit by QtyDamage 25 ends at 100, not 115.
        target.ShatteredArmor = Math.Min(target.ShatteredArmor + attack.QtyDamage, ShatteredArmorMax);
        // The fourth flag is set even when armour was already at the cap.
        return new AttackOutcome(false, 0, 0, true, false, 0, 0);
    }

    /// <summary>
    /// Класс атаки «защита»: на цель накладываются модификаторы из <c>Gmodif</c>;
    /// успехом считается наложение хотя бы одного.
    /// </summary>
    public static AttackOutcome BestowWards(BattleUnit attacker, AttackType attack, BattleUnit target, BattleState? state)
    {
        // Throws when state or its Rules is null, since the wards are looked up there.
        GameRules rules = state?.Rules
            ?? throw new InvalidOperationException(
                $"класс {nameof(BestowWards)} кладёт на цель модификаторы Gmodif (атака {attack.Id}) и потому требует "
                + $"{nameof(BattleState)}.{nameof(BattleState.Rules)}; бой собран без справочников");
        return new AttackOutcome(false, 0, 0, Immunity.Bestow(target, rules.WardsOf(attack), attacker) > 0, false, 0, 0);
    }
}
