/*
 * Loads rule tables from a directory, preferring a JSON copy named after the table over the game's
 * own .dbf, and writes that JSON copy. File names are matched without regard to case, and the
 * exact path is tried first. ToJson puts each field descriptor and each row on a line of its own
 * as compact JSON. FromJson reads that layout back through the DbfTable constructor. It types
 * numbers by the field's decimals, the same way the .dbf parser does, so both sources give the
 * same value kinds.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace D2.Data.Dbf;

/// <summary>
/// Таблицы правил: JSON-копия импорта (<c>&lt;имя&gt;.json</c>, см. <see cref="ToJson"/>),
/// а без неё — сам <c>.dbf</c> игры; имя файла сравнивается без учёта регистра.
/// </summary>
public static class GameTables
{
    private const string JsonExt = ".json";

    private static readonly JsonWriterOptions Compact = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Таблица <paramref name="file"/> (например <c>Gunits.dbf</c>) из каталога
    /// <paramref name="dir"/>: сначала <c>Gunits.json</c>, потом <c>Gunits.dbf</c>.</summary>
    public static DbfTable Read(string dir, string file)
    {
        ArgumentNullException.ThrowIfNull(dir);
        ArgumentNullException.ThrowIfNull(file);
        // The JSON name replaces the extension, so "Gunits.dbf" looks for "Gunits.json". When both
        // files exist, the JSON copy wins and the .dbf is not read.
        if (Find(dir, Path.GetFileNameWithoutExtension(file) + JsonExt) is { } json)
            return FromJson(File.ReadAllText(json), json);
        if (Find(dir, file) is { } dbf)
            return DbfTable.Read(dbf);
        throw new FileNotFoundException($"нет таблицы {file} в {dir}", Path.Combine(dir, file));
    }

    /// <summary>Есть ли таблица — JSON-копия или сам <c>.dbf</c>.</summary>
    public static bool Has(string dir, string file)
    {
        ArgumentNullException.ThrowIfNull(dir);
        ArgumentNullException.ThrowIfNull(file);
        // Checks the same two candidates Read tries, but without opening either file.
        return Find(dir, Path.GetFileNameWithoutExtension(file) + JsonExt) is not null || Find(dir, file) is not null;
    }

    /// <summary>
    /// JSON-копия таблицы: поля (имя, тип, ширина, знаки) и строки массивами значений в порядке
    /// полей, по строке на запись. <see cref="Read"/> читает её обратно в ту же таблицу.
    /// </summary>
    public static string ToJson(DbfTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        var sb = new StringBuilder();
        // The outer braces and brackets are written by hand so each field and row stays on one
        // line. A comma follows every entry but the last.
        sb.Append("{\n  \"Fields\": [\n");
        for (var i = 0; i < table.Fields.Count; i++)
        {
            var f = table.Fields[i];
            sb.Append("    ").Append(Line(w =>
            {
                w.WriteStartObject();
                w.WriteString("Name", f.Name);
                w.WriteString("Type", f.Type.ToString());
                w.WriteNumber("Length", f.Length);
                w.WriteNumber("Decimals", f.Decimals);
                w.WriteEndObject();
            })).Append(i + 1 < table.Fields.Count ? ",\n" : "\n");
        }
        sb.Append("  ],\n  \"Rows\": [\n");
        for (var i = 0; i < table.Rows.Count; i++)
        {
            var row = table.Rows[i];
            sb.Append("    ").Append(Line(w =>
            {
                w.WriteStartArray();
                foreach (var value in row.Values)
                {
                    switch (value)
                    {
                        case null: w.WriteNullValue(); break;
                        case string s: w.WriteStringValue(s); break;
                        case bool b: w.WriteBooleanValue(b); break;
                        case long n: w.WriteNumberValue(n); break;
                        case double d: w.WriteNumberValue(d); break;
                        // The DbfTable constructor accepts any object as a value, so a table built
                        // in code can hold types that the JSON form cannot express.
                        default: throw new InvalidDataException($"значение типа {value.GetType().Name} не пишется в JSON");
                    }
                }
                w.WriteEndArray();
            })).Append(i + 1 < table.Rows.Count ? ",\n" : "\n");
        }
        sb.Append("  ]\n}\n");
        return sb.ToString();
    }

    /// <summary>
    /// The writer is disposed inside its own using block, which flushes it before the stream's
    /// bytes are read.
    /// </summary>
    private static string Line(Action<Utf8JsonWriter> write)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, Compact))
            write(w);
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>Таблица из текста <see cref="ToJson"/>; числа получают тип по полю.</summary>
    private static DbfTable FromJson(string text, string path)
    {
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        // The Type property must be a string of exactly one character; the list pattern rejects ""
        // and longer strings.
        var fields = root.GetProperty("Fields").EnumerateArray()
            .Select(f => new DbfField(
                f.GetProperty("Name").GetString() ?? throw new InvalidDataException($"{path}: поле без имени"),
                f.GetProperty("Type").GetString() is [var type] ? type : throw new InvalidDataException($"{path}: тип поля не из одной буквы"),
                f.GetProperty("Length").GetInt32(),
                f.GetProperty("Decimals").GetInt32()))
            .ToList();
        // A value beyond the declared fields gets no field, so a number there becomes double. The
        // DbfTable constructor then rejects the row for its wrong length.
        var rows = root.GetProperty("Rows").EnumerateArray()
            .Select(r => (IReadOnlyList<object?>)[.. r.EnumerateArray().Select((v, i) => Value(v, i < fields.Count ? fields[i] : null, path))])
            .ToList();
        return new DbfTable(fields, rows);
    }

    /// <summary>
    /// A Number becomes long only when its field has zero decimals and the JSON number is integral
    /// and fits. Thus 12 in an N field with Decimals 0 gives 12L, while 12 with Decimals 2, or 1.5
    /// with Decimals 0, gives a double.
    /// </summary>
    private static object? Value(JsonElement v, DbfField? field, string path) => v.ValueKind switch
    {
        JsonValueKind.Null => null,
        JsonValueKind.String => v.GetString(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        // Whole numbers stay long unless the field has decimals, as the .dbf reader gives them.
        JsonValueKind.Number => field is { Decimals: 0 } && v.TryGetInt64(out var n) ? n : (object)v.GetDouble(),
        _ => throw new InvalidDataException($"{path}: значение {v.ValueKind} в строке"),
    };

    /// <summary>Файл каталога с этим именем без учёта регистра, или <c>null</c>.</summary>
    private static string? Find(string dir, string name)
    {
        var exact = Path.Combine(dir, name);
        // An exact match avoids listing the directory.
        if (File.Exists(exact))
            return exact;
        if (!Directory.Exists(dir))
            return null;
        // When several files differ only in case, ordinal order picks the same one each time. For
        // "GUNITS.DBF" and "Gunits.dbf", the uppercase name sorts first.
        return Directory.EnumerateFiles(dir)
            .Where(p => string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.Ordinal)
            .FirstOrDefault();
    }
}
