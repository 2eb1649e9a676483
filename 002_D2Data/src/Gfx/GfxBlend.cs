namespace D2.Data.Gfx;

/// <summary>How an image is blended onto what lies beneath it.</summary>
public enum GfxBlend
{
    /// <summary>
    /// Explicit values fix each blend's number regardless of member order.
    /// </summary>
    Opaque = 0,
    Half = 1,
    Add = 2,
    Subtract = 3,
    Hidden = 4,
}
