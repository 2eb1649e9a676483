namespace D2.Data.Gfx;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// Совмещение сцены с эталонным снимком: пол и картинки складываются в один холст (по желанию
/// с точностью цвета 16-битного экрана 5-6-5), затем холст сверяется со снимком по точкам.
/// </summary>
public static class MapComposite
{
    /// <summary>Bits dropped per channel in 5-6-5 colour: red and blue keep 5, green keeps 6.</summary>
    private static readonly int[] Shift565 = [3, 2, 3];

    /// <summary>A pixel counts as near when no channel differs by more than this.</summary>
    private const int NearTolerance = 8;

    /// <summary>Pixel stride of the coarse pass of <see cref="Match"/>.</summary>
    private const int SearchStep = 8;

    /// <summary>Owner of a pixel nothing was drawn over: the ground.</summary>
    public const int Ground = -1;

    /// <summary>
    /// A 5- or 6-bit channel widened to 8 bits by repeating its top bits: 31 gives 255, 16 gives
    /// 132, and for green 63 gives 255.
    /// </summary>
    public static byte Expand565(int v, int channel)
    {
        var bits = 8 - Shift565[channel];
        v &= (1 << bits) - 1;
        return (byte)(v << (8 - bits) | v >> (2 * bits - 8));
    }

    /// <summary>Cuts the image's colours to 5-6-5 in place, as a 16-bit screen shows them.</summary>
    public static void To565(RgbaImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        var p = image.Pixels;
        for (var o = 0; o < p.Length; o += 4)
            for (var ch = 0; ch < 3; ch++)
                p[o + ch] = Expand565(p[o + ch] >> Shift565[ch], ch);
    }

    /// <summary>
    /// The scene over a copy of the ground <paramref name="frame"/> whose top-left is (left, top):
    /// sprites in list order, each with the picture and blend <paramref name="look"/> gives (a null
    /// picture is skipped). <paramref name="owner"/>, one entry per pixel, gets the index of the
    /// sprite drawn last there, or <see cref="Ground"/>.
    /// </summary>
    public static RgbaImage Render(int left, int top, RgbaImage frame, IReadOnlyList<MapSprite> sprites,
        Func<MapSprite, (RgbaImage? Picture, GfxBlend Blend)> look, bool rgb565, int[] owner)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(sprites);
        ArgumentNullException.ThrowIfNull(look);
        ArgumentNullException.ThrowIfNull(owner);
        if (owner.Length < frame.Width * frame.Height)
            throw new ArgumentException("владельцев меньше, чем точек", nameof(owner));
        var canvas = new RgbaImage(frame.Width, frame.Height, (byte[])frame.Pixels.Clone());
        Array.Fill(owner, Ground, 0, frame.Width * frame.Height);
        for (var i = 0; i < sprites.Count; i++)
        {
            var s = sprites[i];
            var (picture, blend) = look(s);
            if (picture is null) continue;
            Draw(canvas, picture, s.X - left, s.Y - top, blend, rgb565, (owner, i));
        }
        return canvas;
    }

    /// <summary>
    /// Draws <paramref name="src"/> with its top-left at (x, y): pixels with alpha 0 are skipped,
    /// the rest are blended by <paramref name="blend"/> and their alpha, then cut to 5-6-5 when
    /// asked. Each written pixel's owner entry, if given, becomes the owner id.
    /// </summary>
    public static void Draw(RgbaImage dst, RgbaImage src, int x, int y, GfxBlend blend, bool rgb565,
        (int[] Owner, int Id)? owner = null)
    {
        ArgumentNullException.ThrowIfNull(dst);
        ArgumentNullException.ThrowIfNull(src);
        if (blend == GfxBlend.Hidden) return;
        var x0 = Math.Max(0, -x);
        var y0 = Math.Max(0, -y);
        var x1 = Math.Min(src.Width, dst.Width - x);
        var y1 = Math.Min(src.Height, dst.Height - y);
        var d = dst.Pixels;
        var s = src.Pixels;
        for (var row = y0; row < y1; row++)
        {
            for (int col = x0, so = src.Offset(x0, row), o = dst.Offset(x + x0, y + row); col < x1; col++, so += 4, o += 4)
            {
                int a = s[so + 3];
                if (a == 0) continue;
                if (blend == GfxBlend.Half) a /= 2;
                for (var ch = 0; ch < 3; ch++)
                {
                    int v = blend switch
                    {
                        GfxBlend.Add => Math.Min(255, d[o + ch] + s[so + ch] * a / 255),
                        GfxBlend.Subtract => Math.Max(0, d[o + ch] - s[so + ch] * a / 255),
                        _ => d[o + ch] + (s[so + ch] - d[o + ch]) * a / 255,
                    };
                    d[o + ch] = rgb565 ? Expand565(v >> Shift565[ch], ch) : (byte)v;
                }
                d[o + 3] = 255;
                if (owner is var (owners, id)) owners[o / 4] = id;
            }
        }
    }

    /// <summary>
    /// Compares the area of the snapshot with the canvas shifted by (dx, dy): snapshot point
    /// (area.X + i, area.Y + j) against canvas point (margin + dx + i, margin + dy + j), every
    /// <paramref name="step"/>-th point in both directions, leaving out points inside
    /// <paramref name="mask"/> (rectangles in area coordinates) and points off the canvas.
    /// </summary>
    public static ShotMatch Score(RgbaImage frame, RgbaImage shot, (int X, int Y, int W, int H) area, int margin,
        int dx, int dy, int step, (int X, int Y, int W, int H)[]? mask)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(shot);
        ArgumentOutOfRangeException.ThrowIfLessThan(step, 1);
        long points = 0, equal = 0, near = 0, diff = 0;
        for (var j = 0; j < area.H; j += step)
        {
            int fy = margin + dy + j, sy = area.Y + j;
            if (fy < 0 || fy >= frame.Height || sy < 0 || sy >= shot.Height) continue;
            for (var i = 0; i < area.W; i += step)
            {
                int fx = margin + dx + i, sx = area.X + i;
                if (fx < 0 || fx >= frame.Width || sx < 0 || sx >= shot.Width || Masked(mask, i, j)) continue;
                var (max, sum) = Diff(frame, fx, fy, shot, sx, sy);
                points++;
                if (max == 0) equal++;
                if (max <= NearTolerance) near++;
                diff += sum;
            }
        }
        return points == 0
            ? new ShotMatch(dx, dy, 0, 0, 0, 0)
            : new ShotMatch(dx, dy, (double)equal / points, (double)near / points, diff / (3.0 * points), (int)points);
    }

    /// <summary>
    /// Finds the shift within ±<paramref name="margin"/> that makes the most points equal: a
    /// coarse pass over every shift on a sparse grid, then the full score at every shift within one
    /// coarse step of the best one. Ties go to more near points, then to the smaller shift.
    /// </summary>
    public static ShotMatch Match(RgbaImage frame, RgbaImage shot, (int X, int Y, int W, int H) area, int margin,
        (int X, int Y, int W, int H)[]? mask)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(shot);
        var side = 2 * margin + 1;
        var best = new ShotMatch[side];
        Parallel.For(0, side, r =>
        {
            ShotMatch? top = null;
            for (var dx = -margin; dx <= margin; dx++)
            {
                var m = Score(frame, shot, area, margin, dx, r - margin, SearchStep, mask);
                if (top is null || Better(m, top)) top = m;
            }
            best[r] = top!;
        });
        var winner = best[0];
        foreach (var m in best)
            if (Better(m, winner)) winner = m;
        // Many shifts tie on the sparse grid, so the ones round the coarse winner are scored in full.
        var full = Score(frame, shot, area, margin, winner.Dx, winner.Dy, 1, mask);
        for (var dy = Math.Max(-margin, winner.Dy - SearchStep); dy <= Math.Min(margin, winner.Dy + SearchStep); dy++)
            for (var dx = Math.Max(-margin, winner.Dx - SearchStep); dx <= Math.Min(margin, winner.Dx + SearchStep); dx++)
                if (Score(frame, shot, area, margin, dx, dy, 1, mask) is var m && Better(m, full)) full = m;
        return full;

        static bool Better(ShotMatch a, ShotMatch b) =>
            a.Equal != b.Equal ? a.Equal > b.Equal
            : a.Near != b.Near ? a.Near > b.Near
            : Math.Abs(a.Dx) + Math.Abs(a.Dy) < Math.Abs(b.Dx) + Math.Abs(b.Dy);
    }

    /// <summary>
    /// An area-sized picture of the comparison at the match's shift: equal points show the snapshot
    /// dimmed to a quarter, differing points red by the size of the difference, masked points
    /// black.
    /// </summary>
    public static RgbaImage Difference(RgbaImage frame, RgbaImage shot, (int X, int Y, int W, int H) area, int margin,
        ShotMatch match)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(shot);
        ArgumentNullException.ThrowIfNull(match);
        var image = RgbaImage.Filled(area.W, area.H, 0, 0, 0, 255);
        var p = image.Pixels;
        for (var j = 0; j < area.H; j++)
            for (var i = 0; i < area.W; i++)
            {
                int fx = margin + match.Dx + i, fy = margin + match.Dy + j, sx = area.X + i, sy = area.Y + j;
                if (fx < 0 || fy < 0 || fx >= frame.Width || fy >= frame.Height
                    || sx < 0 || sy < 0 || sx >= shot.Width || sy >= shot.Height) continue;
                var o = image.Offset(i, j);
                var (max, _) = Diff(frame, fx, fy, shot, sx, sy);
                if (max == 0)
                {
                    var so = shot.Offset(sx, sy);
                    for (var ch = 0; ch < 3; ch++) p[o + ch] = (byte)(shot.Pixels[so + ch] / 4);
                }
                else
                {
                    // The smallest difference still shows at 64 so it stands out from the dimmed
                    // picture.
                    p[o] = (byte)Math.Max(64, max);
                }
            }
        return image;
    }

    /// <summary>
    /// Who drew the differing points: owner id (a sprite index, <see cref="Ground"/> or another
    /// negative mark) → number of unmasked points that differ from the snapshot.
    /// </summary>
    public static Dictionary<int, int> Blame(RgbaImage frame, RgbaImage shot, (int X, int Y, int W, int H) area,
        int margin, ShotMatch match, int[] owner, (int X, int Y, int W, int H)[]? mask)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(shot);
        ArgumentNullException.ThrowIfNull(match);
        ArgumentNullException.ThrowIfNull(owner);
        Dictionary<int, int> blame = [];
        for (var j = 0; j < area.H; j++)
            for (var i = 0; i < area.W; i++)
            {
                int fx = margin + match.Dx + i, fy = margin + match.Dy + j, sx = area.X + i, sy = area.Y + j;
                if (fx < 0 || fy < 0 || fx >= frame.Width || fy >= frame.Height
                    || sx < 0 || sy < 0 || sx >= shot.Width || sy >= shot.Height || Masked(mask, i, j)) continue;
                if (Diff(frame, fx, fy, shot, sx, sy).Max == 0) continue;
                var who = owner[fy * frame.Width + fx];
                blame[who] = blame.GetValueOrDefault(who) + 1;
            }
        return blame;
    }

    private static bool Masked((int X, int Y, int W, int H)[]? mask, int x, int y)
    {
        if (mask is null) return false;
        foreach (var r in mask)
            if (x >= r.X && y >= r.Y && x < r.X + r.W && y < r.Y + r.H) return true;
        return false;
    }

    /// <summary>The largest channel difference of two points and the sum over the three channels.</summary>
    private static (int Max, int Sum) Diff(RgbaImage a, int ax, int ay, RgbaImage b, int bx, int by)
    {
        int oa = a.Offset(ax, ay), ob = b.Offset(bx, by), max = 0, sum = 0;
        for (var ch = 0; ch < 3; ch++)
        {
            var d = Math.Abs(a.Pixels[oa + ch] - b.Pixels[ob + ch]);
            sum += d;
            if (d > max) max = d;
        }
        return (max, sum);
    }
}

/// <summary>
/// The comparison at one shift: the shares of equal and near points, the mean channel difference
/// and the number of points compared.
/// </summary>
public sealed record ShotMatch(int Dx, int Dy, double Equal, double Near, double MeanDiff, int Points);
