namespace D2.Data.Map;

/// <summary>A unit's name text, movement and scout values.</summary>
public sealed record UnitLook(string Unit, string NameTxt, int Move, int Scout);
