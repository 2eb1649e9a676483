/*
 * Loads lookup tables from rule DBF files in a directory, each keyed case-insensitively. The unit
 * table is read once and reused for descriptions, races, enroll buildings, sexes, abilities and
 * life times.
 */
using D2.Data.Dbf;

namespace D2.Data.Ui.Windows;

public sealed record RulesTexts(
    IReadOnlyDictionary<string, string> UnitDescs,
    IReadOnlyDictionary<string, string> RaceNames,
    IReadOnlyDictionary<string, string> UnitRaces,
    IReadOnlyDictionary<string, string> BuildingNames,
    IReadOnlyDictionary<string, string> AttackNames,
    IReadOnlyDictionary<string, string> EnrollBuildings,
    IReadOnlyDictionary<string, string> UnitSexes)
{
    /// <summary>
    /// This defaults to an empty table when the record is built directly rather than through Load.
    /// </summary>
    public IReadOnlyDictionary<string, string> UnitAbilities { get; init; } =
        new Dictionary<string, string>();

    public IReadOnlyDictionary<string, int> UnitLifeTimes { get; init; } =
        new Dictionary<string, int>();

    /// <summary>
    /// ENROLL_B entries are kept only when they are non-empty and not "G000000000". Sex maps a true
    /// SEX_M to "T" and anything else to "F". That ToDictionary throws on a repeated unit id, while
    /// Map and the life-time grouping keep the first row.
    /// </summary>
    public static RulesTexts Load(string rulesDir)
    {
        var units = GameTables.Read(rulesDir, "Gunits.dbf").Rows;
        return new RulesTexts(
            Map(units, "UNIT_ID", "DESC_TXT"),
            Map(GameTables.Read(rulesDir, "Grace.dbf").Rows, "RACE_ID", "NAME_TXT"),
            Map(units, "UNIT_ID", "RACE_ID"),
            Map(GameTables.Read(rulesDir, "Gbuild.dbf").Rows, "BUILD_ID", "NAME_TXT"),
            Map(GameTables.Read(rulesDir, "Gattacks.dbf").Rows, "ATT_ID", "NAME_TXT"),
            Map(units.Where(r =>
                    (r.GetString("ENROLL_B")?.Length ?? 0) > 0 &&
                    !r.GetString("ENROLL_B")!.Equals("G000000000", StringComparison.OrdinalIgnoreCase)),
                "UNIT_ID", "ENROLL_B"),
            units.ToDictionary(r => r.GetString("UNIT_ID")!,
                r => r.GetBool("SEX_M") ? "T" : "F",
                StringComparer.OrdinalIgnoreCase)) with
        {
            UnitAbilities = Map(units, "UNIT_ID", "ABIL_TXT"),
            UnitLifeTimes = units.GroupBy(r => r.GetString("UNIT_ID")!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().GetInt("LIFE_TIME"), StringComparer.OrdinalIgnoreCase)
        };
    }

    private static Dictionary<string, string> Map(IEnumerable<DbfRow> rows, string key, string value)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first row for each key and ignores later duplicates. The null-forgiving
        // operators assume both columns are present.
        foreach (var row in rows)
            result.TryAdd(row.GetString(key)!, row.GetString(value)!);
        return result;
    }
}
