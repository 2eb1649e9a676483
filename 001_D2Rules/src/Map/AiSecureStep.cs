namespace D2.Rules.Map;

/// <summary>Шаг приказа «удерживать город».</summary>
public enum AiSecureStep
{
    /// <summary>Ничего.</summary>
    None = 0,
    /// <summary>Стоять.</summary>
    Stay,
    /// <summary>Идти по пути.</summary>
    Path,
    /// <summary>Атаковать город.</summary>
    AttackCity,
    /// <summary>Войти.</summary>
    Enter,
    /// <summary>Выгнать.</summary>
    KickOut
}
