namespace D2.Data.Map;

/// <summary>A named map layer and its number.</summary>
public sealed record MapLayer(string Name, int Num);
