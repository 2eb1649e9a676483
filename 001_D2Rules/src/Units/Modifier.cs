namespace D2.Rules.Units;

/// <summary>Модификатор: ID и элементы.</summary>
public sealed record Modifier(string Id, IReadOnlyList<ModifierElement> Elements);
