/*
 * Chooses which thief window opens against a target and loads the texts for thief actions. For
 * decides from session queries. Unsuitable or invisible targets get no window. A target that is
 * incorruptible, or that leaves no actions, gets a no-actions window; otherwise the actions window
 * opens. ThiefTexts reads the action table once and maps each category to the name and description
 * of its first row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using D2.Data.Dbf;
using D2.Rules.Map;
using D2.Data.Menu;

namespace D2.Data.Ui.Windows;

/// <summary>
/// Gaction.dbf (действия вора): по CATEGORY — NAME_TXT и DESC_TXT первой строки.
/// </summary>
public sealed record ThiefTexts(
    IReadOnlyDictionary<int, (string Name, string Description)> Actions)
{
    public static ThiefTexts Load(string rulesDir)
    {
        DbfTable table = GameTables.Read(rulesDir, "Gaction.dbf");
        // Rows are grouped by CATEGORY; when a category has several rows, only the first supplies
        // the texts.
        return new ThiefTexts(table.Rows.GroupBy(r => r.GetInt("CATEGORY"))
            .ToDictionary(
                g => g.Key,
                g =>
                {
                    DbfRow[] rows = [.. g];
                    return (rows[0].GetString("NAME_TXT"), rows[0].GetString("DESC_TXT"));
                }));
    }

    // Картинка действия в ресурсах (gfx:), большая — с суффиксом _BIG.
    public static string Picture(ThiefAction action, bool big) =>
        $"gfx:Thief/G000NA{(int)action:0000}{(big ? "_BIG" : "")}";

    public const string FailurePicture = "gfx:Thief/G000NA9999_BIG";
}

/// <summary>Выбор окна вора для цели.</summary>
public static class ThiefWindows
{
    /// <summary>Что откроется, или null (цель не годится для вора или невидима).</summary>
    public static UiOpen? For(WindowContext c, string stackId, string targetId, ThiefTexts texts)
    {
        ArgumentNullException.ThrowIfNull(c);
        if (c.Session.ThiefKindOf(targetId) == null || c.Session.IsInvisible(targetId))
        { return null; }

        // Incorruptibility is checked before the action count, so such targets always get the
        // hanged variant.
        if (c.Session.ThiefIncorruptible(stackId, targetId))
        { return new UiOpen(ThiefNoActionsLogic.Screen,
            new ThiefNoActionsLogic(c, stackId, targetId, hanged: true)); }
        return c.Session.ThiefActions(stackId, targetId).Count == 0
            ? new UiOpen(ThiefNoActionsLogic.Screen,
                new ThiefNoActionsLogic(c, stackId, targetId, hanged: false))
            : new UiOpen(ThiefActionsLogic.Screen,
                new ThiefActionsLogic(c, stackId, targetId, texts));
    }

    public static bool IsThief(WindowContext c, string stackId)
    {
        // False for a null context, an unknown stack or leader, or a leader with no hit points
        // left.
        if (c is null || !c.Map.Stacks.TryGetValue(stackId, out MapStack stack)
            || !c.Map.Units.TryGetValue(stack.LeaderId, out MapUnit leader) || leader.Hp <= 0)
        { return false; }
        return c.Session.RequireBook().LeaderCategoryOf(leader.TypeId) == Thieves.LeaderCategory;
    }
}
