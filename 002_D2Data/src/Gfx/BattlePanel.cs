/*
 * Turns a battle unit's state into what its panel portrait shows. Tint and DeadMask choose the
 * colour and the dead overlay, and KeptRows with ShownHpMax work out how many rows the current HP
 * covers. Shade colours an RGBA buffer with a mask or a whole colour and reddens every row from a
 * given row index down. Icons lists a living unit's status icons with priorities, and Place
 * positions a list of that shape inside the portrait using each texture's measured size. The
 * methods hold no state of their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using D2.Data.Ui;
using D2.Rules.Battle;

namespace D2.Data.Gfx;

/// <summary>Battle panel icons and menu data (BattlePanel.pas).</summary>
public static class BattlePanel
{
    // the meter's own label and the big circle's text
    public const string MeterText = "X008TA0006";
    public const string BigMeterUnder = "SPLITLRG_BATTLE";
    public const int BigWidth = 150;

    /// <summary>which colour a full comparison would use and whether a wound suffices</summary>
    public static (UiColor? Whole, bool Wounds) Tint(BattleUnit unit)
    {
        ArgumentNullException.ThrowIfNull(unit);
        var look = BattleFaces.Look(BattleFaces.Of(unit));
        return (look.Whole, look.Wounds);
    }

    /// <summary>the mask overlay of a standing/dead unit, independent of the meter colour</summary>
    public static string? DeadMask(BattleUnit unit, bool big)
    {
        ArgumentNullException.ThrowIfNull(unit);
        // A unit at 0 HP or below gets the large or small dead mask, and a living one gets no
        // overlay.
        return unit.Hp > 0 ? null : big ? "MASKDEADL" : "MASKDEADS";
    }

    /// <summary>the colour is applied onto the image's own mask outline</summary>
    public static void Shade(
        byte[] rgba,
        int width,
        UiColor? whole,
        int kept,
        byte[]? mask = null,
        int maskWidth = 0,
        int maskHeight = 0,
        byte alpha = 128)
    {
        ArgumentNullException.ThrowIfNull(rgba);
        // A zero or negative width leaves the buffer untouched, because pixel coordinates could
        // not be derived.
        if (width <= 0)
        {
            return;
        }

        for (int i = 0; i + 3 < rgba.Length; i += 4)
        {
            // Fully transparent pixels stay as they are, so only the visible figure is tinted.
            if (rgba[i + 3] == 0)
            {
                continue;
            }

            // The pixel's place in the image comes from its index, so with width 40, byte 4000 is
            // pixel 1000, at x 0 and y 25.
            int x = (i / 4) % width, y = (i / 4) / width;
            // The mask is read as RGBA with its own width, and only where the pixel lies inside
            // it. Elsewhere the whole colour is used, and if there is none the pixel keeps its
            // colour.
            if (mask != null && x < maskWidth && y < maskHeight
                && (y * maskWidth + x) * 4 + 2 < mask.Length)
            {
                int m = (y * maskWidth + x) * 4;
                Mix(rgba, i, mask[m], mask[m + 1], mask[m + 2], alpha);
            }
            else if (whole.HasValue)
            {
                var c = whole.Value;
                Mix(rgba, i, c.R, c.G, c.B, alpha);
            }

            // Rows from kept downward are reddened on top of the tint. With height 80 and kept 59,
            // rows 59 to 79 are reddened.
            if (y >= kept)
            {
                Mix(rgba, i, Wound.R, Wound.G, Wound.B, alpha);
            }
        }
    }

    // one pixel mixed in: at 255 the game's own anti-aliased outline stays sharp,
    // lower spreads a soft colour across the whole image.
    private static void Mix(byte[] data, int i, byte r, byte g, byte b, byte alpha)
    {
        // Only full alpha writes the colour outright. Any other value goes through
        // UiFrameRef.Blend channel by channel.
        if (alpha == 255)
        {
            (data[i], data[i + 1], data[i + 2]) = (r, g, b);
            return;
        }
        data[i] = UiFrameRef.Blend(data[i], r);
        data[i + 1] = UiFrameRef.Blend(data[i + 1], g);
        data[i + 2] = UiFrameRef.Blend(data[i + 2], b);
    }

    /// <summary>
    /// Pure red that Shade lays over the rows the current HP no longer keeps.
    /// </summary>
    public static readonly UiColor Wound = new(255, 0, 0);

    /// <summary>how many rows (of a height) the current HP keeps</summary>
    public static int KeptRows(BattleUnit unit, int height)
    {
        ArgumentNullException.ThrowIfNull(unit);
        int max = ShownHpMax(unit);
        // The percentage is whole-number and clamped to 0 to 100, so HP above the maximum fills
        // the bar and a maximum of zero gives no rows. Hp 37 of 50 gives 74.
        int percent = max <= 0 ? 0 : Math.Clamp(unit.Hp * 100 / max, 0, 100);
        // A height of 80 at 74 percent gives 5920 / 100 = 59 rows.
        return height * percent / 100;
    }

    /// <summary>the bar of a transformed unit: CBATTLE.PAS keeps the ORIGINAL maximum</summary>
    public static int ShownHpMax(BattleUnit unit)
    {
        ArgumentNullException.ThrowIfNull(unit);
        // The original maximum is used only when the unit has an original type and keeps its HP
        // through the transformation.
        return unit.OrigType != null && unit.TransformKeepHp ? unit.OrigHpMax : unit.HpMax;
    }

    /// <summary>
    /// The game's icons and the lot they belong to: priority along the bar, markable,
    /// removable (CBATTLE.PAS, CPanel.DrawIcons).
    /// </summary>
    public static IReadOnlyList<(int Priority, string Texture)> Icons(
        BattleUnit unit,
        bool big,
        BattleMarkSets marks,
        bool upgrade,
        int highLevel)
    {
        ArgumentNullException.ThrowIfNull(unit);
        ArgumentNullException.ThrowIfNull(marks);
        var icons = new List<(int Priority, string Texture)>();
        // A dead unit shows no icons at all.
        if (unit.Hp <= 0)
        {
            return icons;
        }

        int boost = unit.BoostDamageLevel;
        // Damage boost levels 1 to 4 map to priorities 0 to 3. Levels 1 and 2 of lowered damage
        // map to 7 and 8.
        if (boost is >= 1 and <= 4)
        {
            icons.Add((unit.BoostDamageLevel - 1, $"FIBOOST{unit.BoostDamageLevel}"));
        }

        if (HasDot(unit, AttackClass.Frostbite))
        {
            icons.Add((5, "FIFROSTBITE"));
        }

        if (HasDot(unit, AttackClass.Blister))
        {
            icons.Add((6, "FIBLISTER"));
        }

        int lower = unit.LowerDamageLevel;
        if (lower is >= 1 and <= 2)
        {
            icons.Add((6 + unit.LowerDamageLevel, $"FILOWER{unit.LowerDamageLevel}"));
        }

        if (unit.LowerInitiativeLevel > 0)
        {
            icons.Add((9, "FILOWERINIT"));
        }

        if (unit.Paralyzed)
        {
            icons.Add((10, "FIPARALYZE"));
        }

        if (unit.Petrified)
        {
            icons.Add((11, "FIPETRIFY"));
        }

        if (HasDot(unit, AttackClass.Poison))
        {
            icons.Add((12, "FIPOISON"));
        }

        // the battle's own marks are modifiers and wards with one of the static lists
        var auras = unit.Modifiers.Select(m => m.Id).Concat(unit.Wards.Select(w => w.Id)).ToList();
        // Modifier and ward ids are pooled, and each mark set adds one icon however many ids match
        // it.
        if (auras.Any(marks.SpellBoost.Contains))
        {
            icons.Add((13, "FIISOSPELLBOOST"));
        }

        if (auras.Any(marks.SpellLower.Contains))
        {
            icons.Add((14, "FIISOSPELLLOWER"));
        }

        if (auras.Any(marks.Potion.Contains))
        {
            icons.Add((15, "FIPOTIONBOOST"));
        }

        if (unit.Retreating)
        {
            // The retreat icon depends on panel size and side: large or small, attacker or
            // defender.
            icons.Add((16, big ? (unit.Attacker ? "FIRETREATLA" : "FIRETREATLD")
                : unit.Attacker ? "FIRETREATSA" : "FIRETREATSD"));
        }

        if (upgrade)
        {
            // Priority 21 falls to the default branch of Place, so the upgrade icon sits at the
            // top left.
            icons.Add((21, "FIUPGRADE"));
        }

        if (unit.Defending)
        {
            icons.Add((22, "FIDEFENDING"));
        }

        if (highLevel is >= 1 and <= 3)
        {
            icons.Add((22 + highLevel, $"FIHIGHLEVEL{highLevel}"));
        }

        return icons;
    }

    /// <summary>PlaceIcon, with the picture's own size instead of the hard-coded sizes</summary>
    public static IReadOnlyList<BattlePanelIcon> Place(
        IReadOnlyList<(int Priority, string Texture)> icons,
        int width,
        int height,
        Func<string, (int Width, int Height)?> size,
        bool rightRetreat)
    {
        ArgumentNullException.ThrowIfNull(icons);
        ArgumentNullException.ThrowIfNull(size);

        var placed = new List<BattlePanelIcon>();
        // Icons of priority 12 or less stack upward along the right edge from the bottom. Each one
        // lowers y by its height through the assignment inside the switch.
        int y = height;
        // OrderBy is stable, so equal priorities keep their order in the list.
        foreach (var (priority, texture) in icons.OrderBy(i => i.Priority))
        {
            // An icon whose size cannot be found is skipped without taking space.
            if (size(texture) is not var (w, h))
            {
                continue;
            }

            (int X, int Y)? at = priority switch
            {
                <= 12 => y - h < 0 ? null : (width - w, y -= h),
                13 => (0, 0),
                14 => (0, height - h),
                15 => (0, (height - h) / 2),
                <= 19 => (rightRetreat ? width - w : 0, height - h),
                22 => ((width - w) / 2, height - h),
                >= 23 => ((width - w) / 2, 0),
                _ => (0, 0),
            };
            // A null position drops a stacked icon that would cross the top, and y stays
            // unchanged. With height 100 and icons 30 high, three land at 70, 40 and 10, and a
            // fourth is dropped.
            if (at is var (x, iy))
            {
                placed.Add(new BattlePanelIcon(texture, x, iy));
            }
        }

        return placed;
    }

    private static bool HasDot(BattleUnit unit, AttackClass kind)
    {
        // True when any damage-over-time entry on the unit has the given class.
        return unit.Dots.Any(d => d.Class == kind);
    }
}
