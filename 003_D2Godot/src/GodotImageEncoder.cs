/*
 * Converts between RgbaImage pixel buffers and WebP bytes through an engine Image, in both
 * directions.
 */
using System;
using D2.Data.Gfx;
using D2.Data.Import;
using Godot;

namespace D2.Godot;

/// <summary>
/// In-memory image codec backed by the engine's own <see cref="Image"/> WebP support.
/// </summary>
public sealed class GodotImageEncoder : IImageEncoder
{
    public byte[] EncodeWebpLossless(RgbaImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        using var bitmap = Image.CreateFromData(image.Width, image.Height, false, Image.Format.Rgba8, image.Pixels);
        // False selects lossless encoding, so 0.75 quality matters only in lossy mode.
        return bitmap.SaveWebpToBuffer(false, 0.75f);
    }

    public RgbaImage? DecodeWebp(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        using var bitmap = new Image();
        // A decode failure returns null rather than throwing.
        if (bitmap.LoadWebpFromBuffer(data) != Error.Ok)
            return null;
        // Conversion keeps the four-bytes-per-pixel layout RgbaImage expects, even for WebP
        // without alpha.
        if (bitmap.GetFormat() != Image.Format.Rgba8)
            bitmap.Convert(Image.Format.Rgba8);
        return new RgbaImage(bitmap.GetWidth(), bitmap.GetHeight(), bitmap.GetData());
    }
}
