namespace D2.Data.Ui;

/// <summary>
///     Where an image sits inside the element's own rectangle: centred for
///     <see cref="UiImageAlign.Center"/>, at the origin otherwise.
/// </summary>
public static class UiImagePlacement
{
    /// <summary>Offset of a <paramref name="width"/>x<paramref name="height"/> image inside <paramref name="placeWidth"/>x<paramref name="placeHeight"/>.</summary>
    public static (int X, int Y) Offset(UiImageAlign align, int placeWidth, int placeHeight, int width, int height) =>
        align == UiImageAlign.Center
            ? ((placeWidth - width) / 2, (placeHeight - height) / 2)
            : (0, 0);
}
