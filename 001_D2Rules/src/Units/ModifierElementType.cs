namespace D2.Rules.Units;

/// <summary>Элемент, на который действует модификатор.</summary>
public enum ModifierElementType
{
    /// <summary>Число целей.</summary>
    QtyTarget = 0,
    /// <summary>Дальность обзора.</summary>
    ScoutingRange = 1,
    /// <summary>Лидерство.</summary>
    Leadership = 2,
    /// <summary>Точность.</summary>
    Power = 3,
    /// <summary>Урон.</summary>
    QtyDamage = 4,
    /// <summary>Броня.</summary>
    Armor = 5,
    /// <summary>Здоровье.</summary>
    Hp = 6,
    /// <summary>Запас хода.</summary>
    MoveAllowance = 7,
    /// <summary>Инициатива.</summary>
    Initiative = 9,
    /// <summary>Способность передвижения.</summary>
    MoveAbility = 10,
    /// <summary>Способность лидера.</summary>
    LeaderAbility = 11,
    /// <summary>Иммунитет.</summary>
    Immunity = 12,
    /// <summary>Регенерация.</summary>
    Regeneration = 13,
    /// <summary>Иммунитет к классу атаки.</summary>
    Immunityclass = 14,
    /// <summary>Высасывание атакой.</summary>
    AttackDrain = 15,
    /// <summary>Быстрое отступление.</summary>
    FastRetreat = 16,
    /// <summary>Снижение стоимости.</summary>
    LowerCost = 17
}
