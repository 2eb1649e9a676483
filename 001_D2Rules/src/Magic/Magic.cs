namespace D2.Rules.Magic;

/// <summary>Результат применения зелья.</summary>
public enum PotionResult
{
    /// <summary>Применено.</summary>
    Ok = 0,
    /// <summary>Предмета нет в инвентаре.</summary>
    NoItemInInventory = 1,
    /// <summary>Здоровье уже полное.</summary>
    AlreadyAtFullHp = 3,
    /// <summary>Цель уже жива.</summary>
    AlreadyAlive = 5,
    /// <summary>Предмет не зелье.</summary>
    NotAPotion = 8,
    /// <summary>Уже применено.</summary>
    AlreadyApplied = 9,
    /// <summary>Нельзя усилить мёртвого.</summary>
    CannotBoostDead = 10,
    /// <summary>Нельзя лечить мёртвого.</summary>
    CannotHealDead = 11
}

/// <summary>Причина отказа надеть предмет.</summary>
public enum EquipRefusal
{
    /// <summary>Можно надеть.</summary>
    Ok = 0,
    /// <summary>Нужно умение носить оружие и броню.</summary>
    NeedWeaponArmorUse = 2,
    /// <summary>Нужно умение носить украшения.</summary>
    NeedJewelryUse = 3,
    /// <summary>Нужно умение носить знамёна.</summary>
    NeedBannerUse = 4,
    /// <summary>Нужно умение использовать сферы.</summary>
    NeedOrbUse = 5,
    /// <summary>Нужно умение использовать талисманы.</summary>
    NeedTalismanUse = 6,
    /// <summary>Нужно умение использовать предметы путешествий.</summary>
    NeedTravelItemUse = 7,
    /// <summary>Лидер мёртв.</summary>
    DeadLeader = 8,
    /// <summary>Предмет нельзя надеть.</summary>
    NotEquippable = 9,
    /// <summary>Слот не принимает предмет.</summary>
    NoWearing = 10,
    /// <summary>Предмет не даёт эффекта.</summary>
    NoEffect = 11,
}

/// <summary>Категория предмета.</summary>
public enum ItemCategory
{
    /// <summary>Броня.</summary>
    Armor = 0,
    /// <summary>Украшение.</summary>
    Jewel = 1,
    /// <summary>Оружие.</summary>
    Weapon = 2,
    /// <summary>Знамя.</summary>
    Banner = 3,
    /// <summary>Зелье усиления.</summary>
    PotionBoost = 4,
    /// <summary>Зелье лечения.</summary>
    PotionHeal = 5,
    /// <summary>Зелье воскрешения.</summary>
    PotionRevive = 6,
    /// <summary>Постоянное зелье.</summary>
    PotionPermanent = 7,
    /// <summary>Свиток.</summary>
    Scroll = 8,
    /// <summary>Посох.</summary>
    Wand = 9,
    /// <summary>Ценность.</summary>
    Valuable = 10,
    /// <summary>Сфера.</summary>
    Orb = 11,
    /// <summary>Талисман.</summary>
    Talisman = 12,
    /// <summary>Предмет путешествий.</summary>
    TravelItem = 13,
    /// <summary>Особый.</summary>
    Special = 14,
}

/// <summary>Вид эффекта предмета.</summary>
public enum ItemEffectKind
{
    /// <summary>Модификатор надетого предмета.</summary>
    EquipModifier = 0,
    /// <summary>Модификатор зелья.</summary>
    PotionModifier = 1,
    /// <summary>Лечение.</summary>
    Heal = 2,
    /// <summary>Воскрешение.</summary>
    Revive = 3,
    /// <summary>Заклинание.</summary>
    Spell = 4,
    /// <summary>Атака.</summary>
    Attack = 5,
}

/// <summary>Категория заклинания.</summary>
public enum SpellCategory
{
    /// <summary>Атака.</summary>
    Attack = 0,
    /// <summary>Ослабление.</summary>
    Lower = 1,
    /// <summary>Лечение.</summary>
    Heal = 2,
    /// <summary>Усиление.</summary>
    Boost = 3,
    /// <summary>Призыв.</summary>
    Summon = 4,
    /// <summary>Туман.</summary>
    Fog = 6,
    /// <summary>Снятие тумана.</summary>
    Unfog = 7,
    /// <summary>Восстановление хода.</summary>
    RestoreMove = 8,
    /// <summary>Невидимость.</summary>
    Invisibility = 9,
    /// <summary>Удаление жезла.</summary>
    RemoveRod = 10,
    /// <summary>Смена местности.</summary>
    ChangeTerrain = 11,
    /// <summary>Наложение защиты.</summary>
    GiveWards = 12,
}

/// <summary>Вид эффекта заклинания.</summary>
public enum SpellEffectKind
{
    /// <summary>Урон.</summary>
    Damage = 0,
    /// <summary>Лечение.</summary>
    Heal = 1,
    /// <summary>Модификатор.</summary>
    Modifier = 2,
    /// <summary>Призыв.</summary>
    Summon = 3,
    /// <summary>Восстановление хода.</summary>
    RestoreMove = 4,
    /// <summary>Туман.</summary>
    Fog = 5,
    /// <summary>Снятие тумана.</summary>
    Unfog = 6,
    /// <summary>Невидимость.</summary>
    Invisibility = 7,
    /// <summary>Удаление жезла.</summary>
    RemoveRod = 8,
    /// <summary>Смена местности.</summary>
    ChangeGround = 9,
    /// <summary>Защита.</summary>
    Ward = 10,
}

/// <summary>Причина отказа использовать посох.</summary>
public enum StaffRefusal
{
    /// <summary>Можно использовать.</summary>
    Ok = 0,
    /// <summary>Предмет не посох.</summary>
    NotAStaff = 1,
    /// <summary>Нет маны.</summary>
    NoMana = 9,
    /// <summary>Нельзя использовать.</summary>
    CannotUse = 14,
    /// <summary>Уже использован сегодня.</summary>
    UsedToday = 17,
    /// <summary>Достигнут предел мага.</summary>
    MageLimit = 18,
}
