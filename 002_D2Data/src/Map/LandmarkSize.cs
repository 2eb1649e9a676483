namespace D2.Data.Map;

/// <summary>A landmark's size in cells.</summary>
public sealed record LandmarkSize(string Id, int Cx, int Cy);
