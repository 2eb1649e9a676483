namespace D2.Rules.Map;

/// <summary>Шаг приказа «удерживать город».</summary>
public enum AiSecureStep
{
    /// <summary>Ничего.</summary>
    None = 0,
    /// <summary>Стоять.</summary>
    Hold,
    /// <summary>Идти по пути.</summary>
    WalkIn,
    /// <summary>Атаковать город.</summary>
    AttackCity,
    /// <summary>Войти.</summary>
    Enter,
    /// <summary>Выгнать.</summary>
    Evict,
    /// <summary>Отпустить город: он чужой подрасы, и выгнать из него нельзя.</summary>
    Release,
    /// <summary>Ждать: занявший город отряд ещё почти цел (урон ниже Captured).</summary>
    Wait
}
