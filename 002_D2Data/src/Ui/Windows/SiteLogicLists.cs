/*
 * Hit-tests screen elements found by id, and turns a point inside a grid list into a list index.
 * First throws when the id is not on the screen.
 */
using D2.Data.Menu;

namespace D2.Data.Ui.Windows;

public static class SiteLogicLists
{
    public static int? At(UiScreenState ui, string id, int count, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(ui);
        var element = ui.Screen.Elements.First(el => el.Id == id);
        var list = element.List ?? new UiList();
        var rect = element.Rect;
        // Returns null for a point outside the rectangle, or when the cell size is not positive.
        if (x < rect.X || x >= rect.Right || y < rect.Y || y >= rect.Bottom || list.CellWidth <= 0 || list.CellHeight <= 0)
            return null;
        int step = list.CellWidth + list.GapX;
        int row = list.CellHeight + list.GapY;
        int column = (x - rect.X) / step;
        int line = (y - rect.Y) / row;
        // A point in the gap between cells misses. With CellWidth 40 and GapX 8, step is 48: an
        // offset of 100 gives column 2, remainder 4, a hit, while an offset of 90 gives remainder
        // 42, a gap.
        if (x - rect.X - column * step >= list.CellWidth || y - rect.Y - line * row >= list.CellHeight)
            return null;
        // Counts cells per line without a trailing gap, at least 1. A width of 136 with gap 8
        // gives 144/48, so 3.
        int perLine = Math.Max(1, (rect.Width + list.GapX) / step);
        // Adds the scrolled top row. An index at or past count is null.
        int index = ui.ListTop(id) + line * perLine + column;
        return index < count ? index : null;
    }

    public static bool Inside(UiScreenState ui, string id, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(ui);
        var rect = ui.Screen.Elements.First(e => e.Id == id).Rect;
        return x >= rect.X && x < rect.Right && y >= rect.Y && y < rect.Bottom;
    }
}
