/*
 * Reads lookup tables from DBF files in a globals directory. Two of them become ID-to-text maps
 * through the shared Names helper. The third groups GLabi.dbf rows into a map from unit model to
 * that model's ability ids. GameTables.Read supplies the rows in each case.
 */
using System.IO;
using D2.Data.Dbf;

namespace D2.Data.Magic;

/// <summary>Колонки <c>LmagItm</c> (категории предметов) и <c>LleadA</c> (способности лидера).</summary>
public static class EquipLoader
{
    public static IReadOnlyDictionary<int, string> LoadItemCategories(string globalsDir) => Names(globalsDir, "LmagItm.dbf");

    public static IReadOnlyDictionary<int, string> LoadAbilityNames(string globalsDir) => Names(globalsDir, "LleadA.dbf");

    /// <summary>«Природные» способности: <c>GLabi.dbf</c> по модели, UNIT_ID → id из LleadA.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<int>> LoadInnateAbilities(string globalsDir)
    {
        var byModel = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        foreach (DbfRow row in GameTables.Read(globalsDir, "GLabi.dbf").Rows)
        {
            string model = row.GetString("UNIT_ID");
            // Rows with an empty UNIT_ID belong to no model and are skipped.
            if (model.Length == 0)
            {
                continue;
            }

            // Models compare case-insensitively, so rows for "abc" and "ABC" share one list.
            // Repeated ability ids are kept in row order.
            if (!byModel.TryGetValue(model, out List<int>? list))
            {
                byModel[model] = list = [];
            }

            list.Add(row.GetInt("L_ABILITY"));
        }

        // Copies into a fresh dictionary with the same case-insensitive comparer, exposing each
        // list as IReadOnlyList.
        return byModel.ToDictionary(p => p.Key, p => (IReadOnlyList<int>)p.Value, StringComparer.OrdinalIgnoreCase);
    }

    private static IReadOnlyDictionary<int, string> Names(string globalsDir, string file)
    {
        var table = new Dictionary<int, string>();
        foreach (DbfRow row in GameTables.Read(globalsDir, file).Rows)
        {
            // A repeated ID aborts the load with InvalidDataException rather than silently keeping
            // one of the texts.
            if (!table.TryAdd(row.GetInt("ID"), row.GetString("TEXT")))
            {
                throw new InvalidDataException($"{file}: ID {row.GetInt("ID")} встречается дважды");
            }
        }

        return table;
    }
}
