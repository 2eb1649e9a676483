namespace D2.Data.Play;

/// <summary>The term d2UnitRegeneration adds to <c>unit.heal</c>, before the natural regen.</summary>
public sealed record RegenTerm(string UnitId, string Group, int FortPercent, int UnitPercent, int? HpMax);
