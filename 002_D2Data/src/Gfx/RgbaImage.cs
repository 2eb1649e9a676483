namespace D2.Data.Gfx;

/// <summary>Изображение RGBA, 4 байта на точку, строки сверху вниз.</summary>
public sealed class RgbaImage(int width, int height, byte[]? pixels = null)
{
    public int Width { get; } = width;
    public int Height { get; } = height;
    /// <summary>
    /// A supplied array is used as is, and its length is never checked.
    /// </summary>
    public byte[] Pixels { get; } = pixels ?? new byte[width * height * 4];

    public int Offset(int x, int y) => (y * Width + x) * 4;
}
