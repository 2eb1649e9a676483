namespace D2.Data.Ui;

/*
 * A collected-mode video or cel: file name plus (for video) the loop flag and
 * the decoder’s run id.
 */
/// <summary>Video or cel identity for the UI controller.</summary>
/// <param name="Name">Video or image file name.</param>
/// <param name="Loop">Whether the video loops.</param>
/// <param name="Run">Decoder run id, or -1 for a still image.</param>
public sealed record UiVideoRef(string Name, bool Loop, int Run);

/*
 * One UiImageText occupant as rendered. Image may be null: the card presence
 * then comes from the text alone.
 */
/// <summary>One image/text card in the UI snapshot.</summary>
/// <param name="Image">Background image, or null for a solid backdrop.</param>
/// <param name="ImageAt">Image position.</param>
/// <param name="Text">Text label.</param>
/// <param name="TextAt">Text rectangle.</param>
/// <param name="Overlay">Optional highlight overlay image.</param>
/// <param name="Dimmed">Whether the card is dimmed (unavailable).</param>
public sealed record UiCard(
    string Image,
    UiPoint ImageAt,
    string Text = null,
    UiRect TextAt = default,
    string Overlay = null,
    bool Dimmed = false);

/// <summary>Integer point for collected UI snapshots.</summary>
/// <param name="X">Horizontal coordinate.</param>
/// <param name="Y">Vertical coordinate.</param>
public readonly record struct UiPoint(int X, int Y);
