// Stand-in generator for the original game's installed folder: a saga chapter as the Scens tables (dBase).
namespace GameFolder;

/// <summary>
/// Writes a scenario's objects as the saga tables of <c>Scens</c>: SObjMap lists the objects, each
/// class has its table (a row an object, a column a tag; the list classes a row an entry), a group
/// is a SUGroup row, bytes are six bits a character from '!'. Every column is text.
/// </summary>
internal sealed class Scens(string scen) : IRecords
{
    /// <summary>Each class's table; the list classes' and their key column.</summary>
    private static readonly Dictionary<string, string> Classes = new()
    {
        ["CScenarioInfo"] = "Sinfo", ["CMidgardMapBlock"] = "SMapBlck", ["CMidgardPlan"] = "SMapEl", ["CMidPlayer"] = "Splayer",
        ["CMidSubRace"] = "SSubRace", ["CMidgardMapFog"] = "Sfog", ["CMidDiplomacy"] = "SRel", ["CCapital"] = "SFort",
        ["CMidStack"] = "Sstack", ["CMidUnit"] = "SUnit",
    };
    private static readonly Dictionary<string, string> Lists = new() { ["SMapEl"] = "", ["Sfog"] = "FOG_ID", ["SRel"] = "" };

    private readonly Dictionary<string, List<Dictionary<string, string>>> _tables = [];
    private string? _table, _id;
    private Dictionary<string, string>? _row;

    private Dictionary<string, string> Add(string table, Dictionary<string, string> row)
    {
        row["NO_SCEN"] = scen;
        if (!_tables.TryGetValue(table, out var rows)) _tables[table] = rows = [];
        rows.Add(row);
        return row;
    }

    public void Object(string what, string id, Action body)
    {
        Add("SObjMap", new() { ["OBJ_ID"] = id, ["WHAT"] = $".?AV{what}@@" });
        (_table, _id, _row) = (Classes.GetValueOrDefault(what), id, null);
        body();
    }

    /// <summary>A field of the object's row; in a list class a repeated tag starts the next entry. Counts have no column.</summary>
    public void Str(string tag, string value)
    {
        if (_table is null || tag.Contains('\0')) return;
        if (_row is null || (_row.ContainsKey(tag) && Lists.ContainsKey(_table)))
        {
            _row = Add(_table, []);
            if (Lists.GetValueOrDefault(_table, "") is { Length: > 0 } key) _row[key] = _id!;
        }
        _row[tag] = value;
    }

    public void Int(string tag, int value) => Str(tag, value.ToString());

    public void Bool(string tag, bool value) => Str(tag, value ? "T" : "F");

    public void Bank(string tag, int gold, int mana) => Str(tag, $"G{gold:0000}:R{mana:0000}:Y{mana:0000}:E{mana:0000}:W{mana:0000}");

    public void Position(int x, int y) { Int("POS_X", x); Int("POS_Y", y); }

    public void Group(string id, params (string Unit, int Pos)[] units)
    {
        var row = Add("SUGroup", new() { ["GROUP_ID"] = id });
        for (int i = 0; i < 6; i++)
        {
            row[$"UNIT_{i}"] = i < units.Length ? units[i].Unit : "G000000000";
            row[$"POS_{i}"] = Array.FindIndex(units, u => u.Pos == i).ToString();
        }
    }

    public void Blob(string tag, byte[] bytes)
    {
        var text = new System.Text.StringBuilder();
        for (int bit = 0; bit < bytes.Length * 8; bit += 6)
        {
            int value = 0;
            for (int b = bit; b < bit + 6; b++)
                value = value << 1 | (b < bytes.Length * 8 ? bytes[b / 8] >> (7 - b % 8) & 1 : 0);
            text.Append((char)('!' + value));
        }
        Str(tag, text.ToString());
    }

    /// <summary>The tables, each column as wide as its longest value.</summary>
    public IEnumerable<(string Table, Dbf Dbf)> Tables() => _tables.Select(t => (t.Key,
        Dbf.Of(t.Value.SelectMany(r => r.Keys).Distinct().Select(c => (c, t.Value.Max(r => r.GetValueOrDefault(c, "").Length))), t.Value)));
}
