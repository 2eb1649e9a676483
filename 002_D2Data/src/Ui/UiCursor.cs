/*
 * Builds a cursor frame and hotspot from a UI screen's cursor settings.
 */
namespace D2.Data.Ui;

public readonly record struct UiCursor(string Frame, int HotspotX, int HotspotY)
{
    /// <summary>
    /// Null for a missing screen or empty cursor; Legacy ["4","7",…] gives hotspot (4,7), any
    /// unparsable value gives (0,0).
    /// </summary>
    public static UiCursor? Of(UiScreen screen) =>
        screen is null || screen.Cursor.Length == 0
            ? null
            : screen.Legacy is [var x, var y, ..] && int.TryParse(x, out var hx) && int.TryParse(y, out var hy)
                ? new UiCursor(screen.Cursor, hx, hy)
                : new UiCursor(screen.Cursor, 0, 0);
}
