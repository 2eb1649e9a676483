namespace D2.Data.Diagnostics;

/// <summary>Where and how large a portrait text is drawn: its source, whether it persists,
/// whether it is on, the big/small portrait switch, the portrait's pixel size, the line
/// counts, and the text area's width.</summary>
public sealed record PortraitText(string Src, bool Persist, bool On, bool Big,
    int Width, int Height, int Lines, int RuleLines, int TextWidth);
