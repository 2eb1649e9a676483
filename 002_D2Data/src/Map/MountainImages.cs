namespace D2.Data.Map;

/// <summary>
/// Mountain images of a terrain: size and image count.
/// </summary>
public sealed record MountainImages(string Terrain, int Size, int Count);
