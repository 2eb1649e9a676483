using System.Globalization;

namespace D2.Data.Gfx;

/// <summary>
/// Туман карты: какую картинку тумана (архив IsoTerrn) класть на скрытую клетку, рамка на краю
/// карты и закрывает ли туман предмет целиком.
/// </summary>
public static class MapFog
{
    /// <summary>
    /// Straight neighbours in the ground masks' order: west, north, east, south. Bit i of a mask
    /// stands for Sides[i].
    /// </summary>
    private static readonly (int Dx, int Dy)[] Sides = [(-1, 0), (0, -1), (1, 0), (0, 1)];

    /// <summary>Every side hidden: the plain fog picture.</summary>
    public const int Closed = 15;

    /// <summary>
    /// Bit i is set when the straight neighbour Sides[i] of (x, y) is hidden; a neighbour off the
    /// map counts as hidden, so the fog runs on to the edge without a soft rim.
    /// </summary>
    public static int Mask(Func<int, int, bool> hidden, int x, int y, int size)
    {
        ArgumentNullException.ThrowIfNull(hidden);
        int mask = 0;
        for (int i = 0; i < Sides.Length; i++)
        {
            int nx = x + Sides[i].Dx, ny = y + Sides[i].Dy;
            if (nx < 0 || ny < 0 || nx >= size || ny >= size || hidden(nx, ny)) mask |= 1 << i;
        }
        return mask;
    }

    /// <summary>
    /// The fog picture for a mask and a variant 0..4: FOG, the mask in two digits, the variant,
    /// e.g. FOG150 for closed fog, variant 0, and FOG053 for open west and east sides, variant 3.
    /// </summary>
    public static string Name(int mask, int variant) =>
        string.Create(CultureInfo.InvariantCulture, $"FOG{mask & Closed:00}{variant}");

    /// <summary>
    /// The frame on a cell at the map's edge: FOGBORDER and the mask of the map sides the cell
    /// touches, in the same bit order as <see cref="Mask"/>; null for an inner cell.
    /// </summary>
    public static string? Border(int x, int y, int size)
    {
        int edges = (x == 0 ? 1 : 0) | (y == 0 ? 2 : 0) | (x == size - 1 ? 4 : 0) | (y == size - 1 ? 8 : 0);
        return edges == 0 ? null : string.Create(CultureInfo.InvariantCulture, $"FOGBORDER{edges:00}");
    }

    /// <summary>
    /// Whether the fog covers a picture of <paramref name="height"/> pixels standing on the
    /// <paramref name="sx"/>×<paramref name="sy"/> footprint anchored at (ax, ay), as MapScene.Anchor
    /// gives it: every footprint cell is hidden, and so is every cell the picture rises over — one
    /// more diagonal row behind the footprint for each 32 pixels above its diamond.
    /// </summary>
    public static bool Hides(Func<int, int, bool> hidden, int ax, int ay, int sx, int sy, int height, int size)
    {
        ArgumentNullException.ThrowIfNull(hidden);
        // Undo the anchor: the footprint's corner cell.
        int x0 = ax - sx / 2 + (sx % 2 == 0 ? 1 : 0), y0 = ay - sy / 2;
        // The footprint's diamond is 16 × (sx + sy) pixels high; anything taller overlaps cells
        // behind it.
        int rise = Math.Max(0, (height - 16 * (sx + sy) + 31) / 32);
        for (int k = 0; k <= rise; k++)
            for (int x = x0; x < x0 + sx; x++)
                for (int y = y0; y < y0 + sy; y++)
                {
                    int cx = x - k, cy = y - k;
                    // Cells off the map hide nothing behind them and are skipped.
                    if (cx < 0 || cy < 0 || cx >= size || cy >= size) continue;
                    if (!hidden(cx, cy)) return false;
                }
        return true;
    }
}
