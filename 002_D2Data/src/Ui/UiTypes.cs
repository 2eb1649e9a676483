/*
 * Immutable records describe UI elements: a list layout with cell size, gaps and optional
 * navigation strings, a spin pair, and an element with geometry, sprites, text, hotkeys and
 * members. UiElement also derives two JSON-ignored values from its stored data.
 */
#nullable enable

using System.Text.Json.Serialization;

namespace D2.Data.Ui;

public sealed record UiList
{
    public int CellWidth { get; init; }
    public int CellHeight { get; init; }
    public int GapX { get; init; }
    public int GapY { get; init; }
    public string? Up { get; init; }
    public string? Down { get; init; }
    public string? Left { get; init; }
    public string? Right { get; init; }
    public string? PageUp { get; init; }
    public string? PageDown { get; init; }
    public string? Confirm { get; init; }
    public string? Selection { get; init; }
    public string? SelectedStyle { get; init; }
    public string? Style { get; init; }
}

public sealed record UiSpin(string? Increment, string? Decrement);

public sealed record UiElement
{
    public required string Id { get; init; }
    public required UiKind Kind { get; init; }
    public UiRect Rect { get; init; }
    /// <summary>
    /// Elements that omit Anchor default to TopLeft.
    /// </summary>
    public UiAnchor Anchor { get; init; } = UiAnchor.TopLeft;
    public UiSprites? Sprites { get; init; }
    public UiSprites? Checked { get; init; }
    public string? TextId { get; init; }
    public string? Image { get; init; }
    public string? Style { get; init; }
    /// <summary>
    /// Collections default to empty so the derived properties can read Count without null checks.
    /// </summary>
    public IReadOnlyList<int> Hotkeys { get; init; } = [];
    public UiList? List { get; init; }
    public UiSpin? Spin { get; init; }
    public IReadOnlyList<string> Members { get; init; } = [];
    public IReadOnlyList<string> Legacy { get; init; } = [];
    public bool? OverVideo { get; init; }

    /// <summary>
    /// Autorepeat is true only for a button whose first Legacy entry is exactly "1"; an empty
    /// Legacy gives false.
    /// </summary>
    [JsonIgnore]
    public bool Autorepeat => Kind == UiKind.Button && Legacy is { Count: >= 1 } && Legacy[0] == "1";

    /// <summary>
    /// Only buttons, toggles and spins get a hint, and only when TextId passes IsTextId.
    /// </summary>
    [JsonIgnore]
    public string? Tooltip =>
        Kind is UiKind.Button or UiKind.Toggle or UiKind.Spin && TextId is { } id && IsTextId(id) ? id : null;

    /// <summary>
    /// Accepts exactly ten characters: G, C, S or X in either case, three digits, two letters, then
    /// four hex digits. "g123ab00ff" passes; any nine-character id fails.
    /// </summary>
    public static bool IsTextId(string id) =>
        id.Length == 10
        && "GCSX".Contains(char.ToUpperInvariant(id[0]), StringComparison.Ordinal)
        && id.Substring(1, 3).All(char.IsAsciiDigit)
        && id.Substring(4, 2).All(char.IsAsciiLetter)
        && id.Substring(6).All(char.IsAsciiHexDigit);
}
