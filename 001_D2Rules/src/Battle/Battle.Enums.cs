using D2.Rules.Magic;
using D2.Rules.Rng;
using D2.Rules.Units;

namespace D2.Rules.Battle;

/// <summary>Классы атаки (параметр Class таблицы AttackTypes).</summary>
public enum AttackClass
{
    /// <summary>Урон.</summary>
    Damage = 1,
    /// <summary>Высасывание жизни.</summary>
    Drain = 2,
    /// <summary>Паралич.</summary>
    Paralyze = 3,
    /// <summary>Лечение.</summary>
    Heal = 6,
    /// <summary>Ужас.</summary>
    Fear = 7,
    /// <summary>Усиление урона цели.</summary>
    BoostDamage = 8,
    /// <summary>Окаменение.</summary>
    Petrify = 9,
    /// <summary>Понижение урона цели.</summary>
    LowerDamage = 10,
    /// <summary>Понижение инициативы цели.</summary>
    LowerInitiative = 11,
    /// <summary>Яд.</summary>
    Poison = 12,
    /// <summary>Обморожение.</summary>
    Frostbite = 13,
    /// <summary>Воскрешение.</summary>
    Revive = 14,
    /// <summary>Высасывание жизни с передачей избытка.</summary>
    DrainOverflow = 15,
    /// <summary>Снятие негативных состояний.</summary>
    Cure = 16,
    /// <summary>Призыв существа.</summary>
    Summon = 17,
    /// <summary>Понижение уровня цели.</summary>
    DrainLevel = 18,
    /// <summary>Передача атаки.</summary>
    GiveAttack = 19,
    /// <summary>«Двойник».</summary>
    Doppelganger = 20,
    /// <summary>Превращение себя.</summary>
    TransformSelf = 21,
    /// <summary>Превращение цели.</summary>
    TransformOther = 22,
    /// <summary>Ожог.</summary>
    Blister = 23,
    /// <summary>Класс атаки «защита» (см. <see cref="WardAttacks"/>).</summary>
    BestowWards = 24,
    /// <summary>Класс атаки «броня» (см. <see cref="WardAttacks"/>).</summary>
    Shatter = 25,
}

/// <summary>Досягаемость атаки (TargetType).</summary>
public static class AttackReach
{
    /// <summary>Все цели.</summary>
    public const int All = 1;
    /// <summary>Любая цель.</summary>
    public const int Any = 2;
    /// <summary>Только соседняя цель.</summary>
    public const int Adjacent = 3;
}

/// <summary>Что ИИ сделает в своём ходу.</summary>
public enum AiAction
{
    /// <summary>Атаковать.</summary>
    Attack = 0,
    /// <summary>Обороняться.</summary>
    Defend,
    /// <summary>Отступить.</summary>
    Retreat,
    /// <summary>Использовать предмет.</summary>
    UseItem
}

/// <summary>Приказ отряда.</summary>
public enum StackOrder
{
    /// <summary>Нет приказа.</summary>
    None = 0,
    /// <summary>Обычный.</summary>
    Normal = 1,
    /// <summary>Стоять.</summary>
    Stand = 2,
    /// <summary>Охранять.</summary>
    Guard = 3,
    /// <summary>Атаковать отряд.</summary>
    AttackStack = 4,
    /// <summary>Защищать отряд.</summary>
    DefendStack = 5,
    /// <summary>Удерживать город.</summary>
    SecureCity = 6,
    /// <summary>Странствовать.</summary>
    Roam = 7,
    /// <summary>Идти в точку.</summary>
    MoveToLocation = 8,
    /// <summary>Защищать точку.</summary>
    DefendLocation = 9,
    /// <summary>Берсерк.</summary>
    Bezerk = 10,
    /// <summary>Помогать.</summary>
    Assist = 11,
    /// <summary>Берсерк на город (нейтральный владелец).</summary>
    BezerkCity = 12,
    /// <summary>Красть.</summary>
    Steal = 13,
    /// <summary>Защищать город.</summary>
    DefendCity = 14,
}

/// <summary>Вид выбора за ход (записка раунда).</summary>
public enum TurnChoiceKind
{
    /// <summary>Атака.</summary>
    Attack = 0,
    /// <summary>Защита.</summary>
    Defend = 1,
    /// <summary>Ожидание.</summary>
    Wait = 2,
    /// <summary>Отступление.</summary>
    Retreat = 3,
    /// <summary>Использован предмет.</summary>
    UseItem = 4
}

/// <summary>Ветви юнитов.</summary>
public static class UnitBranch
{
    /// <summary>Воин.</summary>
    public const int Fighter = 0;
    /// <summary>Стрелок.</summary>
    public const int Archer = 1;
    /// <summary>Маг.</summary>
    public const int Mage = 2;
    /// <summary>Особый.</summary>
    public const int Special = 3;
    /// <summary>Поддержка.</summary>
    public const int Sideshow = 4;
    /// <summary>Герой.</summary>
    public const int Hero = 5;
    /// <summary>Дворянин.</summary>
    public const int Noble = 6;
    /// <summary>Призванный.</summary>
    public const int Summon = 7;
}
