namespace D2.Data.Corpus;

/// <summary>A camera snapshot: a camera's X/Y world position plus a size delta
/// Dx/Dy.</summary>
public sealed record ShotCamera(long X, long Y, long Dx, long Dy);

/// <summary>Corpus v6 extension: a screenshot taken in game. File is the PNG path;
/// Camera the camera state at capture time; Display the display state in play at
/// capture time.
///
/// <para>Optional fields: Via names what dispatched the snap; Top is a summary of
/// the topmost UI elements at capture time; TopClass is that summary's first class
/// alone; AiPlayer is a pointer written as hex text. TimeMs, added with corpus v7,
/// is the game's millisecond tick at capture.</para></summary>
public sealed record ScreenshotEvent(
    long Seq,
    long Tid,
    long T,
    string? File,
    ShotCamera Camera,
    ShotDisplay Display,
    string AiPlayer,
    string? Top,
    string? TopClass,
    string? Via = null,
    long? TimeMs = null)
    : CorpusEvent(Seq, Tid);
