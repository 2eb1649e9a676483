using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace D2.Data.Gfx;

/// <summary>Per-spell overlay animations drawn on the map when a spell is cast.
/// Archive <c>IsoSpell</c>: entries <c>&lt;SpellId&gt;&lt;layer&gt;&lt;keyframe&gt;</c>,
/// exactly 15 chars: a 10-char spell id, a 2-char layer code and a 3-digit key frame.
/// An unknown layer code falls back to the default layer.</summary>
public static class SpellMapAnim
{
    public const string Archive = "IsoSpell";
    const int MaxParts  = 4;
    const int IdLength  = 10;
    const int DefaultLayer = 1539; // T2
    const int FrontFrom    = 488;  // F1 and above are drawn in front

    static readonly Dictionary<string, int> Layers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["G1"] = 12,    ["G2"] = 13,
        ["U1"] = 338,   ["U2"] = 339,
        ["F1"] = 488,   ["F2"] = 489,
        ["O1"] = 1031,  ["O2"] = 1032,
        ["T1"] = 1538,  ["T2"] = 1539,
    };

    public static IReadOnlyList<SpellMapPart> Parts(GfxAssets gfx, string spellId)
    {
        ArgumentNullException.ThrowIfNull(gfx);
        // A null or wrong-length id, or a missing archive, gives an empty list rather than an
        // exception.
        if (spellId is null || spellId.Length != IdLength
            || gfx.Archive(Archive) is not { } bank)
            return Array.Empty<SpellMapPart>();
        List<GfxAnim> anims = bank.Anims
            .Where(a => a.Name.Length == IdLength + 5
                     && a.Name.StartsWith(spellId, StringComparison.OrdinalIgnoreCase))
            .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // No parts or more than four counts as no overlay; the list is never cut down to four.
        if (anims.Count is 0 or > MaxParts)
            return Array.Empty<SpellMapPart>();
        List<SpellMapPart> parts = new();
        parts.AddRange(anims.Select(a =>
        {
            int layer = Layers.GetValueOrDefault(a.Name.Substring(IdLength, 2), DefaultLayer);
            // NumberStyles.None accepts digits only, so "012" gives 12 and a signed or spaced
            // frame gives 0.
            int keyFrame = int.TryParse(a.Name.AsSpan(12, 3), NumberStyles.None,
                                        CultureInfo.InvariantCulture, out int kf) ? kf : 0;
            // Front holds from F1 (488) up, covering F, O and T layers; G and U draw behind.
            return new SpellMapPart(gfx.Anim(Archive, a.Name) ?? a, layer, layer >= FrontFrom,
                                    keyFrame);
        }));

        return parts.AsReadOnly();
    }

    /// <summary>Frame count of the longest part, at least 1.</summary>
    public static int Length(IReadOnlyList<SpellMapPart> parts) =>
        Math.Max(1, parts.Count == 0 ? 0 : parts.Max(p => p.Anim.Frames.Count));

    /// <summary>The cell offsets (dx, dy) from which the overlay is seen.</summary>
    public static IReadOnlyList<(int Dx, int Dy)> SeenFrom { get; } =
    [
        (-1, -2), (0, -2),
        (-2, -1), (-1, -1), (0, -1), (1, -1),
        (-2, 0),  (-1, 0),  (0, 0),
    ];
}

/// <summary>One overlay part: its animation, the layer it draws on, whether that layer
/// is drawn in front, and the key frame taken from the archive entry's name.</summary>
public sealed record SpellMapPart(GfxAnim Anim, int Layer, bool Front, int KeyFrame);
