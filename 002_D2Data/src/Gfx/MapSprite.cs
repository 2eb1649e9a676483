/*
 * Places archived art on the map with a position, layer and anchor.
 */
namespace D2.Data.Gfx;

public sealed record MapSprite(string Archive, string Name, bool Anim, int Frames, int X, int Y, int Width, int Height, int Layer, int AnchorX, int AnchorY, string Source, bool Shadow = false)
{
    /// <summary>
    /// Example: Layer 3 with anchors 10 and 20 gives (0*256+30)*512+3 = 15363.
    /// </summary>
    public long Key => ((Layer >> 9) * 256 + AnchorX + AnchorY) * 512L + Layer;
}
