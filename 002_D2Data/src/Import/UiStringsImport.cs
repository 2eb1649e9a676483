using D2.Data.Dbf;

namespace D2.Data.Import;

/// <summary>
/// Строки интерфейса из текстовых таблиц игры: каждая <c>Globals/T*.dbf</c> с колонками
/// <c>TXT_ID</c> и <c>TEXT</c> (Tglobal.dbf и ей подобные) даёт пары «id текста → текст».
/// </summary>
public static class UiStringsImport
{
    public const string IdColumn = "TXT_ID";
    public const string TextColumn = "TEXT";

    /// <summary>
    /// Text id → text over the folders in order: a later folder (the localisation layer) replaces
    /// the texts it has and keeps the rest. Within a folder the tables are read in ordinal name
    /// order; tables without the two columns (names, AI messages) are skipped, and so are rows with
    /// an empty id.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Read(IReadOnlyList<string> dirs)
    {
        ArgumentNullException.ThrowIfNull(dirs);
        var strings = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var dir in dirs)
        {
            var globals = Path.Combine(dir, "Globals");
            if (!Directory.Exists(globals))
                throw new DirectoryNotFoundException($"нет {globals}");
            var tables = Directory.GetFiles(globals, "*.dbf")
                .Where(p => Path.GetFileName(p).StartsWith('T') || Path.GetFileName(p).StartsWith('t'))
                .Order(StringComparer.Ordinal);
            foreach (var path in tables)
            {
                var table = DbfTable.Read(path);
                if (!table.Fields.Any(f => f.Name.Equals(IdColumn, StringComparison.OrdinalIgnoreCase))
                    || !table.Fields.Any(f => f.Name.Equals(TextColumn, StringComparison.OrdinalIgnoreCase)))
                    continue;
                foreach (var row in table.Rows)
                {
                    var id = row.GetString(IdColumn).ToUpperInvariant();
                    if (id.Length > 0) strings[id] = row.GetString(TextColumn);
                }
            }
        }
        return strings;
    }

    /// <summary>Есть ли в папке слой с текстами: то же условие, что <see cref="GameImporter.IsL10nDir"/>.</summary>
    public static bool IsAvailable(string dir) => GameImporter.IsL10nDir(dir);
}
