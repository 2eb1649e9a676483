/*
 * Draws an isometric view of a square grid of ground types, where each cell is a 32-row diamond
 * placed on a half-cell lattice of 32×16 pixel steps. Render and Inputs both walk the same diamond
 * lattice over a pixel rectangle and map each even-parity lattice point back to a grid cell. Cell
 * fills come from four helpers: pattern tiles that repeat every 192 pixels, water that repeats
 * every 128 pixels, opaque sprites, and black. Mask weights blend the pattern in over those fills.
 * Neighbour types are packed into eight-bit raised masks, which Masks turns into edge and corner
 * codes below 32 that MaskArt caches. Art is loaded lazily, and the caches are published through
 * Volatile or a PublicationOnly Lazy so that concurrent callers can fill them.
 */
namespace D2.Data.Gfx;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

// Полы карты приблизительно так, как их показывает сама игра.
public sealed partial class GroundComposer
{
    /// <summary>
    /// Water coordinates are taken from absolute screen positions modulo this period, so adjacent
    /// cells continue the same water texture without a seam.
    /// </summary>
    private const int WaterPeriod = 128;

    /// <summary>
    /// The order runs clockwise from (-1,-1). Index i becomes bit i of a raised mask, which puts
    /// the edges at odd indices and the corners at even ones.
    /// </summary>
    static readonly (int dx, int dy)[] Neighbours =
    [
        (-1, -1), (0, -1), (1, -1), (1, 0),
        (1, 1), (0, 1), (-1, 1), (-1, 0),
    ];

    /// <summary>
    /// Bit i of the middle code is set when neighbour Edges[i] is raised, i.e. (-1,0), (0,-1),
    /// (1,0), (0,1) in that order.
    /// </summary>
    private static readonly int[] Edges = [7, 1, 3, 5];

    /// <summary>
    /// Each corner is paired with the two edges beside it, because Masks drops a corner whenever
    /// either adjoining edge is already raised.
    /// </summary>
    private static readonly (int corner, int side1, int side2)[] Corners =
    [
        (0, 7, 1), (2, 1, 3), (4, 3, 5), (6, 5, 7),
    ];

    /// <summary>
    /// Bits dropped per channel when quantizing to 5-6-5, so red and blue keep five bits and green
    /// keeps six.
    /// </summary>
    private static readonly int[] Shift565 = [3, 2, 3];
    private static readonly byte[] BlackPixel = [0, 0, 0, 255];

    // Клетки за краем карты затемнение не отменяют.
    public Func<int, int, bool>? Hidden { get; init; }

    /// <summary>
    /// Indexed [x, y]; the constructor rejects grids whose two dimensions differ.
    /// </summary>
    private readonly GroundType[,] _cells;
    private readonly GroundVariants _variants;
    private readonly IGroundArt _art;
    private readonly MaskArt _masks;
    private readonly MaskArt _shores;
    /// <summary>
    /// PublicationOnly lets concurrent first reads each run the factory, but only one result is
    /// kept and returned to everyone.
    /// </summary>
    private readonly Lazy<RgbaImage?> _water;
    /// <summary>
    /// One slot per possible type value, each null until Patterns first loads that type.
    /// </summary>
    private readonly RgbaImage[][] _patterns = new RgbaImage[256][];

    /// <summary>
    /// The mask and shore wrappers each cache their own lookups over the delegates that art
    /// supplies.
    /// </summary>
    public GroundComposer(GroundType[,] cells, uint mapSeed, IGroundArt art)
    {
        ArgumentNullException.ThrowIfNull(cells);
        ArgumentNullException.ThrowIfNull(art);
        if (cells.GetLength(0) != cells.GetLength(1))
            throw new ArgumentException("карта не квадратная", nameof(cells));
        _cells = cells;
        _variants = new GroundVariants(mapSeed);
        _art = art;
        _masks = new MaskArt(art.MaskVariants, art.Mask);
        _shores = new MaskArt(art.ShoreVariants, art.Shore);
        // Вода одна и та же у всех полей.
        _water = new Lazy<RgbaImage?>(() => art.WaterBackground,
            LazyThreadSafetyMode.PublicationOnly);
    }

    public int Size => _cells.GetLength(0);

    public bool AnimatedWater { get; init; }

    /// <summary>
    /// Off-map coordinates report Black instead of throwing, so lattice walks that extend past the
    /// edges still get a type.
    /// </summary>
    public GroundType TypeAt(int x, int y) =>
        x < 0 || y < 0 || x >= Size || y >= Size ? GroundType.Black : _cells[x, y];

    /// <summary>
    /// Builds the eight neighbours on the stack and returns the water-only shore codes for the
    /// cell.
    /// </summary>
    public (int middle, int corners) Shore(int x, int y)
    {
        Span<int> near = stackalloc int[Neighbours.Length];
        Near(x, y, near);
        return Shore(near, TypeAt(x, y));
    }

    // Сорта восьми соседей; за краем карты -1.
    private void Near(int x, int y, Span<int> near)
    {
        for (var i = 0; i < Neighbours.Length; i++)
        {
            var nx = x + Neighbours[i].dx;
            var ny = y + Neighbours[i].dy;
            // Off-map neighbours become -1, which Borders and Shore then treat as never higher
            // than the cell.
            near[i] = Inside(nx, ny) ? (int)_cells[nx, ny] : -1;
        }
    }

    // Границы поля. Каждый сорт, что выше поля, кладёт свой рисунок поверх.
    private static int Borders(ReadOnlySpan<int> near, int own, Span<GroundBorder> into)
    {
        int n = 0;
        // Visits each distinct neighbour value above own in ascending order. Example: with own 2
        // and neighbours {5,3,3,-1,...}, it visits 3 and then 5, each laying its own border mask.
        for (int other = Next(near, own); other != int.MaxValue; other = Next(near, other))
        {
            int raised = 0;
            for (var i = 0; i < near.Length; i++)
                if (near[i] == other) raised |= 1 << i;
            var (middle, corners) = Masks(raised);
            // A border is only recorded when it yields some edge or corner. The caller's span must
            // hold one entry per distinct higher value, which is at most eight.
            if (middle != 0 || corners != 0)
                into[n++] = new GroundBorder((GroundType)other, middle, corners);
        }
        return n;

        // Returns the smallest value strictly greater than after, or int.MaxValue when none
        // remains, which ends the loop.
        static int Next(ReadOnlySpan<int> near, int after)
        {
            var next = int.MaxValue;
            foreach (var value in near)
                if (value > after && value < next)
                    next = value;
            return next;
        }
    }

    // Набережная есть только у воды; маской считается то, что выше.
    private static (int middle, int corners) Shore(ReadOnlySpan<int> near, GroundType own)
    {
        if (own != GroundType.Water)
            return (0, 0);
        var raised = 0;
        // Only neighbour values above 1 count as raised, so off-map neighbours (-1) never produce
        // a shore.
        for (var i = 0; i < near.Length; i++)
            if (near[i] > 1)
                raised |= 1 << i;
        return Masks(raised);
    }

    // Из восьми соседей — четыре прямых края и четыре угла. Угол засчитывается
    // только тогда, когда оба прилегающих края не подняты.
    private static (int middle, int corners) Masks(int raised)
    {
        var middle = 0;
        var corners = 0;
        for (var i = 0; i < Edges.Length; i++)
            if (Has(Edges[i]))
                middle |= 1 << i;
        for (var i = 0; i < Corners.Length; i++)
        {
            var (corner, side1, side2) = Corners[i];
            if (Has(corner) && !Has(side1) && !Has(side2))
                corners |= 1 << i;
        }
        // Corner codes are shifted to 17–31 while middle codes stay in 0–15, so both fit one
        // 32-entry mask space. Example: only neighbour 0 raised gives (0, 17), while neighbours 0
        // and 1 raised gives (2, 0) because the edge hides the corner.
        return (middle, corners == 0 ? 0 : 16 + corners);

        bool Has(int neighbour) => (raised >> neighbour & 1) != 0;
    }

    public RgbaImage Render(int left, int top, int width, int height)
    {
        var image = new RgbaImage(width, height, null);
        // The lattice range is widened by two steps before and one after, so diamonds that only
        // partly overlap the rectangle are still drawn.
        var u0 = (int)Math.Floor(left / 32d) - 2;
        var u1 = (int)Math.Ceiling((left + width) / 32d) + 1;
        var v0 = (int)Math.Floor(top / 16d) - 2;
        var v1 = (int)Math.Ceiling((top + height) / 16d) + 1;
        for (var v = v0; v <= v1; v++)
        {
            for (var u = u0; u <= u1; u++)
            {
                // Only points with an even u+v are cell positions; odd points lie between
                // diamonds.
                if (((u + v) & 1) != 0)
                    continue;
                // Converts the lattice point to grid coordinates, for example u=2, v=4 gives cell
                // (3,1). The even sum keeps both divisions exact even for negative values.
                DrawCell(image, (u + v) / 2, (v - u) / 2, left, top);
            }
        }
        return image;
    }

    // Сорт каждой клетки вокруг области, сдвинутый на бит, и флаг затемнения.
    public byte[] Inputs(int left, int top, int width, int height)
    {
        // The margin here is two lattice steps wider on each side than in Render.
        var u0 = (int)Math.Floor(left / 32d) - 4;
        var u1 = (int)Math.Ceiling((left + width) / 32d) + 3;
        var v0 = (int)Math.Floor(top / 16d) - 4;
        var v1 = (int)Math.Ceiling((top + height) / 16d) + 3;
        // Only about half of the lattice points have even parity, hence the capacity is halved.
        var inputs = new List<byte>((u1 - u0 + 1) * (v1 - v0 + 1) / 2);
        for (var v = v0; v <= v1; v++)
        {
            for (var u = u0; u <= u1; u++)
            {
                if (((u + v) & 1) != 0)
                    continue;
                var x = (u + v) / 2;
                var y = (v - u) / 2;
                // Each byte is the type value shifted left by one, with the blackout flag in bit
                // 0. Type 3 with blackout gives 7.
                inputs.Add((byte)((byte)TypeAt(x, y) << 1 | (Blackout(x, y) ? 1 : 0)));
            }
        }
        return inputs.ToArray();
    }

    // Клетка затемнена, когда скрыта она сама и все её соседи на карте.
    private bool Blackout(int x, int y)
    {
        var hidden = Hidden;
        // No Hidden callback or an off-map cell means the cell is never blacked out.
        if (hidden is null || !Inside(x, y))
            return false;
        for (var dy = -1; dy <= 1; dy++)
        {
            for (var dx = -1; dx <= 1; dx++)
            {
                var nx = x + dx;
                var ny = y + dy;
                if (Inside(nx, ny) && !hidden(nx, ny))
                    return false;
            }
        }
        return true;
    }

    private Pattern CellPattern(RgbaImage[] patterns, int px, int py)
    {
        // Pattern coordinates wrap every 192 pixels. The four tiles cover the base position, the
        // tile to the right of the seam, the one below it, and the one diagonally across.
        return new Pattern(Mod(px, 192), Mod(py, 192),
            At(px, py), At(px + 64, py), At(px, py + 32), At(px + 32, py + 16));

        RgbaImage At(int vx, int vy) =>
            patterns[patterns.Length != 1 && vx >= 0 && vy >= 0 ? _variants.At(vx, vy) % patterns.Length : 0];
    }

    // Строка узора: до шва берётся из одной плитки, после — из соседней по оси x.
    private static (byte[] First, int FirstO, byte[] Second, int SecondO, int Split) PatternRow(in Pattern p, int r)
    {
        var y = p.Y + r;
        var wrapped = y >= 192;
        // Since Y is below 192 and r below 32, one subtraction is enough. Example: Y=180, r=20
        // gives 200, which becomes row 8 of the lower tiles.
        if (wrapped)
            y -= 192;
        var (first, second) = wrapped ? (p.OverY, p.OverXY) : (p.Base, p.OverX);
        // Both offsets are relative to cell column 0, so column c reads pattern column X+c before
        // the split and X+c−192 after it. Example: X=180 splits at 12, and column 20 reads column
        // 8 of the second tile.
        return (first.Pixels, first.Offset(p.X, y), second.Pixels, second.Offset(p.X - 192, y), 192 - p.X);
    }

    private readonly record struct Pattern(
        int X, int Y, RgbaImage Base, RgbaImage OverX, RgbaImage OverY, RgbaImage OverXY);

    private readonly record struct Weights(byte[]? Main, int MainO, byte[]? Add, int AddO);

    private RgbaImage[] Patterns(GroundType type)
    {
        // Lock-free cache: concurrent callers may each build the array, and the last write simply
        // replaces an equivalent one.
        ref var slot = ref _patterns[(int)type];
        var read = Volatile.Read(ref slot);
        if (read != null)
            return read;
        // At least one slot is created, so CellPattern's modulo never divides by zero.
        read = new RgbaImage[Math.Max(1, _art.PatternVariants(type))];
        for (var i = 0; i < read.Length; i++)
            read[i] = _art.Pattern(type, i);
        Volatile.Write(ref slot, read);
        return read;
    }

    public bool Rgb565 { get; init; }

    public GroundVariantDraws? Draws { get; init; }

    private RgbaImage? Pick(MaskArt art, int mask, int x, int y, int slot, int drawSlot)
    {
        // A mask with no variants yields no image, which leaves that layer undrawn.
        var count = art.Variants(mask);
        if (count <= 0)
            return null;
        // An explicit draw choice overrides the hash and is reduced modulo the variant count.
        if (Draws?.At(x, y, drawSlot) is { } n)
            return art.Image(mask, n % count);
        // A hash of position, slot and mask gives each cell a stable variant that does not change
        // between renders.
        var h = (uint)x * 73856093u ^ (uint)y * 19349663u ^ (uint)slot * 83492791u ^ (uint)mask * 2654435761u;
        return art.Image(mask, (int)(h % (uint)count));
    }

    private void FillBlack(RgbaImage image, int cx, int cy, int left, int top)
    {
        var bytes = image.Pixels;
        for (var r = 0; r < 32; r++)
        {
            if (!RowSpan(image, cx, cy, left, top, r, out var c0, out var c1, out var o))
                continue;
            for (var x = c0; x < c1; x++, o += 4)
                CopyPixel(bytes, o, BlackPixel, 0);
        }
    }

    private void FillWater(RgbaImage image, int cx, int cy, int left, int top)
    {
        // Without a water image the cell is filled black instead.
        var tile = _water.Value;
        if (tile is null)
        {
            FillBlack(image, cx, cy, left, top);
            return;
        }
        var bytes = image.Pixels;
        var water = tile.Pixels;
        var ww = tile.Width;
        for (var r = 0; r < 32; r++)
        {
            if (!RowSpan(image, cx, cy, left, top, r, out var c0, out var c1, out var o))
                continue;
            // The source row wraps first at the water period and then at the tile height, for
            // shorter tiles.
            var srcRow = tile.Offset(0, Mod(cy + r, WaterPeriod) % tile.Height);
            var wx = Mod(cx + c0, WaterPeriod);
            for (var x = c0; x < c1; x++, o += 4)
            {
                // Columns at or past the tile width wrap again by the width, since the counter
                // only resets at the period.
                CopyPixel(bytes, o, water, srcRow + 4 * (wx < ww ? wx : wx % ww));
                if (++wx == WaterPeriod) wx = 0;
            }
        }
    }

    private void FillOpaque(RgbaImage image, int cx, int cy, int left, int top, RgbaImage sprite)
    {
        var bytes = image.Pixels;
        for (var r = 0; r < 32; r++)
        {
            if (!RowSpan(image, cx, cy, left, top, r, out var c0, out var c1, out var o))
                continue;
            for (int x = c0, so = sprite.Offset(c0, r); x < c1; x++, o += 4, so += 4)
                if (sprite.Pixels[so + 3] != 0)
                    CopyPixel(bytes, o, sprite.Pixels, so);
        }
    }

    private void FillPattern(RgbaImage image, int cx, int cy, int left, int top, in Pattern p)
    {
        var bytes = image.Pixels;
        for (var r = 0; r < 32; r++)
        {
            if (!RowSpan(image, cx, cy, left, top, r, out var c0, out var c1, out var o))
                continue;
            var (b, b0, x, x0, xw) = PatternRow(p, r);
            // Clamping the split to the visible span lets either run be empty when the seam falls
            // outside the clipped row.
            var j = Math.Clamp(xw, c0, c1);
            CopyRun(bytes, o, b, b0 + 4 * c0, j - c0);
            CopyRun(bytes, o + 4 * (j - c0), x, x0 + 4 * j, c1 - j);
        }
    }

    private void CopyRun(byte[] dst, int o, byte[] src, int so, int count)
    {
        for (var i = 0; i < count; i++, o += 4, so += 4)
            CopyPixel(dst, o, src, so);
    }

    private void CopyPixel(byte[] dst, int o, byte[] src, int so)
    {
        // In 565 mode each channel is truncated and re-expanded so output matches a 16-bit
        // display; alpha is always set opaque.
        if (Rgb565)
        {
            dst[o] = Channel565(src[so], 0);
            dst[o + 1] = Channel565(src[so + 1], 1);
            dst[o + 2] = Channel565(src[so + 2], 2);
        }
        else
        {
            dst[o] = src[so];
            dst[o + 1] = src[so + 1];
            dst[o + 2] = src[so + 2];
        }
        dst[o + 3] = 255;
    }

    // Узор подмешивается поверх по весам маски; вторая маска берётся там, где первая пуста.
    private void Blend(RgbaImage image, int cx, int cy, int left, int top, RgbaImage? main, RgbaImage? add, in Pattern pattern)
    {
        var bytes = image.Pixels;
        for (var r = 0; r < 32; r++)
        {
            if (!RowSpan(image, cx, cy, left, top, r, out var c0, out var c1, out var o))
                continue;
            var (b, b0, x, x0, xw) = PatternRow(pattern, r);
            var weights = new Weights(main?.Pixels, main?.Offset(0, r) ?? 0, add?.Pixels, add?.Offset(0, r) ?? 0);
            var j = Math.Clamp(xw, c0, c1);
            BlendRun(bytes, o, b, b0, weights, c0, j);
            BlendRun(bytes, o + 4 * (j - c0), x, x0, weights, j, c1);
        }
    }

    private void BlendRun(byte[] dst, int o, byte[] src, int so, in Weights w, int c0, int c1)
    {
        for (var x = c0; x < c1; x++, o += 4)
        {
            // The weight is the first byte of the mask pixel, and the second mask is consulted
            // only where the first gives zero.
            int m = w.Main == null ? 0 : w.Main[w.MainO + 4 * x];
            if (m == 0 && w.Add != null)
                m = w.Add[w.AddO + 4 * x];
            // Pixels with zero weight, or not yet drawn (alpha 0), are left untouched.
            if (m == 0 || dst[o + 3] == 0)
                continue;
            var s = so + 4 * x;
            if (Rgb565)
            {
                for (var i = 0; i < 3; i++)
                    dst[o + i] = MapComposite.Expand565(Mix(dst[o + i] >> Shift565[i], src[s + i] >> Shift565[i], m), i);
            }
            else
            {
                for (var i = 0; i < 3; i++)
                    dst[o + i] = (byte)Mix(dst[o + i], src[s + i], m);
            }
            dst[o + 3] = 255;
        }
    }

    /// <summary>
    /// Linear mix with weight in 1/256 steps. Example: d=100, s=200, m=128 gives 150, and even
    /// m=255 stops one step short of s.
    /// </summary>
    private static int Mix(int d, int s, int m) => d + ((s - d) * m >> 8);

    private static byte Channel565(int v, int ch) => MapComposite.Expand565(v >> Shift565[ch], ch);

    private static bool RowSpan(RgbaImage image, int cx, int cy, int left, int top, int r,
        out int c0, out int c1, out int o)
    {
        // Clips row r of the diamond to the image. c0 and c1 are cell-local columns, and o is the
        // byte offset of column c0 in the image.
        var py = cy + r - top;
        var (b, e) = GroundGeometry.Row(r);
        c0 = Math.Max(b, left - cx);
        c1 = Math.Min(b + e, left + image.Width - cx);
        o = 0;
        if (py < 0 || py >= image.Height || c0 >= c1)
            return false;
        o = image.Offset(cx + c0 - left, py);
        return true;
    }

    private bool Inside(int x, int y) => x >= 0 && y >= 0 && x < Size && y < Size;

    /// <summary>
    /// Result always lies in [0, n) for positive n, e.g. Mod(-5, 128) is 123.
    /// </summary>
    private static int Mod(int v, int n) => (v % n + n) % n;

    private sealed partial class MaskArt(Func<int, int> variants, Func<int, int, RgbaImage?> image)
    {
        /// <summary>
        /// Covers every code Masks produces: middle codes 0–15 and corner codes 17–31.
        /// </summary>
        private const int MaskCount = 32;

        /// <summary>
        /// -1 marks a count not yet fetched.
        /// </summary>
        private readonly int[] _variants = Enumerable.Repeat(-1, MaskCount).ToArray();
        private readonly RgbaImage?[][] _images = new RgbaImage?[MaskCount][];

        public int Variants(int mask)
        {
            // Masks outside the cached range are forwarded to the delegate on every call.
            if ((uint)mask >= MaskCount)
                return variants(mask);
            var count = Volatile.Read(ref _variants[mask]);
            if (count < 0)
                Volatile.Write(ref _variants[mask], count = variants(mask));
            return count;
        }

        private static readonly RgbaImage NotLoaded = new(0, 0, null);
    }
}
