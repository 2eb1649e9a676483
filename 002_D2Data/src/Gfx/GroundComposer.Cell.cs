namespace D2.Data.Gfx;

using System;
using System.Threading;

// Одна клетка пола: затемнение, вода с набережной или узор сорта с границами соседей.
public sealed partial class GroundComposer
{
    /// <summary>
    /// Draws the diamond of cell (x, y) into an image whose top-left is (left, top) in screen
    /// space. A blacked-out or off-map cell is black. Water is the background tile (left clear when
    /// the view animates water behind the ground) with its shore on top; land is its own pattern
    /// with the borders of higher neighbours blended over it.
    /// </summary>
    private void DrawCell(RgbaImage image, int x, int y, int left, int top)
    {
        var (cx, cy) = GroundGeometry.CellOrigin(x, y);
        // Cells whose 64×32 box misses the image draw nothing.
        if (cx + GroundGeometry.CellWidth <= left || cx >= left + image.Width
            || cy + GroundGeometry.CellHeight <= top || cy >= top + image.Height)
            return;
        var type = TypeAt(x, y);
        if (type == GroundType.Black || Blackout(x, y))
        {
            FillBlack(image, cx, cy, left, top);
            return;
        }
        Span<int> near = stackalloc int[Neighbours.Length];
        Near(x, y, near);
        // Picks are numbered in drawing order; the number is both the hash slot and the slot
        // of a recorded draw.
        var slot = 0;
        if (type == GroundType.Water)
        {
            if (!AnimatedWater)
                FillWater(image, cx, cy, left, top);
            var (middle, corners) = Shore(near, type);
            foreach (var mask in (ReadOnlySpan<int>)[middle, corners])
            {
                if (mask != 0 && Pick(_shores, mask, x, y, slot, slot) is { } shore)
                    FillOpaque(image, cx, cy, left, top, shore);
                slot++;
            }
            return;
        }
        FillPattern(image, cx, cy, left, top, CellPattern(Patterns(type), cx, cy));
        Span<GroundBorder> borders = stackalloc GroundBorder[Neighbours.Length];
        var count = Borders(near, (int)type, borders);
        for (var i = 0; i < count; i++)
        {
            var border = borders[i];
            var main = border.Main != 0 ? Pick(_masks, border.Main, x, y, slot, slot) : null;
            var add = border.Corners != 0 ? Pick(_masks, border.Corners, x, y, slot + 1, slot + 1) : null;
            slot += 2;
            if (main is null && add is null)
                continue;
            Blend(image, cx, cy, left, top, main, add, CellPattern(Patterns(border.Type), cx, cy));
        }
    }

    private sealed partial class MaskArt
    {
        /// <summary>
        /// The picture of a mask variant, read once. Masks 0..31 are cached per variant, a missing
        /// picture (null) included; NotLoaded marks a slot not read yet.
        /// </summary>
        public RgbaImage? Image(int mask, int variant)
        {
            if ((uint)mask >= MaskCount)
                return image(mask, variant);
            var row = Volatile.Read(ref _images[mask]);
            if (row is null)
            {
                var fresh = new RgbaImage?[Math.Max(0, Variants(mask))];
                Array.Fill(fresh, NotLoaded);
                // Two threads may build a row at once; the first one written is kept.
                row = Interlocked.CompareExchange(ref _images[mask], fresh, null) ?? fresh;
            }
            if ((uint)variant >= (uint)row.Length)
                return image(mask, variant);
            var cached = Volatile.Read(ref row[variant]);
            if (ReferenceEquals(cached, NotLoaded))
            {
                cached = image(mask, variant);
                Volatile.Write(ref row[variant], cached);
            }
            return cached;
        }
    }
}
