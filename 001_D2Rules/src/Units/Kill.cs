namespace D2.Rules.Units;

/// <summary>Опыт за убитого и те, кто его получает</summary>
public sealed record Kill(int XpKilled, IReadOnlyList<string> Receivers, int Summoned = 0);
