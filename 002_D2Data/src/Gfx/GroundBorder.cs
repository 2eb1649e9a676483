namespace D2.Data.Gfx;

/// <summary>Граница грунта: тип и номера изображений стороны и углов.</summary>
public readonly record struct GroundBorder(GroundType Type, int Main, int Corners);
