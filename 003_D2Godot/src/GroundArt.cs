/*
 * Supplies the ground cutter with ground patterns, transition masks and shores read from the data
 * set's archives as full RGBA canvases. Each image is looked up by archive and name, resolved to a
 * file under the root, loaded through GfxTextures.Canvas and copied into an RgbaImage. Images and
 * variant counts are cached per "archive/name" key, misses included. Pattern throws when its image
 * is absent, while the other getters return null.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using D2.Data.Gfx;
using Image = D2.Data.Gfx.GfxImage;

namespace D2.Godot;

// Графика земли для резчика карты (<see cref="GroundGeometry"/>): узоры, маски переходов и
// берега из архивов набора данных, прочитанные в полный холст RGBA.
public sealed class GroundArt : IGroundArt
{
    private readonly GfxAssets _gfx;
    private readonly string _root;
    private readonly ConcurrentDictionary<string, RgbaImage?> _cache = new();
    private readonly ConcurrentDictionary<string, int> _counts = new();

    public GroundArt(GfxAssets gfx, string root)
    { _gfx = gfx; _root = root; }

    public int PatternVariants(GroundType type) => Count("Ground", GroundGeometry.Prefix(type) + "_");
    public RgbaImage Pattern(GroundType type, int variant) =>
        Load("Ground", $"{GroundGeometry.Prefix(type)}_{variant:00}")
        ?? throw new FileNotFoundException($"нет узора земли {GroundGeometry.Prefix(type)}_{variant:00}");

    public int MaskVariants(int mask) => Count("GrBorder", $"NE_{mask:00}_");
    public RgbaImage? Mask(int mask, int variant) => Load("GrBorder", $"NE_{mask:00}_{variant:00}");
    public int ShoreVariants(int mask) => Count("GrBorder", $"WA_{mask:00}_");
    public RgbaImage? Shore(int mask, int variant) => Load("GrBorder", $"WA_{mask:00}_{variant:00}");
    public RgbaImage? WaterBackground => Load("Ground", "WA_00");

    /// <summary>
    /// Matching is case-insensitive. For mask 3 the prefix is "NE_03_", and an absent archive gives
    /// 0.
    /// </summary>
    private int Count(string archive, string prefix) =>
        _counts.GetOrAdd(archive + "/" + prefix, _ =>
            _gfx.Archive(archive) is { } a ? a.Images.Count(i => i.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) : 0);

    private RgbaImage? Load(string archive, string name) => _cache.GetOrAdd(archive + "/" + name, _ => Read(archive, name));

    /// <summary>
    /// Null when the archive has no such image, it has no path, or the file is missing.
    /// </summary>
    private RgbaImage? Read(string archive, string name)
    {
        RgbaImage? canvas = null;
        if (_gfx.Image(archive, name) is { } image && GfxAssets.PathOf(image, _root) is { } file && File.Exists(file))
        {
            // <see cref="GfxTextures.Canvas(string)"/> — полный холст с прозрачными краями.
            var source = GfxTextures.Canvas(file)!;
            // Canvas returns the source unchanged when there is no placement data, so the image
            // may not yet be RGBA8.
            source.Convert(global::Godot.Image.Format.Rgba8);
            canvas = new RgbaImage(source.GetWidth(), source.GetHeight(), source.GetData());
        }

        return canvas;
    }
}
