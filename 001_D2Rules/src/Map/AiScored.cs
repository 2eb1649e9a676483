namespace D2.Rules.Map;

/// <summary>Вариант решения с рейтингом.</summary>
public readonly record struct AiScored<T>(T Action, double Score);
