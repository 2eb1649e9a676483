/*
 * Draws a group's six unit cells on a window: portraits, HP text and status icons, drop frames
 * while dragging, and a one-line text form for the log. A unit is big when the cell paired to its
 * position by GroupArrange.Pair holds the same id, and big units draw into the pair's B slot.
 * Render and Frames clear all their slots before drawing, so repeated calls leave no stale
 * graphics.
 */
using System.Globalization;
using D2.Data.Gfx;
using D2.Rules.Battle;
using D2.Rules.Map;
using D2.Rules.Units;

namespace D2.Data.Ui.Windows;

/// <summary>
/// Выставляет клетки юнитов и их графику (<a href="01_windows.md">windows</a>).
/// </summary>
public static class UnitCellsView
{
    /// <summary>
    /// Archive prefix of the high-level icon, e.g. mark 2 gives Battle:FIHIGHLEVEL2.
    /// </summary>
    private const string Archive = "Battle";

    /// <summary>
    /// Red used to tint wounded portraits.
    /// </summary>
    private static readonly UiColor Wounded = new(255, 0, 0);

    /// <summary>Состав группы строкой из `.`, `0`, `b`, `x` – для журнала.</summary>
    public static string Line(WindowContext c, string groupId)
    {
        ArgumentNullException.ThrowIfNull(c);
        // An empty group id or an unknown group yields the dashed placeholder instead of six cell
        // marks.
        var cells = groupId.Length == 0 ? null : c.Session.GroupCells(groupId);
        // Per cell: empty gives '.', a known unit at 0 HP or less gives '0', a unit that also
        // holds its paired cell gives 'b', anything else gives 'x'.
        return cells == null ? "------"
            : new string(cells.Cells.Select((id, p) => id.Length == 0 ? '.'
                : c.Map.Units.TryGetValue(id, out var u) && u.Hp <= 0 ? '0'
                : string.Equals(cells.Cells[GroupArrange.Pair(p)], id, StringComparison.OrdinalIgnoreCase) ? 'b' : 'x')
                .ToArray());
    }

    /// <summary>Рисует набор.</summary>
    public static void Render(UiScreenState ui, string group, UnitCells? cells, WindowContext c, string owner, bool mirrored = false)
    {
        ArgumentNullException.ThrowIfNull(ui);
        ArgumentNullException.ThrowIfNull(c);
        // Clearing first removes the graphics of units that moved or left, and a null set stays
        // empty.
        for (var p = 0; p < 6; p++)
            Clear(ui, group, p.ToString(CultureInfo.InvariantCulture), UnitGroupLayout.CellImage(group, p),
                UnitGroupLayout.CellText(group, p));
        for (var pair = 0; pair < 3; pair++)
        {
            Clear(ui, group, $"B{pair}", UnitGroupLayout.BigImage(group, pair), UnitGroupLayout.BigText(group, pair));
            ui.SetImage(UnitGroupLayout.BigSplit(group, pair), null);
        }

        if (cells == null) return;
        foreach (var id in cells.Units)
        {
            var p = cells.PositionOf(id);
            // Units with no cell, or not on the map, are skipped.
            if (p < 0 || !c.Map.Units.TryGetValue(id, out var unit)) continue;
            // The pair index is p / 2, so a big unit at position 3 draws into B1.
            var big = string.Equals(cells.Cells[GroupArrange.Pair(p)], id, StringComparison.OrdinalIgnoreCase);
            var key = big ? $"B{p / 2}" : p.ToString(CultureInfo.InvariantCulture);
            var max = c.Session.HpMax(unit);
            var portrait = Portrait(c, unit, max, big);
            ui.SetImage(big ? UnitGroupLayout.BigImage(group, p / 2) : UnitGroupLayout.CellImage(group, p),
                mirrored ? UiFrameRef.Mirrored(portrait) : portrait);
            // Negative HP is shown as 0.
            ui.SetText(big ? UnitGroupLayout.BigText(group, p / 2) : UnitGroupLayout.CellText(group, p),
                UiTemplate.Fill(c.Text("X005TA0757"), ("HP", Math.Max(0, unit.Hp)), ("HPMAX", max)));
            if (big) ui.SetImage(UnitGroupLayout.BigSplit(group, p / 2), "SPLITLRG");
            // Dead units get no status icons.
            if (unit.Hp <= 0) continue;
            ui.SetImage(UnitGroupLayout.Icon(group, key, "UPG"),
                ReadyToUpgrade(c, unit, owner) ? "Battle:FIUPGRADE" : null);
            var high = HighLevel(c, unit);
            ui.SetImage(UnitGroupLayout.Icon(group, key, "HIGH"), high > 0 ? $"{Archive}:FIHIGHLEVEL{high}" : null);
            // Potion and spell icons show when any of the unit's modifiers falls in the matching
            // rule-book set.
            var sets = BattleMarkSets.Of(c.Session.RequireBook());
            ui.SetImage(UnitGroupLayout.Icon(group, key, "POT"),
                unit.Modifiers.Any(sets.Potion.Contains) ? "Battle:FIPOTIONBOOST" : null);
            ui.SetImage(UnitGroupLayout.Icon(group, key, "BST"),
                unit.Modifiers.Any(sets.SpellBoost.Contains) ? "Battle:FIISOSPELLBOOST" : null);
            ui.SetImage(UnitGroupLayout.Icon(group, key, "LOW"),
                unit.Modifiers.Any(sets.SpellLower.Contains) ? "Battle:FIISOSPELLLOWER" : null);
        }
    }

    /// <summary>
    /// Каркасы клеток набора: вмятина `drag_*` там, куда юнит можно положить,
    /// и подсветка там, куда отпустили.
    /// </summary>
    /// <param name="state">Состояние каждой позиции, 0..5.</param>
    public static void Frames(UiScreenState ui, string group, UnitCells? cells, Func<int, DropFrame>? state)
    {
        ArgumentNullException.ThrowIfNull(ui);
        for (var pair = 0; pair < 3; pair++)
        {
            var p = pair * 2;
            // A pair gets one big frame only when its first cell is filled and the second holds
            // the same id; the big frame's state comes from the pair's first position.
            var big = cells != null
                && cells.Cells[p].Length > 0
                && string.Equals(cells.Cells[p + 1], cells.Cells[p], StringComparison.OrdinalIgnoreCase);
            Frame(ui, UnitGroupLayout.BigDropImage(group, pair), big && state != null ? DropFrames.Image(state(p), true) : null);
            // Small frames need a pair that is not big, a set and a state callback; otherwise they
            // are cleared.
            for (var q = p; q < p + 2; q++)
                Frame(ui, UnitGroupLayout.DropImage(group, q),
                    !big && cells != null && state != null ? DropFrames.Image(state(q), false) : null);
        }
    }

    private static void Frame(UiScreenState ui, string id, string? frame)
    {
        // Null clears the element; a frame name is centered in it.
        if (frame == null) ui.SetImage(id, null);
        else ui.SetImage(id, frame, UiImageAlign.Center);
    }

    /// <summary>Портрет юнита на своём месте: маска мёртвого, красный оттенок раненого.</summary>
    public static string Portrait(WindowContext c, MapUnit unit, int max, bool big)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(unit);
        var small = c.Faces.Small(unit.TypeId);
        // The mask size follows the cell size.
        if (unit.Hp <= 0) return UiFrameRef.Masked(small, big ? "MASKDEADL" : "MASKDEADS");
        // The health percent sets the tint level, e.g. 30 of 120 HP gives 25; the max > 0 test
        // avoids a division by zero, and full health keeps the plain face.
        return max > 0 && unit.Hp < max ? UiFrameRef.Tinted(small, Wounded, unit.Hp * 100 / max) : small;
    }

    /// <summary>Высокий уровень юнита: 0..3 по тому, насколько уровень выше уровня типа.</summary>
    public static int HighLevel(WindowContext c, MapUnit unit)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(unit);
        if (!c.Session.RequireBook().Rules.Units.TryGetValue(unit.TypeId, out var type)) return 0;
        // One is added when the type's base level is 1: a base of 1 at level 5 gives delta 5 and
        // mark 1. Unknown types give 0.
        var delta = unit.Level - type.Level + (type.Level == 1 ? 1 : 0);
        return delta < 5 ? 0 : delta < 10 ? 1 : delta < 15 ? 2 : 3;
    }

    /// <summary>Метки юнита в бою: упёрся в предел опыта и высокий уровень.</summary>
    public static (bool Upgrade, int High) BattleLevelMarks(WindowContext c, string unitId)
    {
        ArgumentNullException.ThrowIfNull(c);
        if (!c.Map.Units.TryGetValue(unitId, out var unit)) return (false, 0);
        // The owner is the stack holding the unit, else the site it guards; with no owner the
        // upgrade mark is off.
        var owner = c.Map.Stacks.Values.FirstOrDefault(s => s.UnitIds.Contains(unitId, StringComparer.OrdinalIgnoreCase))?.Owner
            ?? c.Map.Sites.FirstOrDefault(f => f.Guards.Contains(unitId, StringComparer.OrdinalIgnoreCase))?.Owner ?? "";
        return (owner.Length > 0 && ReadyToUpgrade(c, unit, owner), HighLevel(c, unit));
    }

    /// <summary>
    /// Опыта до следующего уровня осталось меньше двух, преемник есть, но ни
    /// для одного преемника у хозяина не построено нужное здание.
    /// </summary>
    public static bool ReadyToUpgrade(WindowContext c, MapUnit unit, string owner)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(unit);
        var book = c.Session.RequireBook();
        var need = book.XpNextOf(unit.TypeId, unit.Level);
        // XP must be within one of a positive threshold: with need 100, XP 99 passes and 98 fails.
        if (need <= 0 || unit.Xp < need - 1) return false;
        var successors = UnitUpgrade.Successors(book.Rules.Units, unit.TypeId, unit.Level);
        // With no successors or an unknown owner there is no mark.
        if (successors.Count == 0 || !c.Map.Players.TryGetValue(owner, out var player)) return false;
        var built = player.Buildings.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Any successor with no required building, or with a building the owner has built, clears
        // the mark.
        return !successors.Any(s =>
        {
            var building = book.UpgradeBuilding.GetValueOrDefault(s.Id, "");
            return building.Length == 0 || built.Contains(building);
        });
    }

    /// <summary>
    /// Also clears every icon kind for the key.
    /// </summary>
    private static void Clear(UiScreenState ui, string group, string key, string image, string text)
    {
        ui.SetImage(image, null);
        ui.SetText(text, "");
        foreach (var kind in UnitGroupLayout.IconKinds) ui.SetImage(UnitGroupLayout.Icon(group, key, kind), null);
    }
}
