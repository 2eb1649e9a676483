namespace D2.Rules.Map;

/// <summary>Вид цели вора.</summary>
public enum ThiefTargetKind { Stack = 0, Fortification = 1, Ruin = 2, Merchant = 3, MageTower = 4 }

/// <summary>Действие вора.</summary>
public enum ThiefAction
{
    /// <summary>Отравить отряд.</summary>
    PoisonStack = 0,
    /// <summary>Разведать.</summary>
    Spy,
    /// <summary>Украсть предмет.</summary>
    StealItem,
    /// <summary>Убить лидера.</summary>
    Assassinate,
    /// <summary>Подменить приказ.</summary>
    Misfit,
    /// <summary>Вызвать на дуэль.</summary>
    Duel,
    /// <summary>Отравить город.</summary>
    PoisonCity,
    /// <summary>Украсть заклинание.</summary>
    StealSpell,
    /// <summary>Подкупить.</summary>
    Bribe,
    /// <summary>Украсть золото.</summary>
    StealGold,
    /// <summary>Обокрасть торговца.</summary>
    StealMerchant,
    /// <summary>Обокрасть мага.</summary>
    StealMage,
    /// <summary>Разведать руины.</summary>
    SpyRuin,
    /// <summary>Поднять бунт в городе.</summary>
    RiotCity
}
