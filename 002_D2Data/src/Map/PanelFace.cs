using D2.Data.Gfx;
using D2.Data.Play;
using D2.Data.Ui.Windows;
using D2.Rules.Map;

namespace D2.Data.Map;

/// <summary>Портрет лидера на панели юнита: доля здоровья, маска MASKDEAD* у
/// погибшего (по ширине портрета) и значки группы.</summary>
public sealed record PanelFace(
    string Face, bool Dead, string? Mask, int Percent,
    IReadOnlyList<PanelFaceIcon> Icons)
{
    /// <summary>Портрет отражается по горизонтали (как в панели).</summary>
    public const bool Mirrored = true;
    /// <summary>Ширина узкого портрета; по ней выбирается маска MASKDEADS.</summary>
    public const int SmallWidth = 70;

    /// <summary>Смещение значка усиления чарами.</summary>
    public const int BoostY = 0;
    /// <summary>Смещение значка зелья.</summary>
    public const int PotionY = 28;
    /// <summary>Смещение значка ослабления чарами.</summary>
    public const int LowerY = 56;

    /// <summary>Ключ кэша спрайтов портрета: меняется вместе с его видом.</summary>
    public string Key => $"{Face}|{Mask}|{Percent}|" +
        $"{string.Join(",", Icons.Select(i => i.Name))}";

    /// <summary>Строка отладочного дампа.</summary>
    public string Line => $"отражено={(Mirrored ? 1 : 0)} павший={(Dead ? 1 : 0)} " +
        $"маска={Mask ?? "-"} доля={Percent} " +
        $"значки={(Icons.Count == 0 ? "-" : string.Join(",", Icons.Select(i => i.Name)))}";

    /// <summary>
    /// Returns a portrait for the leader. A dead leader gets Percent 100, so the whole face stays
    /// drawn under the death mask. A max of zero or less also gives 100, which avoids dividing by
    /// zero.
    /// </summary>
    public static PanelFace Of(WindowContext c, MapUnit leader, string face, int faceWidth)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(leader);
        ArgumentNullException.ThrowIfNull(face);
        bool dead = leader.Hp <= 0;
        int max = c.Session.HpMax(leader);
        // For example, Hp 45 of max 60 gives 4500 / 60 = 75. The clamp keeps Hp above max at 100.
        int percent = dead || max <= 0
            ? 100 : Math.Clamp(leader.Hp * 100 / max, 0, 100);
        // Only a width of exactly SmallWidth picks MASKDEADS. Every other width falls to
        // MASKDEADL.
        string? mask = dead ? faceWidth == SmallWidth ? "MASKDEADS" : "MASKDEADL" : null;
        return new PanelFace(face, dead, mask, percent, IconsOf(c, leader));
    }

    /// <summary>Значки группы лидера: усиление и ослабление чарами, зелье и
    /// высокий уровень (<see cref="UnitCellsView.HighLevel"/>).</summary>
    public static IReadOnlyList<PanelFaceIcon> IconsOf(WindowContext c, MapUnit leader)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(leader);
        // The order of icons here (boost, lower, potion, high level) also fixes their order in
        // Key. Reordering the checks therefore changes cache keys.
        var icons = new List<PanelFaceIcon>();
        // Without a book there are no mark sets, so no spell or potion icons are added.
        if (c.Session.Book is { } book)
        {
            var sets = BattleMarkSets.Of(book);
            if (leader.Modifiers.Any(sets.SpellBoost.Contains))
                icons.Add(new PanelFaceIcon("FIISOSPELLBOOST", 0, BoostY, false));
            if (leader.Modifiers.Any(sets.SpellLower.Contains))
                icons.Add(new PanelFaceIcon("FIISOSPELLLOWER", 0, LowerY, false));
            if (leader.Modifiers.Any(sets.Potion.Contains))
                icons.Add(new PanelFaceIcon("FIPOTIONBOOST", 0, PotionY, false));
        }
        // HighLevel is only asked when a book exists. Zero or less adds no icon.
        int high = c.Session.Book is null ? 0 : UnitCellsView.HighLevel(c, leader);
        if (high > 0) icons.Add(new PanelFaceIcon($"FIHIGHLEVEL{high}", 0, 0, true));
        return icons;
    }

    /// <summary>Сколько строк портрета высотой <paramref name="height"/> остаётся
    /// по доле здоровья.</summary>
    public int KeptRows(int height) => height * Percent / 100;
}
