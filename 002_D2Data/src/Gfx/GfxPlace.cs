namespace D2.Data.Gfx;

/// <summary>Placement rectangle.</summary>
public readonly record struct GfxPlace(int X, int Y, int W, int H);
