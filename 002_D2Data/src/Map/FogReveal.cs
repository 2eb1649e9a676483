namespace D2.Data.Map;

/// <summary>
/// Fog reveal around a spotter.
/// <para>
/// A square of 2×Radius+1 cells, clipped to the map, is revealed ring by ring
/// over Steps passes.
/// </para>
/// </summary>
public sealed class FogReveal {
    readonly int _size, _ringsCount;
    readonly int _cx, _cy;

    /// <summary>Activates fog reveal around a unit with the given scout radius; x/y: unit map cell.</summary>
    public FogReveal(int x, int y, int radius, int mapSize) {
        // Clipped to the map, with the upper bounds exclusive: x=1, radius=3, mapSize=10 gives
        // u0=0, u1=5.
        int u0 = Math.Max(0, x - radius), v0 = Math.Max(0, y - radius);
        int u1 = Math.Min(mapSize, x + 1 + radius), v1 = Math.Min(mapSize, y + 1 + radius);
        X = x; Y = y; Radius = radius;
        // Only the x extent sets the ring count.
        _size = u1 - u0;
        // Center of the clipped square
        _cx = (u0 + u1) >> 1; _cy = (v0 + v1) >> 1;
        // Counts odd sides 1, 3, 5… up to _size, at least one: a size of 5 gives 3 rings and 4
        // gives 2.
        int rings = 0; for (int s = 1; ; s += 2) { ++rings; if (s + 2 > _size) break; }
        _ringsCount = rings; MapSize = mapSize;
    }

    public int X { get; }
    public int Y { get; }
    public int Radius { get; }
    public int MapSize { get; }
    public int Steps => _ringsCount;

    /// <summary>Visible cells at step; 0-based, from inner to outer.</summary>
    public IReadOnlyList<(int X, int Y)> Cells(int step) {
        ArgumentOutOfRangeException.ThrowIfNegative(step);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(step, Steps);
        // Ring "step" is the border of a (2·step+1)-wide square around the clipped center, which
        // can sit off the unit's cell.
        int side = 1 + 2 * step, x0 = _cx - step, y0 = _cy - step;
        var r = new List<(int X, int Y)>();
        for (int i = 0; i < side; ++i) for (int j = 0; j < side; ++j) {
            if (i != 0 && i != side - 1 && j != 0 && j != side - 1) continue;
            int x = x0 + j, y = y0 + i;
            // Corners are pulled one cell inward
            if (side > 1) {
                bool c = j == 0 || j == side - 1, r2 = i == 0 || i == side - 1;
                // On side 3 all four corners land on the center cell, so a list can repeat cells.
                if (c && r2) { x += j == 0 ? 1 : -1; y += i == 0 ? 1 : -1; }
            }
            // Inside the map only
            if (x >= 0 && y >= 0 && x < MapSize && y < MapSize) r.Add((x, y));
        }
        return r;
    }
}
