namespace D2.Rules.Map;

/// <summary>Уровни сложности игры.</summary>
public enum Difficulty
{
    /// <summary>Лёгкий.</summary>
    Easy = 0,
    /// <summary>Средний.</summary>
    Average,
    /// <summary>Трудный.</summary>
    Hard,
    /// <summary>Очень трудный.</summary>
    VeryHard
}
