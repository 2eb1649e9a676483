using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using D2.Data.Ui;

namespace D2.Data.Ui;

/// <summary>A unit group's six positions in two columns.</summary>
public static class UnitGroupLayout
{
    /// <summary>The cell size and the gaps between cells.</summary>
    public const int CellWidth = 70, CellHeight = 85, GapX = 10, GapY = 21;
    /// <summary>Positions per group.</summary>
    public const int Positions = 6;
    /// <summary>
    /// These are the same kinds as the constants below, but in a different order from the one Icons
    /// yields them in.
    /// </summary>
    public static readonly string[] IconKinds = ["UPG", "HIGH", "POT", "BST", "LOW"];
    public const string UpgradeIcon = "UPG", HighLevelIcon = "HIGH", PotionIcon = "POT", BoostIcon = "BST",
        LowerIcon = "LOW";
    /// <summary>A unit's name below its cell.</summary>
    public const int TextGap = 1, TextHeight = 20;

    /// <summary>
    /// Even positions are 80 from the anchor X: to its right on the left side, to its left
    /// otherwise. Odd ones sit at the anchor X, and rows are 106 apart. An anchor at (100, 50) on
    /// the left side gives 0 at (180, 50), 1 at (100, 50) and 5 at (100, 262).
    /// </summary>
    public static UiRect Cell(UiRect first, bool leftSide, int position)
    {
        var step = CellWidth + GapX;
        var x = leftSide ? first.X + step : first.X - step;
        return new UiRect(position % 2 == 0 ? x : first.X, first.Y + (CellHeight + GapY) * (position / 2),
            CellWidth, CellHeight);
    }

    /// <summary>One column's unit: its two cells (the top one twice as high, name below).</summary>
    public static UiRect Column(UiRect first, bool leftSide, int row)
    {
        // The rect spans both cells of the row but keeps one cell's height. With that anchor it is
        // (100, 50, 150, 85).
        var top = Cell(first, leftSide, row * 2);
        var bottom = Cell(first, leftSide, row * 2 + 1);
        var x = System.Math.Min(top.X, bottom.X);
        return new UiRect(x, top.Y, System.Math.Max(top.Right, bottom.Right) - x, CellHeight);
    }

    /// <returns>The column area (selection, scrolling).</returns>
    public static UiRect Area(UiRect first, bool leftSide)
    {
        var top = Column(first, leftSide, 0);
        // Height runs from row 0's top to row 2's bottom: 2·106 + 85 = 297.
        var bottom = Column(first, leftSide, 2);
        return new UiRect(top.X, top.Y, top.Width, bottom.Bottom - top.Y);
    }

    /// <summary>The position under the point, with a small margin around each cell; a point in the gap
    /// between the pair's cells goes to the nearer one. Null when no cell is hit.</summary>
    public static int? PositionAt(UiRect first, bool leftSide, int x, int y)
    {
        var even = Cell(first, leftSide, 0);
        var odd = Cell(first, leftSide, 1);
        var (left, right) = leftSide ? (odd, even) : (even, odd);
        // Inside the 10-pixel gap the point moves 2 pixels into the nearer cell. With cells ending
        // at 170 and starting at 180, x 175 becomes 182 and x 174 becomes 168. Every row shares
        // these X values.
        if (x >= left.Right && x <= right.X)
            x = x >= left.Right + (right.X - left.Right) / 2 ? right.X + 2 : left.Right - 2;
        // Across the 21-pixel row gap the vertical margins overlap by one pixel. There the loop
        // returns the lower position, in the upper row.
        const int marginX = 6, marginY = 11;
        for (var position = 0; position < Positions; position++)
        {
            var cell = Cell(first, leftSide, position);
            if (x >= cell.X - marginX && x < cell.Right + marginX && y >= cell.Y - marginY && y < cell.Bottom + marginY)
                return position;
        }
        return null;
    }

    /// <summary>The cell's picture (the column's BIG picture covers both cells).</summary>
    public static string CellImage(string group, int position) => $"IMG_{group}CELL{position}";
    /// <summary>The first (even) position of the position's pair.</summary>
    public static int ColumnFront(int position) => position - position % 2;
    public static string BigImage(string group, int row) => $"IMG_{group}BIG{row}";
    public static string CellText(string group, int position) => $"TXT_{group}CELL{position}";
    public static string BigText(string group, int row) => $"TXT_{group}BIG{row}";
    /// <summary>
    /// Kind comes before key: group G, key 3, kind UPG gives IMG_GUPG3. Column icons use keys B0 to
    /// B2.
    /// </summary>
    public static string Icon(string group, string key, string kind) => "IMG_" + group + kind + key;

    /// <summary>The cell's drop highlight.</summary>
    public static string DropImage(string group, int position) => $"IMG_{group}DROP{position}";

    /// <summary>A big top cell's whole-area drop highlight.</summary>
    public static string BigDropImage(string group, int row) => $"IMG_{group}DROPB{row}";

    /// <summary>A big top cell's split line (a 13×17 drawing under its name).</summary>
    public static string BigSplit(string group, int row) => $"IMG_{group}SPLIT{row}";

    /// <summary>A unit's icons around its cell: upgrade on one side, high level at the top middle,
    /// boost, potion and lower down the other side (mirrored by the group's side).</summary>
    private static IEnumerable<(string Kind, UiRect Rect)> Icons(UiRect cell, bool leftSide)
    {
        var iconWidth = 23;
        var iconHeight = 28;
        // sideX is the cell's left edge on the left side and its right edge less the icon width
        // otherwise. middleX takes the other one.
        var rightEdge = cell.X;
        var leftEdge = cell.Right - iconWidth;
        var sideX = leftSide ? rightEdge : leftEdge;
        var middleX = leftSide ? leftEdge : rightEdge;
        yield return (UpgradeIcon, new UiRect(middleX, cell.Y, iconWidth, iconHeight));
        // This is a 15-pixel square near the cell's centre: X + 28 for a 70-wide cell.
        yield return (HighLevelIcon, new UiRect(cell.X + cell.Width / 2 - 7, cell.Y, 15, 15));
        yield return (BoostIcon, new UiRect(sideX, cell.Y, iconWidth, iconHeight));
        yield return (PotionIcon, new UiRect(sideX, cell.Y + iconHeight, iconWidth, iconHeight));
        // The offset uses CellHeight, which equals the column rect's height too. Boost, potion and
        // lower start at 0, 28 and 57.
        yield return (LowerIcon, new UiRect(sideX, cell.Y + CellHeight - iconHeight, iconWidth, iconHeight));
    }

    /// <summary>Inserts the group's cells, big column pictures, texts, drop highlights and icons
    /// right after the anchor element.</summary>
    public static UiScreen Expand(UiScreen screen, string anchor, string group, bool leftSide)
    {
        System.ArgumentNullException.ThrowIfNull(screen);
        var elements = new List<UiElement>(screen.Elements);
        // The Id must match exactly, and the first match is used. The anchor stays, and its rect
        // is the reference for every cell.
        var at = elements.FindIndex(e => e.Id == anchor);
        if (at < 0) throw new System.Collections.Generic.KeyNotFoundException($"{screen.Id}: нет элемента {anchor}");
        var first = elements[at].Rect;
        var added = new List<UiElement>();
        // Each position adds 8 elements and each row adds 9, so 75 elements follow the anchor.
        for (var position = 0; position < Positions; position++)
        {
            var cell = Cell(first, leftSide, position);
            added.Add(new UiElement { Id = CellImage(group, position), Kind = UiKind.Image, Rect = cell });
            added.Add(new UiElement { Id = CellText(group, position), Kind = UiKind.Text, Rect = Below(cell), Style = "\\hC;\\vT;" });
            added.Add(new UiElement { Id = DropImage(group, position), Kind = UiKind.Image, Rect = cell });
            added.AddRange(Icons(cell, leftSide)
                .Select(i => new UiElement { Id = Icon(group, position.ToString(CultureInfo.InvariantCulture), i.Kind), Kind = UiKind.Image, Rect = i.Rect }));
        }
        for (var row = 0; row < 3; row++)
        {
            var column = Column(first, leftSide, row);
            added.Add(new UiElement { Id = BigImage(group, row), Kind = UiKind.Image, Rect = column });
            var below = Below(column);
            added.Add(new UiElement { Id = BigSplit(group, row), Kind = UiKind.Image,
                Rect = new UiRect(below.X + (below.Width - 13) / 2, below.Y - 1, 13, 17) });
            added.Add(new UiElement { Id = BigText(group, row), Kind = UiKind.Text, Rect = below, Style = "\\hC;\\vT;" });
            added.Add(new UiElement { Id = BigDropImage(group, row), Kind = UiKind.Image, Rect = column });
            added.AddRange(Icons(column, leftSide)
                .Select(i => new UiElement { Id = Icon(group, "B" + row, i.Kind), Kind = UiKind.Image, Rect = i.Rect }));
        }
        elements.InsertRange(at + 1, added);
        // The input screen keeps its own list; only the copy gains the elements.
        return screen with { Elements = elements };
    }

    /// <summary>
    /// The text sits one pixel below the cell, TextHeight high and as wide as the cell.
    /// </summary>
    private static UiRect Below(UiRect cell) => new(cell.X, cell.Bottom + 1, cell.Width, TextHeight);
}
