namespace D2.Data.Sound;

/// <summary>A sound cue's position: a named area of grid cells at
/// (<paramref name="X"/>, <paramref name="Y"/>) spanning
/// <paramref name="W"/> by <paramref name="H"/> cells.</summary>
public sealed record AudioSource(
    string Name, int X, int Y, int W, int H)
{
    /// <summary>The area's centre in screen pixels.</summary>
    public (int X, int Y) Centre => (X * 64 + W * 32, Y * 32 + H * 16);
}
