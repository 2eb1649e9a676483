namespace D2.Data.Gfx;

using D2.Data.Map;
using D2.Rules.Map;

/// <summary>
/// The small overview map: a <c>4N × 2N</c> picture holding one footprint per tile, with
/// icons for the map's objects.
/// </summary>
public sealed class MiniMap {
    /// <summary>
    /// Four pixels per tile, one above and three below, offset from the footprint's left-top;
    /// neighbouring footprints interlock.
    /// </summary>
    private static readonly (int X, int Y)[] Block = [(1, 0), (0, 1), (1, 1), (2, 1)];
    /// <summary>
    /// Indexed by terrain 0 to 6. Pattern uses entry 0 for terrain out of range.
    /// </summary>
    private static readonly string[] TerrainPattern = ["ISONE", "ISOHU", "ISODW", "ISOHE", "ISOUN", "ISONE", "ISOEL"];
    private static readonly string[] RaceIcon = ["HU", "DW", "HE", "UN", "NE", "EL"];
    /// <summary>
    /// Indexed by crystal resource; Icons passes only 0 to 5.
    /// </summary>
    private static readonly string[] CrystalIcon = ["CRYSGOLD", "CRYSRED", "CRYSYELLOW", "CRYSORANGE", "CRYSWHITE", "CRYSBLUE"];
    private readonly MapLooks _looks;
    private readonly Func<string, RgbaImage?> _art;
    /// <summary>
    /// Null means no fog: every cell is drawn and none is covered.
    /// </summary>
    private readonly Func<int, int, bool>? _hidden;

    /// <summary>Square maps only: one size for both axes.</summary>
    public MiniMap(MapLooks looks, Func<string, RgbaImage?> art, Func<int, int, bool>? hidden = null) {
        ArgumentNullException.ThrowIfNull(looks);
        ArgumentNullException.ThrowIfNull(art);
        _looks = looks;
        _art = art;
        _hidden = hidden;
        Size = looks.Map.Size;
    }

    public int Size { get; }

    /// <summary>
    /// With Size 10 the picture is 40×20. Tile 0,0 starts at 20,0 and tile 9,0 at 38,9; the
    /// rightmost pixel of tile 9,0 falls outside and is skipped.
    /// </summary>
    public int Width => 4 * Size;
    public int Height => 2 * Size;

    /// <summary>Left-top pixel of a tile's footprint.</summary>
    public (int X, int Y) PointOf(int x, int y) => (2 * (x - y) + Width / 2, x + y);

    /// <summary>Inverse of <see cref="PointOf"/>.</summary>
    public (int X, int Y) CellAt(int px, int py) {
        // Exact for the pixels PointOf returns: with Size 10, pixel 38,9 gives ux 9 and cell 9,0.
        var ux = (px - Width / 2) / 2;
        return ((py + ux) / 2, (py - ux) / 2);
    }

    /// <summary>The static picture: terrain with pattern fills from the assets, then the icons —
    /// mountains, cities, ruins, capitals, crystals and stacks — and last the fog pattern over
    /// every cell the viewer can't see.</summary>
    public RgbaImage Render() {
        var image = new RgbaImage(Width, Height, null);
        // Terrain first, icons over it, fog last, so fog also covers icons on hidden cells.
        for (var y = 0; y < Size; y++)
            for (var x = 0; x < Size; x++)
                Land(image, x, y);
        foreach (var (name, x, y) in Icons()) Icon(image, name, x, y);
        if (_hidden != null)
            for (var y = 0; y < Size; y++)
                for (var x = 0; x < Size; x++)
                    if (_hidden(x, y)) Fill(image, x, y, "ISOFO");
        return image;
    }

    private IEnumerable<(string Name, int X, int Y)> Icons() {
        // Yield order is draw order: capitals go over cities and ruins, and stacks over
        // everything. Widths are clamped to 1..5, giving five mountain icons.
        foreach (var m in _looks.Mountains)
            yield return ("MOUNTNE" + Math.Clamp(m.Width, 1, 5), m.X, m.Y);
        foreach (var f in _looks.Forts.Where(f => !f.Capital))
            yield return ("CITY" + Race(f.Owner), f.X, f.Y);
        foreach (var r in _looks.Ruins) yield return ("RUIN", r.X, r.Y);
        foreach (var f in _looks.Forts.Where(f => f.Capital))
            yield return ("CAP" + Race(f.Owner), f.X, f.Y);
        foreach (var c in _looks.Crystals.Where(c => c.Resource is >= 0 and < 6))
            yield return (CrystalIcon[c.Resource], c.X, c.Y);
        // Stacks inside a fortress get no icon.
        foreach (var s in _looks.Stacks.Where(s => s.Inside.Length == 0))
            yield return ("STCK" + Race(s.Owner), s.X, s.Y);
    }

    /// <summary>One map cell: water is always drawn; a hidden cell of ground is left for the
    /// fog; cliffs, shore tiles and the terrain's pattern otherwise.</summary>
    private void Land(RgbaImage image, int x, int y) {
        var tile = _looks.Map.Tiles[x, y];
        var hidden = _hidden?.Invoke(x, y) ?? false;
        // Water is filled even when hidden, and the fog pass paints over it later.
        if (tile.Ground == Ground.Water) Fill(image, x, y, "ISOWA");
        else if (hidden) return;
        else Fill(image, x, y, tile.Ground == Ground.Mountain ? "ISOMO"
            : Shore(x, y) ? "ISOWB" : Pattern(tile));
    }

    /// <summary>(x,y) is shore when the next two cells along the diagonal are water.</summary>
    private bool Shore(int x, int y) => Water(x + 1, y + 1) && Water(x + 2, y + 2);

    /// <summary>
    /// Off-map cells are not water, so land whose diagonal runs off the map is never shore.
    /// </summary>
    private bool Water(int x, int y) => _looks.Map.Contains(x, y) && _looks.Map.Tiles[x, y].Ground == Ground.Water;

    private static string Pattern(Tile tile)
        => TerrainPattern[tile.Terrain is >= 0 and < 7 ? tile.Terrain : 0];

    /// <summary>Fills a tile's footprint from a pattern: each pixel is taken from the pattern
    /// wrapped at its size, so neighbouring tiles line up; pixels outside the image are
    /// skipped.</summary>
    private void Fill(RgbaImage image, int x, int y, string pattern) {
        var art = _art(pattern);
        // A missing or empty pattern draws nothing. An empty size would divide by zero in Mod.
        if (art == null || art.Width == 0 || art.Height == 0) return;
        var (px, py) = PointOf(x, y);
        foreach (var (dx, dy) in Block) {
            var sx = px + dx;
            var sy = py + dy;
            if (sx < 0 || sy < 0 || sx >= image.Width || sy >= image.Height) continue;
            // Sampling at image coordinates rather than tile coordinates keeps the pattern
            // continuous across tiles.
            var from = art.Offset(Mod(sx, art.Width), Mod(sy, art.Height));
            var to = image.Offset(sx, sy);
            image.Pixels[to] = art.Pixels[from];
            image.Pixels[to + 1] = art.Pixels[from + 1];
            image.Pixels[to + 2] = art.Pixels[from + 2];
            // Alpha is forced opaque whatever the pattern holds.
            image.Pixels[to + 3] = 255;
        }
    }

    /// <summary>Draws an icon centred on the tile's footprint, skipping transparent pixels and
    /// those outside the image; missing art draws nothing.</summary>
    private void Icon(RgbaImage image, string name, int x, int y) {
        var art = _art(name);
        if (art == null) return;
        var (px, py) = PointOf(x, y);
        // Centred on the middle of the footprint's three-pixel row. A 5×5 icon at 20,0 starts at
        // 19,-2, and its top rows are clipped.
        var left = px + 1 - art.Width / 2;
        var top = py - art.Height / 2;
        for (var dy = 0; dy < art.Height; dy++)
            for (var dx = 0; dx < art.Width; dx++) {
                var sx = left + dx;
                var sy = top + dy;
                if (sx < 0 || sy < 0 || sx >= image.Width || sy >= image.Height) continue;
                var from = art.Offset(dx, dy);
                // Fully transparent pixels are skipped. All others, even half-transparent ones,
                // replace the pixel without blending.
                if (art.Pixels[from + 3] == 0) continue;
                var to = image.Offset(sx, sy);
                Array.Copy(art.Pixels, from, image.Pixels, to, 4);
            }
    }

    /// <summary>The icon code of a player's race; neutral when the player or its race id is
    /// unknown.</summary>
    private string Race(string player) {
        // Only a ten-character id counts, read from its seventh character; anything else is NE.
        if (!_looks.Map.Players.TryGetValue(player, out var value) || value.RaceId.Length != 10) return "NE";
        return int.TryParse(value.RaceId[6..], out var race) && race is >= 0 and < 6 ? RaceIcon[race] : "NE";
    }

    /// <summary>
    /// Non-negative for negative values: Mod(-1, 8) is 7.
    /// </summary>
    private static int Mod(int value, int size) => ((value % size) + size) % size;
}
