namespace D2.Data.Ui.Windows;
using D2.Rules.Map;

/// <summary>The leader skills of a stack: their rows with name and description
///  texts, and the card that explains one of them.</summary>
public static class HeroSkills
{
    public static UiOpen Card(WindowContext c, string nameTxt)
        => new("DLG_R_C_LEADERABIL", new LeaderAbilityCardLogic(c, nameTxt));
    /// <summary>
    /// An unknown name text gives null; the lookup ignores case.
    /// </summary>
    public static string? Describe(string nameTxt) => Descs.GetValueOrDefault(nameTxt);

    /// <summary>Ability number, skill id and name text, in the order they are listed.</summary>
    private static readonly (int Count, string Id, string Desc)[] Abilities =
    [
        (7, "ABIL0001", "X005TA0181"), (8, "ABIL0002", "X005TA0182"), (9, "ABIL0003", "X005TA0183"),
        (13, "ABIL0004", "X005TA0359"), (10, "ABIL0006", "X005TA0184"), (3, "ABIL0007", "X005TA0175"),
        (6, "ABIL0008", "X005TA0180"), (14, "ABIL0009", "X005TA0176"), (15, "ABIL0010", "X005TA0177"),
        (16, "ABIL0011", "X005TA0178"),
    ];
    /// <summary>A skill's name text to its description text.</summary>
    private static readonly Dictionary<string, string> Descs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["X005TA0181"] = "X005TA0900", ["X005TA0182"] = "X005TA0901", ["X005TA0183"] = "X005TA0902",
        ["X005TA0184"] = "X005TA0903", ["X005TA0359"] = "X005TA0904", ["X005TA0175"] = "X005TA0905",
        ["X005TA0180"] = "X005TA0906", ["X005TA0176"] = "X005TA0907", ["X005TA0177"] = "X005TA0908",
        ["X005TA0178"] = "X005TA0909", ["X005TA0256"] = "X005TA0910", ["X160TA0017"] = "X160TA0018",
    };

    /// <summary>The skill rows of a stack: its leader abilities, and flying when
    ///  its moves get the plains, forest and water bonus alike.</summary>
    public static IReadOnlyList<(string Name, string Desc)> Rows(WindowContext c, MapStack stack)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(stack);
        MoveOptions? o = c.Session.MoveOptionsOf(stack);
        // A stack flies only with all three bonuses; with no move options it does not.
        return Rows(c.Session.LeaderAbilitiesOf(stack), o != null && o.PlainsBonus && o.ForestBonus && o.WaterBonus);
    }
    public static IReadOnlyList<(string Name, string Desc)> Rows(IEnumerable<int> abilities, bool flies)
    {
        ArgumentNullException.ThrowIfNull(abilities);
        // Repeated numbers count once, and numbers missing from the table are skipped.
        HashSet<int> has = [.. abilities];
        // Rows follow table order, not the order the abilities were given in.
        var rows = Abilities.Where(a => has.Contains(a.Count)).Select(a => (a.Id, a.Desc)).ToList();
        // Flying always comes last; its name text has its own description in Descs.
        if (flies) rows.Add(("ABIL0005", "X005TA0256"));
        return rows;
    }
}
