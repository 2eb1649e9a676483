namespace D2.Rules.Map;

/// <summary>Вид лидера для ИИ.</summary>
public enum AiLeaderKind
{
    /// <summary>Прочий.</summary>
    Other = 0,
    /// <summary>Дворянин.</summary>
    Noble = 1,
    /// <summary>Призванный.</summary>
    Summon = 2,
    /// <summary>Иллюзия.</summary>
    Illusion = 3,
    /// <summary>Лидер-вор жезлов (rodless: крадёт жезлы); группируется как вор.</summary>
    Rodless = 4,
    /// <summary>Лидер-грабитель; группируется как вор.</summary>
    RoundRobbin = 5,
}

/// <summary>Роль лидера для ИИ.</summary>
public enum AiLeaderRole
{
    /// <summary>Воин.</summary>
    Fighter = 0,
    /// <summary>Жезлоносец.</summary>
    Rod = 1,
    /// <summary>Вор.</summary>
    Thief = 2,
    /// <summary>Призванный.</summary>
    Summoned = 3,
}

/// <summary>Вид отряда для ИИ.</summary>
public enum AiStackKind
{
    /// <summary>Боевой.</summary>
    Fighter = 0,
    /// <summary>Нейтральный.</summary>
    Neutral = 1,
    /// <summary>Вор.</summary>
    Thief = 2,
    /// <summary>Призванный.</summary>
    Summon = 3,
    /// <summary>Жезлоносец.</summary>
    Rod = 4,
}

/// <summary>Группа отряда для ИИ.</summary>
public enum AiStackGroup
{
    /// <summary>Помощь.</summary>
    Assist = 0,
    /// <summary>Защита города.</summary>
    DefendCity = 1,
    /// <summary>Призванные.</summary>
    Summon = 2,
    /// <summary>Дворянин.</summary>
    Noble = 3,
    /// <summary>Жезлоносец.</summary>
    Rod = 4,
    /// <summary>Прочие.</summary>
    Other = 5,
}

/// <summary>Действие отряда ИИ на карте.</summary>
public enum AiActionType
{
    /// <summary>Взять сумку.</summary>
    TakeBag = 0,
    /// <summary>Защитить город.</summary>
    DefendCity = 1,
    /// <summary>Атаковать город.</summary>
    AttackCity = 2,
    /// <summary>Атаковать отряд.</summary>
    AttackStack = 3,
    /// <summary>Атака призывом.</summary>
    SummonAttack = 4,
    /// <summary>Посетить руины.</summary>
    VisitRuin = 5,
    /// <summary>Посетить башню мага.</summary>
    VisitMage = 6,
    /// <summary>Посетить торговца.</summary>
    VisitMerchant = 7,
    /// <summary>Посетить храм.</summary>
    VisitTemple = 8,
    /// <summary>Посетить тренера.</summary>
    VisitTrainer = 9,
    /// <summary>Нанять юнита.</summary>
    HireUnit = 10,
    /// <summary>Нанять наёмников.</summary>
    HireMercs = 11,
    /// <summary>Атаковать жезл.</summary>
    AttackRod = 12,
    /// <summary>Действие дворянина в городе.</summary>
    NobleCity = 13,
    /// <summary>Действие дворянина против отряда.</summary>
    NobleStack = 14,
    /// <summary>Лечение и воскрешение.</summary>
    HealRevive = 15,
    /// <summary>Оставаться внутри.</summary>
    StayInside = 16,
    /// <summary>Поставить жезл.</summary>
    PlantRod = 17,
    /// <summary>Идти к отряду.</summary>
    MoveToStack = 18,
    /// <summary>Удерживать город.</summary>
    SecureCity = 19,
    /// <summary>Идти в точку.</summary>
    MoveToLocation = 20,
    /// <summary>Охранять.</summary>
    Guard = 21,
    /// <summary>Защищать отряд.</summary>
    DefendParty = 22,
    /// <summary>Защищать точку.</summary>
    DefendLocation = 23,
    /// <summary>Атака отряда в режиме берсерка.</summary>
    AttackStackBezerk = 25,
    /// <summary>Атака города в режиме берсерка.</summary>
    AttackCityBezerk = 26,
    /// <summary>Атаковать группу.</summary>
    AttackParty = 27,
    /// <summary>Атака отряда при странствии.</summary>
    AttackStackRoam = 28,
    /// <summary>Атака города при странствии.</summary>
    AttackCityRoam = 29,
    /// <summary>Взять сумку при странствии.</summary>
    TakeBagRoam = 30,
    /// <summary>Войти в город при странствии.</summary>
    EnterCityRoam = 31,
    /// <summary>Движение на помощь.</summary>
    AssistMove = 32,
    /// <summary>Действие дворянина у торговца.</summary>
    NobleMerchant = 33,
    /// <summary>Передать предметы.</summary>
    GiveItems = 34,
    /// <summary>Отступить.</summary>
    Retreat = 35,
    /// <summary>Сменить приказ.</summary>
    ChangeOrder = 64,
}

/// <summary>Шаг хода ИИ-игрока.</summary>
public enum AiStepType
{
    /// <summary>Нанять лидера.</summary>
    HireLeader = 0,
    /// <summary>Улучшить лидера.</summary>
    UpgradeLeader = 1,
    /// <summary>Нанять юнита.</summary>
    HireUnit = 2,
    /// <summary>Развить города.</summary>
    GrowCities = 3,
    /// <summary>Столица.</summary>
    Capital = 4,
    /// <summary>Лечение и воскрешение.</summary>
    HealRevive = 5,
    /// <summary>Изучение заклинаний.</summary>
    SpellResearch = 6,
    /// <summary>Дипломатия.</summary>
    Diplomacy = 8,
}

/// <summary>Вид подготовки ИИ.</summary>
public enum AiPrepKind
{
    /// <summary>Заклинание.</summary>
    Spell = 0,
    /// <summary>Помощь.</summary>
    Assist = 1,
    /// <summary>Атака.</summary>
    Attack = 2,
}
