namespace D2.Rules.Map;

/// <summary>Шаг отряда у укрепления.</summary>
public enum AiFortStep
{
    /// <summary>Стоять.</summary>
    Stay = 0,
    /// <summary>Выгнать.</summary>
    KickOut,
    /// <summary>Войти.</summary>
    Enter,
    /// <summary>Двигаться.</summary>
    Move
}
