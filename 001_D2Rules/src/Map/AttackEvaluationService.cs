namespace D2.Rules.Map;

/// <summary>Вид оценки атаки.</summary>
public enum AttackEvalKind
{
    /// <summary>Обычная.</summary>
    Normal = 0,
    /// <summary>Берсерк.</summary>
    Bezerk = 1,
    /// <summary>Странствие.</summary>
    Roam = 2,
    /// <summary>Группа.</summary>
    Party = 3,
}

/// <summary>Цель боя.</summary>
public enum BattleTarget
{
    /// <summary>Отряд.</summary>
    Stack = 0,
    /// <summary>Укрепление.</summary>
    Fortification = 1,
    /// <summary>Прочее.</summary>
    Other = 2,
}
