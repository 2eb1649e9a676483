namespace D2.Data.Map;

/// <summary>The grounds a unit gets a movement bonus on.</summary>
public sealed record MoveBonus(string Unit, IReadOnlyList<int> Grounds);
