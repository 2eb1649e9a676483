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

    /// <summary>Картинка, залитая одним цветом.</summary>
    public static RgbaImage Filled(int width, int height, byte r, byte g, byte b, byte a)
    {
        var image = new RgbaImage(width, height);
        ReadOnlySpan<byte> pixel = [r, g, b, a];
        for (int o = 0; o < image.Pixels.Length; o += 4) pixel.CopyTo(image.Pixels.AsSpan(o));
        return image;
    }

    /// <summary>
    /// Copies the rectangle sx, sy, w, h of <paramref name="src"/> to dx, dy here, pixels as they
    /// are (alpha included). The rectangle is clipped to both images.
    /// </summary>
    public void Paste(RgbaImage src, int sx, int sy, int w, int h, int dx, int dy)
    {
        ArgumentNullException.ThrowIfNull(src);
        // Clipping on the source and destination sides, left and top first.
        if (sx < 0) { w += sx; dx -= sx; sx = 0; }
        if (sy < 0) { h += sy; dy -= sy; sy = 0; }
        if (dx < 0) { w += dx; sx -= dx; dx = 0; }
        if (dy < 0) { h += dy; sy -= dy; dy = 0; }
        w = Math.Min(w, Math.Min(src.Width - sx, Width - dx));
        h = Math.Min(h, Math.Min(src.Height - sy, Height - dy));
        if (w <= 0 || h <= 0) return;
        for (int row = 0; row < h; row++)
            src.Pixels.AsSpan(src.Offset(sx, sy + row), w * 4).CopyTo(Pixels.AsSpan(Offset(dx, dy + row)));
    }

    /// <summary>Новая картинка из прямоугольника этой; части за краем остаются прозрачными.</summary>
    public RgbaImage Crop(int x, int y, int width, int height)
    {
        var part = new RgbaImage(width, height);
        part.Paste(this, x, y, width, height, 0, 0);
        return part;
    }
}
