namespace D2.Rules.Map;

/// <summary>Исход одного выбора вора над клеткой: бросок, charge хода и смерть вора.</summary>
public readonly record struct ThiefOutcome(ThiefRoll Roll, int MoveLeft, int Cost, bool ThiefDies);
