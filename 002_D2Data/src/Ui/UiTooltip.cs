namespace D2.Data.Ui;

/// <summary>
/// The game's hover tooltip (text.md §17): a quarter second of keeping the cursor on one element,
/// then a box beside the cursor with that element's text in it.
///
/// It is the renderer's to place and time: the viewer decides which element's is asked.
/// </summary>
public sealed class UiTooltip
{
    /// <summary>How long the cursor has to stay on one element before it appears (text.md §17.1).</summary>
    public const int DelayMs = 250;

    /// <summary>Offset from the cursor, in pixels (text.md §17.1.a).</summary>
    public const int Offset = 4;

    /// <summary>The width cap, in pixels (text.md §17.1.b).</summary>
    public const int MaxWidth = 500;

    /// <summary>The height cap, in pixels (text.md §17.1.b).</summary>
    public const int MaxHeight = 50;

    /// <summary>Horizontal padding on each side, in pixels (text.md §17.2).</summary>
    public const int PadX = 4;

    /// <summary>Vertical padding on each side, in pixels (text.md §17.2).</summary>
    public const int PadY = 1;

    /// <summary>
    /// This counts the milliseconds since the last Move or Hide.
    /// </summary>
    private int _waited;

    /// <summary>The name of the element being hovered.</summary>
    public string? Element { get; private set; }

    /// <summary>The hovered element's tooltip text. <see langword="null"/> when there is none.</summary>
    public string? Text { get; private set; }

    /// <summary>Whether it is past its quarter second.</summary>
    public bool Shown { get; private set; }

    /// <summary>
    /// The cursor has moved: the quarter second restarts. Without an element or text the tooltip
    /// hides; a different element takes over, keeping whether a tooltip is up. "The same element"
    /// is the <i>name</i>.
    /// </summary>
    public void Move(string? element, string? text)
    {
        if (element is null || text is null)
        {
            Hide();
            return;
        }

        // Every move restarts the count, even on the same element. Shown is left as it was, so a
        // tooltip already up stays up.
        _waited = 0;
        // With the same name, the old text is kept even if a different text was passed.
        if (element == Element) return;

        (Element, Text) = (element, text);
    }

    /// <summary>Advances the delay; <see langword="true" /> on the one call that made it show.</summary>
    public bool Tick(int elapsedMs)
    {
        // Time is not counted with no element, or once the tooltip is shown, so true is returned
        // once per showing.
        if (Element is null || Shown) return false;

        // A negative elapsed time is ignored rather than winding the delay back.
        _waited += Math.Max(0, elapsedMs);
        if (_waited < DelayMs) return false;

        Shown = true;
        return true;
    }

    /// <summary>The cursor left it (text.md §17.1's resets).</summary>
    public void Hide()
    {
        (Element, Text, Shown) = (null, null, false);
        _waited = 0;
    }

    /// <summary>
    /// Where it goes (text.md §17.1.a): to the left of the cursor, its right edge
    /// <see cref="Offset" /> past it, and its top <see cref="Offset" /> below it, clamped to
    /// <paramref name="bounds" /> (text.md §17.1.b). The box is the text, at most
    /// <see cref="MaxWidth" /> by <see cref="MaxHeight" />, with
    /// <see cref="PadX" />/<see cref="PadY" />'s padding on each side.
    /// </summary>
    public static UiRect Place(int mouseX, int mouseY, int textWidth, int textHeight,
        UiRect bounds)
    {
        // For example, a text 600 wide is capped at 500, and 2 × 4 of padding gives a box 508
        // wide.
        int width = Math.Clamp(textWidth, 0, MaxWidth) + 2 * PadX;
        int height = Math.Clamp(textHeight, 0, MaxHeight) + 2 * PadY;

        // This subtracts the capped text width, not the box width, so the right edge lands at
        // mouseX + Offset. For example, mouseX 300 and text 100 give x 196, width 108 and right
        // edge 304. The Math.Max stops Math.Clamp throwing when the box is wider than the bounds,
        // pinning it to the left edge instead.
        int x = Math.Clamp(mouseX - Math.Clamp(textWidth, 0, MaxWidth) - Offset,
                           bounds.X, Math.Max(bounds.X, bounds.Right - width));
        // The same guard applies vertically: a box taller than the bounds is pinned to the top.
        int y = Math.Clamp(mouseY + Offset,
                           bounds.Y, Math.Max(bounds.Y, bounds.Bottom - height));

        return new UiRect(x, y, width, height);
    }
}
