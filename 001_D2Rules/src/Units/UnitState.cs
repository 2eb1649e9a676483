namespace D2.Rules.Units;

/// <summary>Причина отказа в навыке.</summary>
public enum SkillRefusal
{
    /// <summary>Отказа нет.</summary>
    None = 0,
    /// <summary>Нет ожидающего навыка.</summary>
    NothingPending = 1,
    /// <summary>Навык недоступен.</summary>
    NotAvailable = 2,
    /// <summary>Достигнут предел.</summary>
    LimitReached = 3
}

/// <summary>Уровень иммунитета.</summary>
public enum ImmunityLevel
{
    /// <summary>Нет иммунитета.</summary>
    NotImmune = 1,
    /// <summary>Однократный.</summary>
    Once = 2,
    /// <summary>Постоянный.</summary>
    Always = 3
}
