// Stand-in generator for the original game's installed folder: dBase III tables (cp1251).
using System.Text;

namespace GameFolder;

/// <summary>One dBase III table: columns "NAME:C10 LEVEL:N3 SEX_M:L1", rows "NAME=x|LEVEL=2"; unset fields stay blank.</summary>
internal sealed class Dbf
{
    private readonly List<(string Name, char Type, int Length)> _fields = [];
    private readonly List<Dictionary<string, string>> _rows = [];

    public Dbf(string columns)
    {
        foreach (var c in columns.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var (name, spec) = (c[..c.IndexOf(':')], c[(c.IndexOf(':') + 1)..]);
            _fields.Add((name, spec[0], int.Parse(spec[1..])));
        }
    }

    /// <summary>A table of text columns (name and width) holding the given rows.</summary>
    public static Dbf Of(IEnumerable<(string Name, int Width)> columns, IEnumerable<Dictionary<string, string>> rows)
    {
        var t = new Dbf(string.Join(' ', columns.Select(c => $"{c.Name}:C{Math.Max(1, c.Width)}")));
        t._rows.AddRange(rows);
        return t;
    }

    public Dbf Row(string values)
    {
        var row = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in values.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            var at = pair.IndexOf('=');
            var name = pair[..at];
            if (!_fields.Any(f => f.Name == name)) throw new ArgumentException("нет колонки " + name);
            row[name] = pair[(at + 1)..];
        }
        _rows.Add(row);
        return this;
    }

    public byte[] Bytes()
    {
        var enc = Encoding.GetEncoding(1251);
        int width = 1 + _fields.Sum(f => f.Length), header = 32 + 32 * _fields.Count + 1;
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // The last-update date is written as fixed bytes here, not the day the table is built,
        // which is the date dBase tools stamp.
        w.Write((byte)3); w.Write((byte)126); w.Write((byte)1); w.Write((byte)1);
        w.Write(_rows.Count); w.Write((ushort)header); w.Write((ushort)width);
        w.Write(new byte[17]); w.Write((byte)0xC9); w.Write(new byte[2]);
        foreach (var (name, type, length) in _fields)
        {
            var n = new byte[11];
            Encoding.ASCII.GetBytes(name).CopyTo(n, 0);
            // Every column is declared with zero decimal places, numeric ones included, whereas
            // dBase lets a numeric column set its own count of decimals.
            w.Write(n); w.Write((byte)type); w.Write(0); w.Write((byte)length); w.Write((byte)0); w.Write(new byte[14]);
        }
        w.Write((byte)0x0D);
        foreach (var row in _rows)
        {
            w.Write((byte)' ');
            foreach (var (name, type, length) in _fields)
            {
                var v = row.GetValueOrDefault(name, "");
                if (v.Length > length) throw new ArgumentException($"{name}: «{v}» длиннее {length}");
                w.Write(enc.GetBytes(type == 'N' ? v.PadLeft(length) : v.PadRight(length)));
            }
        }
        w.Write((byte)0x1A);
        return ms.ToArray();
    }
}
