namespace D2.Rules.Map;

/// <summary>Вид объекта на карте.</summary>
public enum SiteKind
{
    /// <summary>Столица.</summary>
    Capital = 0,
    /// <summary>Город.</summary>
    Village = 1,
    /// <summary>Руины.</summary>
    Ruin = 2,
    /// <summary>Сумка.</summary>
    Bag = 3,
    /// <summary>Кристалл.</summary>
    Crystal = 4,
    /// <summary>Торговец.</summary>
    Merchant = 5,
    /// <summary>Наёмники.</summary>
    Mercenaries = 6,
    /// <summary>Тренер.</summary>
    Trainer = 7,
    /// <summary>Башня мага.</summary>
    Mage = 8,
    /// <summary>Жезл.</summary>
    Rod = 9,
    /// <summary>Прочее.</summary>
    Other = 10,
}

/// <summary>Местность.</summary>
public enum Ground
{
    /// <summary>Равнина.</summary>
    Plain = 0,
    /// <summary>Лес.</summary>
    Forest = 1,
    /// <summary>Код 2: покрытие, на котором кристаллы приносят доход наравне с равниной.</summary>
    Guarded = 2,
    /// <summary>Вода.</summary>
    Water = 3,
    /// <summary>Горы.</summary>
    Mountain = 4,
}

/// <summary>Форма области тумана.</summary>
public enum FogShape
{
    /// <summary>Квадрат.</summary>
    Square = 0,
    /// <summary>Круг.</summary>
    Circle = 1,
    /// <summary>Ромб.</summary>
    Diamond = 2,
    /// <summary>Квадрат без углов.</summary>
    SquareNoCorners = 3,
}

/// <summary>Категория правителя.</summary>
public enum LordCategory
{
    /// <summary>Маг.</summary>
    Mage = 0,
    /// <summary>Воин.</summary>
    Warrior = 1,
    /// <summary>Дипломат.</summary>
    Diplomat = 2,
}

/// <summary>Можно ли построить здание.</summary>
public enum BuildStatus
{
    /// <summary>Можно построить.</summary>
    CanBeBuilt = 0,
    /// <summary>Не хватает казны.</summary>
    InsufficientBank = 3,
    /// <summary>Превышен максимальный уровень.</summary>
    ExceedsMaxLevel = 5,
    /// <summary>Сегодня уже строили.</summary>
    AlreadyBuiltThisDay = 6,
    /// <summary>Уже построено.</summary>
    AlreadyBuilt = 8,
    /// <summary>Нет требуемого здания.</summary>
    NoRequiredBuilding = 9,
    /// <summary>Построено соседнее здание юнитов.</summary>
    SiblingUnitBuilding = 10,
}

/// <summary>Можно ли развить город.</summary>
public enum CityGrowCheck
{
    /// <summary>Можно.</summary>
    Allowed = 0,
    /// <summary>Не хватает казны.</summary>
    NotEnoughBank = 3,
    /// <summary>Максимальный размер.</summary>
    MaxSize = 4,
    /// <summary>Сегодня уже развивали.</summary>
    GrewToday = 7,
    /// <summary>Бунт.</summary>
    Riot = 11,
}

/// <summary>Можно ли воскресить юнита.</summary>
public enum ReviveCheck
{
    /// <summary>Можно.</summary>
    Ok = 0,
    /// <summary>Не хватает казны.</summary>
    NotEnoughBank = 2,
    /// <summary>Юнит жив.</summary>
    Alive = 5,
    /// <summary>Нет храма.</summary>
    NoTemple = 6,
    /// <summary>Не в укреплении.</summary>
    NotInFort = 7,
}
