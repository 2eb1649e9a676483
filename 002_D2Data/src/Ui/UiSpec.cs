/*
 * Enums for UI layouts. The ones marked with JsonStringEnumConverter are read from and written to
 * JSON as their member names, not as numbers.
 */
using System.Text.Json.Serialization;

namespace D2.Data.Ui;

/// <summary>
/// Renaming a member breaks JSON that uses the old name. Reordering members changes only their
/// implicit numbers.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))] public enum UiKind { Image, Text, Button, Toggle, List, TextList, Edit, Spin, RadioGroup }
[JsonConverter(typeof(JsonStringEnumConverter))] public enum UiPhase { Menu, Game, Battle }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum UiHAlign
{
    Left,
    Center,
    Right
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum UiVAlign
{
    Top,
    Center,
    Bottom
}

/// <summary>Nine-point layout anchor.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum UiAnchor
{
    TopLeft,
    Top,
    TopRight,
    Left,
    Center,
    Right,
    BottomLeft,
    Bottom,
    BottomRight,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum UiFlowAction { Open, Goto, Close, Panel, None }

/// <summary>
/// UiImageAlign and UiLook have no converter, so by default System.Text.Json reads and writes them
/// as numbers.
/// </summary>
public enum UiImageAlign
{
    Fit,
    Center,
    Clip,
}

public enum UiLook
{
    Normal,
    Hover,
    Pressed,
    Disabled,
}
