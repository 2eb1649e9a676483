/*
 * Builds the modifier tables from the unpacked DBF files in one pass per table. First the
 * Gmodif.dbf header keys are collected case-insensitively. Then each GmodifL.dbf element is
 * validated and either grouped under its header or set aside as an orphan. Every header then
 * becomes a Modifier, and the leader-upgrade and lord tables are loaded separately and bundled
 * into one ModifierTables.
 */
using D2.Data.Dbf;
using D2.Rules.Units;

namespace D2.Data.Battle;

/// <summary>
/// Чтение таблиц модификаторов из уже распакованного <c>dirs/dats/</c>: заголовки <c>Gmodif.dbf</c>,
/// элементы <c>GmodifL.dbf</c>, сборки лидеров <c>GleaUpg.dbf</c> и лорды <c>Glord.dbf</c>.
/// Строка <c>GmodifL.dbf</c>, чьего <c>BELONGS_TO</c> нет в <c>Gmodif.dbf</c>, попадает в сироты;
/// дубликат ключа — ошибка данных.
/// </summary>
public static class ModifierLoader
{
    public static ModifierTables Load(string globalsDir)
    {
        // Header keys decide which element rows are orphans, so this set must be complete before
        // GmodifL.dbf is read.
        HashSet<string> headers = new(StringComparer.OrdinalIgnoreCase);

        foreach (var row in GameTables.Read(globalsDir, "Gmodif.dbf").Rows)
        {
            string key = row.GetString("MODIF_ID");
            // Add returns false on a repeat ignoring case, so "AB" after "ab" is rejected as a
            // duplicate.
            if (!headers.Add(key))
            {
                string dup = $"Gmodif.dbf: MODIF_ID \"{key}\" встречается дважды";
                throw new InvalidDataException(dup);
            }
        }

        var children = new Dictionary<string, List<ModifierElement>>(StringComparer.OrdinalIgnoreCase);
        var orphans = new List<OrphanElement>();

        foreach (var row in GameTables.Read(globalsDir, "GmodifL.dbf").Rows)
        {
            string belongsTo = row.GetString("BELONGS_TO");
            // The element is parsed before the orphan check, so an orphan row with an invalid TYPE
            // still aborts loading.
            ModifierElement element = ReadElement(row);

            if (!headers.Contains(belongsTo))
            {
                orphans.Add(new OrphanElement(belongsTo, element));
                continue;
            }

            // The list is created only when a header's first element arrives, and later rows
            // append to it in file order.
            if (!children.TryGetValue(belongsTo, out List<ModifierElement>? list))
                children[belongsTo] = list = [];
            list.Add(element);
        }

        var modifiers = new Dictionary<string, Modifier>(StringComparer.OrdinalIgnoreCase);
        // Iterating the headers rather than the children gives every header a Modifier, with an
        // empty element list if no row belongs to it.
        foreach (string key in headers)
        {
            modifiers[key] = new Modifier(key,
                children.TryGetValue(key, out List<ModifierElement>? list) ? list : []);
        }

        return new ModifierTables(modifiers, orphans, LoadLeaderUpgrades(globalsDir), LoadLords(globalsDir));
    }

    /// <summary>
    /// Сборки лидеров из <c>GleaUpg.dbf</c>: юнит, модификатор, минимальный уровень и приоритет.
    /// </summary>
    public static IReadOnlyList<LeaderUpgrade> LoadLeaderUpgrades(string globalsDir)
    {
        var rows = GameTables.Read(globalsDir, "GleaUpg.dbf").Rows;
        // Rows keep file order, with no duplicate or existence check on BELONGS_TO or MODIF_ID.
        return rows.Select(r => new LeaderUpgrade(
            r.GetString("BELONGS_TO"),
            RulesLoader.Ref(r.GetString("MODIF_ID")),
            r.GetInt("MIN_LEVEL"),
            r.GetInt("PRIORITY"))).ToList();
    }

    /// <summary>
    /// Лорды из <c>Glord.dbf</c>. Ключ — <c>LORD_ID</c>; дубликат ключа — ошибка данных.
    /// </summary>
    public static IReadOnlyDictionary<string, Lord> LoadLords(string globalsDir)
    {
        var dict = new Dictionary<string, Lord>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in GameTables.Read(globalsDir, "Glord.dbf").Rows)
        {
            string id = row.GetString("LORD_ID");
            // The Lord is built before TryAdd, and a repeated LORD_ID in any letter case fails
            // instead of overwriting the first entry.
            if (!dict.TryAdd(id, new Lord(id, row.GetString("RACE_ID"), row.GetInt("CATEGORY"),
                row.GetString("NAME_TXT"), row.GetString("DESC_TXT"))))
            {
                throw new InvalidDataException($"Glord.dbf: LORD_ID \"{id}\" встречается дважды");
            }
        }

        return dict;
    }

    private static ModifierElement ReadElement(DbfRow r)
    {
        int type = r.GetInt("TYPE");
        string child = r.GetString("BELONGS_TO");

        // An integer that is not a ModifierElementType member is rejected here, before the special
        // cases below.
        if (!Enum.IsDefined(typeof(ModifierElementType), type))
        {
            string unknown = $"GmodifL.dbf: строка \"{child}\" несёт TYPE {type}, которого нет в Globals/LmodifE.dbf";
            throw new InvalidDataException(unknown);
        }

        // Zero passes the enum check above, so it needs its own rejection.
        if (type == 0)
        {
            // TYPE 0 (L_QTY_TARGET) не читает ни один класс модификатора.
            string unreadable = $"GmodifL.dbf: строка \"{child}\" несёт TYPE 0 (L_QTY_TARGET) — "
                + "его не читает ни один класс модификатора, движок отказывает «DB: Error loading "
                + "modifier. Invalid type '0' in table 'GmodifL'» (0x5a918e)";
            throw new InvalidDataException(unreadable);
        }

        if (type == (int)ModifierElementType.Immunityclass)
        {
            // Класс иммунитета берётся из IMMUNITYC, уровень — из IMMUNECATC.
            int? immunityClass = r.Has("IMMUNITYC") ? Optional(r, "IMMUNITYC") : null;
            // Has guards against the column being absent from the table, and Optional turns an
            // empty field into null, so either case leaves the value null and fails below.
            int? immuneCategory = r.Has("IMMUNECATC") ? Optional(r, "IMMUNECATC") : null;

            if (immunityClass is null || immuneCategory is null)
            {
                string missing = $"GmodifL.dbf: строка \"{child}\" TYPE 14 (Immunityclass) без IMMUNITYC/IMMUNECATC — "
                    + "класс и уровень движок читает только из них (0x5a3e61)";
                throw new InvalidDataException(missing);
            }

            // Only the two immunity values are kept for this type, and the percent, number,
            // ability and move slots stay null.
            return new ModifierElement(
                ModifierElementType.Immunityclass,
                null,
                null,
                null,
                immunityClass,
                immuneCategory,
                null);
        }

        // Every other type reads all six optional columns, and an empty field becomes null rather
        // than zero.
        return new ModifierElement(
            (ModifierElementType)type,
            ModifierLoader.Optional(r, "PERCENT"),
            ModifierLoader.Optional(r, "NUMBER"),
            ModifierLoader.Optional(r, "ABILITY"),
            ModifierLoader.Optional(r, "IMMUNITY"),
            ModifierLoader.Optional(r, "IMMUNECAT"),
            ModifierLoader.Optional(r, "MOVE"));
    }

    /// <summary>
    /// Значение колонки как <c>int?</c>: <c>null</c>, если поле пусто.
    /// </summary>
    internal static int? Optional(DbfRow r, string column) => r[column] is null ? null : r.GetInt(column);
}
