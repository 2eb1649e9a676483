namespace D2.Rules.Map;

/// <summary>Покупка: число очков и их цена.</summary>
public readonly record struct Purchase(int Points, Bank Cost);
