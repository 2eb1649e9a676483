using System.Collections.Generic;
using D2.Data.Ui;
using Godot;

namespace D2.Godot;

public partial class UiScreenView : Node2D
{
    /// <summary>One text the screen draws: the label that draws it and its style.</summary>
    private sealed record TextSlot(Label Label, UiTextStyle Style, string? Markup, bool Edit);

    /// <summary>One list row: its background and its text.</summary>
    private sealed record Row(ColorRect Back, Label Text);

    /// <summary>The text, alignment, settings, tabs, box and step applied to a label.</summary>
    private readonly record struct Applied(
        string? Text, HorizontalAlignment H, UiVAlign V, LabelSettings? Settings,
        string? Tabs, Rect2 Box, int Step);

    /// <summary>One prepared image: its id, the image and its own origin.</summary>
    private readonly record struct Frame(string Id, Image Image, Vector2I At, bool Additive = false);

    /// <summary>A plain caption of an element.</summary>
    private readonly record struct Caption(UiElement Element, UiTextStyle Style, string Text);

    /// <summary>A screen's text accounting, for the running screen and the headless dump alike.</summary>
    private readonly record struct TextStats(
        int Ids, int Resolved, IReadOnlyList<string> Missing, int Drawn, IReadOnlyList<string> Unknown);

    /// <summary>
    /// One loaded screen with its prepared images, the parts it skipped and its text accounting.
    /// Record equality compares the Frames and Skipped lists by reference, not by their contents,
    /// and anyone holding the record can still change those lists.
    /// </summary>
    private sealed record Loaded(UiScreen Screen, List<Frame> Frames, List<string> Skipped, TextStats Text);
}
