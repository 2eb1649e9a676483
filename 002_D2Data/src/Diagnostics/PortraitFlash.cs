using D2.Data.Gfx;

namespace D2.Data.Diagnostics;

/// <summary>
/// Portrait flash states as the journals number them: the number is the <see cref="BattleFace"/>
/// value (7 Paralyzed and 8 Petrified are the steady ones).
/// </summary>
public static class PortraitFlash
{
    /// <summary>The face's name, or "?" for a number that is no face (-1 is "no flash").</summary>
    public static string Name(int state)
        => Enum.IsDefined((BattleFace)state) ? ((BattleFace)state).ToString() : "?";

    /// <summary>The tint the face lays over the tile as <c>#RRGGBB</c>; null when it tints nothing or is no face.</summary>
    public static string? ColorOf(int state)
        => Enum.IsDefined((BattleFace)state) && BattleFaces.Look((BattleFace)state).Whole is { } c
            ? $"#{c.R:X2}{c.G:X2}{c.B:X2}"
            : null;
}
