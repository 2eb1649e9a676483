using System.Globalization;
using D2.Data.Gfx;

namespace D2.Data.Ui;

/// <summary>
///     One sprite of a UI component — <c>archive:frame</c>.
///     <list type="bullet">
///         <item><description>
///             <c>#rrggbb</c> recolours, <c>#rrggbb@pp</c> fades in from <c>pp</c> percent;
///         </description></item>
///         <item><description>
///             <c>+frame</c> draws additively, <c>frame|</c> mirrored;
///         </description></item>
///         <item><description>
///             <c>a&amp;b</c> layers b over a, <c>frame~mask</c> keeps the frame where the
///             mask is solid;
///         </description></item>
///         <item><description>
///             <c>frame[x,y,w,h]</c> cuts the frame down to a region.
///         </description></item>
///     </list>
/// </summary>
public readonly record struct UiFrameRef(
    string Archive,
    string Name,
    UiColor? Tint,
    int FromPercent,
    string? Mask = null)
{
    /// <summary>The mirror marker: <c>frame|</c> draws <c>frame</c> flipped horizontally.</summary>
    public const char Mirror = '|';

    /// <summary>The add marker: <c>+frame</c> blends <c>frame</c> additively.</summary>
    public const char Add = '+';

    /// <summary>The layer marker: <c>a&amp;b</c> draws <c>b</c> over <c>a</c>.</summary>
    public const char Layer = '&';

    /// <summary>The parts of <c>archive:name#rrggbb@pp~mask</c>, or <c>null</c> without an archive. The bare forms round-trip too.</summary>
    public static UiFrameRef? Parse(string frame)
    {
        // A colon at index 0 means an empty archive, so it is refused like a missing one.
        ArgumentNullException.ThrowIfNull(frame);
        var colon = frame.IndexOf(':');
        if (colon <= 0)
            return null;

        var rest = frame[(colon + 1)..];
        string? mask = null;
        // The mask is split off before the tint is read, so everything after the first '~' belongs
        // to the mask, even a '#'.
        var tilde = rest.IndexOf('~');
        if (tilde >= 0)
        {
            (rest, mask) = (rest[..tilde], rest[(tilde + 1)..]);
        }

        var hash = rest.IndexOf('#');
        if (hash < 0)
            return new UiFrameRef(frame[..colon], rest, null, 0, mask);

        var spec = rest[(hash + 1)..];
        var at = spec.IndexOf('@');
        // NumberStyles.None rejects signs and spaces, so "@-5" or no '@' gives 0, and "@250"
        // clamps to 100.
        var steps = at < 0 || !int.TryParse(spec[(at + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var pct)
            ? 0
            : Math.Clamp(pct, 0, 100);
        var hex = at < 0 ? spec : spec[..at];
        // Only exactly six hex digits tint; "#fff" still ends the name at '#' but leaves Tint
        // null. "ff8000" gives R 255, G 128, B 0.
        var tint = hex.Length == 6 &&
                   int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb)
            ? (UiColor?) new UiColor((byte) (rgb >> 16), (byte) (rgb >> 8), (byte) rgb)
            : null;
        return new UiFrameRef(frame[..colon], rest[..hash], tint, steps, mask);
    }

    /// <summary><paramref name="frame"/> recoloured, and fading in from <paramref name="fromPercent"/> when non-zero.</summary>
    public static string Tinted(string frame, UiColor color, int fromPercent = 0) =>
        $"{frame}#{color.R:X2}{color.G:X2}{color.B:X2}" +
        (fromPercent > 0 ? "@" + fromPercent.ToString(CultureInfo.InvariantCulture) : "");

    /// <summary>The frame drawn flipped horizontally.</summary>
    public static string Mirrored(string frame) => frame + Mirror;

    /// <summary>The frame cut down to <paramref name="region"/>.</summary>
    public static string Cropped(string frame, UiRect region) =>
        string.Create(CultureInfo.InvariantCulture, $"{frame}[{region.X},{region.Y},{region.Width},{region.Height}]");

    /// <summary>
    ///     <paramref name="frame"/> cut down to a region, or <c>null</c> when
    ///     it has none or the region is empty.
    /// </summary>
    public static (string Frame, UiRect Region)? Crop(string frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // The last '[' is taken so brackets earlier in the name stay in it; open must be above 0
        // so the frame part is non-empty.
        var open = frame.LastIndexOf('[');
        if (open <= 0 || frame[^1] != ']')
            return null;

        var parts = frame[(open + 1)..^1].Split(',');
        if (parts.Length != 4)
            return null;

        Span<int> region = stackalloc int[4];
        for (var i = 0; i < 4; i++)
        {
            // A leading sign is allowed, so X or Y may be negative; spaces are not.
            if (!int.TryParse(parts[i], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out region[i]))
                return null;
        }

        // Only width and height must be positive: "ui:a[2,3,10,4]" gives ("ui:a", 2, 3, 10, 4).
        return region[2] > 0 && region[3] > 0
            ? (frame[..open], new UiRect(region[0], region[1], region[2], region[3]))
            : null;
    }

    /// <summary><paramref name="frame"/> added, not blended.</summary>
    public static string Added(string frame) => Add + frame;

    /// <summary><paramref name="frame"/> kept where <paramref name="mask"/> is solid.</summary>
    public static string Masked(string frame, string mask) => frame + "~" + mask;

    /// <summary><paramref name="over"/> drawn over <paramref name="under"/>.</summary>
    public static string Layered(string under, string over) => under + Layer + over;

    /// <summary>
    ///     The layer's parts, or <c>null</c> when the frame is not a layer.
    /// </summary>
    public static (string Bottom, string Top)? Layers(string frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // The first '&' splits, so "a&b&c" gives ("a", "b&c"); both sides must be non-empty.
        var amp = frame.IndexOf(Layer);
        return amp > 0 && amp != frame.Length - 1
            ? (frame[..amp], frame[(amp + 1)..])
            : null;
    }

    /// <summary>
    ///     The blend a frame reference declares: additive, opaque for a layer,
    ///     the catalogue's own for a plain frame, otherwise drawn.
    /// </summary>
    public static GfxBlend BlendOf(string frame, GfxAssets gfx)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(gfx);

        // Order matters: an add prefix wins over a layer, so "+a&b" is additive, and a layer wins
        // over a mirror.
        if (frame.Length > 1 && frame[0] == Add)
            return GfxBlend.Add;

        if (Layers(frame) is not null)
            return GfxBlend.Opaque;

        // One trailing mirror is stripped so a mirrored plain frame still reaches the catalogue.
        if (frame.Length > 1 && frame[^1] == Mirror)
            frame = frame[..^1];

        // A tint, a mask or a frame without an archive falls back to a plain Opaque draw.
        return Parse(frame) is var (a, n, tint, _, mask) && tint is null && mask is null
            ? gfx.BlendOf(a, n, false)
            : GfxBlend.Opaque;
    }

    /// <summary>
    ///     <paramref name="own"/> over <paramref name="tint"/> — truncated midpoint.
    /// </summary>
    public static byte Blend(byte own, byte tint) => (byte) ((own + tint) / 2);
}
