/*
 * Builds a binary scenario image from the DBF rows of the Scens tables. Build writes a fixed
 * header from the Sinfo row, then one block per SObjMap row, whose field layout comes from
 * SagaLayouts by the class cut out of WHAT. Writer walks each layout's operation tree recursively,
 * narrowing the current row through From and ListOf. Values come first from Tscen texts, then from
 * the current row. Fields with neither source are written as zero, false or empty and recorded in
 * the shared Defaulted set. A missing scenario, layout, layout row or switch case throws
 * InvalidDataException, so no partial image is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using D2.Data.Dbf;

namespace D2.Data.Sg;

/// <summary>
/// Сборка <c>.sg</c> из таблиц <c>Scens</c> — DBF-строк, а не полей модели. Раскладка
/// каждого класса задаётся таблицей и её ключом, а недостающее описание превращается в явную
/// ошибку сборки, а не в битый сценарий.
/// </summary>
public static class SagaSg
{
    /// <summary>
    /// Windows-1251 encoding used for text fields, while markers, WHAT and OBJ_ID are written as
    /// ASCII.
    /// </summary>
    private static readonly Encoding Cp1251;

    static SagaSg()
    {
        // On .NET Core, code page 1251 is available only after CodePagesEncodingProvider is
        // registered, so GetEncoding below would fail without this line.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Cp1251 = Encoding.GetEncoding(1251);
    }

    /// <summary>
    /// Поля «класс.маркер», которых в строках не нашлось и которые записаны значением по умолчанию.
    /// </summary>
    public static HashSet<string> Defaulted { get; } = new(StringComparer.Ordinal);

    /// <param name="tables">Таблицы <c>Scens</c> (<see cref="ScensTables"/>).</param>
    /// <param name="scen">Имя сценария, главный ключ.</param>
    public static byte[] Build(ScensTables tables, string scen)
    {
        ArgumentNullException.ThrowIfNull(tables);
        // SingleOrDefault also throws if the scenario has more than one Sinfo row, and zero rows
        // give the explicit error.
        var info = tables.Rows("Sinfo", scen).SingleOrDefault()
                   ?? throw new InvalidDataException($"нет сценария {scen}");
        var objects = tables.Rows("SObjMap", scen);

        var w = new Writer(tables, scen);
        w.Raw(Header(info));
        // The tag uses the first four characters of the scenario name, so a shorter name throws
        // here.
        w.Raw(Encoding.ASCII.GetBytes($"{scen[..4]}OB0000"));
        w.U32(objects.Count);

        foreach (var o in objects)
        {
            var id = o.GetString("OBJ_ID");
            var what = o.GetString("WHAT");
            // Класс инстанса = WHAT за вычетом пяти символов префикса и двух хвостовых.
            var klass = what.Length > 6 ? what[5..^2] : what;
            if (!SagaLayouts.Classes.TryGetValue(klass, out var layout))
                throw new InvalidDataException($"{scen}: нет раскладки класса {what} ({id})");

            w.Raw(Encoding.ASCII.GetBytes("WHAT"));
            // The length prefix counts the terminating zero byte, so "ABC" is written as 4
            // followed by four bytes.
            w.U32(what.Length + 1);
            w.Raw(Encoding.ASCII.GetBytes(what + "\0"));
            w.Raw(Encoding.ASCII.GetBytes("OBJ_ID"));
            w.U32(11);
            // The OBJ_ID value and the BEGOBJECT marker go out in one write, each with its own
            // zero terminator.
            w.Raw(Encoding.ASCII.GetBytes(id + "\0BEGOBJECT\0"));

            // Строка описания свойств класса — из таблицы раскладки по её ключу; у раскладки
            // без таблицы строки нет.
            D2.Data.Dbf.DbfRow? row = null;
            // Matching is case-insensitive and takes the first matching row, so later duplicates
            // are ignored.
            if (layout.Table is not null)
                row = tables.Rows(layout.Table, scen)
                          .FirstOrDefault(r => r.GetString(layout.Key).Equals(id, StringComparison.OrdinalIgnoreCase))
                      ?? throw new InvalidDataException($"{scen}: нет строки {layout.Table}.{layout.Key} = {id}");
            // Each object starts with Seq 0, and only ListOf items change it.
            w.Run(layout.Ops, new Ctx(klass, id, row, 0));

            w.Raw(Encoding.ASCII.GetBytes("ENDOBJECT\0"));
        }
        return w.Bytes();
    }

    /// <summary>Двоичное поле из текста: по шесть бит на символ, начиная с <c>'!'</c>.</summary>
    public static byte[] Decode(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Trailing whitespace is dropped before counting, and the output length is floor(6·n/8).
        // Four characters give three bytes, and five characters also give three bytes, with six
        // bits discarded.
        var s = text.TrimEnd();
        var result = new byte[s.Length * 6 / 8];
        var acc = 0;
        var bits = 0;
        var pos = 0;
        foreach (var ch in s)
        {
            // Each character contributes (ch − 33) mod 64. For '"' then '!', the accumulator is 1
            // and then 64, and after twelve bits the byte 64 >> 4 = 4 is emitted.
            acc = (acc << 6) | ((ch - 33) & 63);
            bits += 6;
            if (bits < 8) continue;
            bits -= 8;
            if (pos < result.Length) result[pos++] = (byte)(acc >> bits);
            // Only the bits not yet emitted stay in the accumulator, so it never holds more than
            // twelve bits.
            acc &= (1 << bits) - 1;
        }
        return result;
    }

    /// <summary>Шапка сценария по строке <c>Sinfo</c>.</summary>
    private static byte[] Header(DbfRow info)
    {
        var ms = new MemoryStream();

        void Raw(byte[] v) => ms.Write(v);
        void U32(int v) => Raw(BitConverter.GetBytes(v));
        void Fixed(string v, int size)
        {
            var b = new byte[size];
            var s = Cp1251.GetBytes(v);
            // At most size−1 bytes are copied, so the last byte stays zero. A 12-byte name in an
            // 11-byte field is cut to 10 bytes plus the terminator.
            Array.Copy(s, b, Math.Min(s.Length, size - 1));
            Raw(b);
        }

        // The numeric constants and zero paddings are written as they stand, and only the listed
        // Sinfo fields vary between scenarios.
        Raw(Encoding.ASCII.GetBytes("D2EESFISIG"));
        Raw(new byte[2]);
        U32(-1);
        U32(2676);
        U32(1);
        U32(35);
        U32(0);
        Fixed(info.GetString("NO_SCEN"), 11);
        Fixed(info.GetString("DESC"), 256);
        Fixed(info.GetString("CREATOR"), 21);
        Raw([1]);
        Fixed(info.GetString("NAME"), 256);
        U32(info.GetInt("MAP_SIZE"));
        U32(info.GetInt("DIFFGAME"));
        U32(info.GetInt("CUR_TURN"));
        U32(0);
        Fixed(info.GetString("CAMPAIGN"), 11);
        U32(info.GetInt("SUGG_LVL"));
        Raw(new byte[1]);
        Fixed("", 256);
        U32(0);
        Raw(new byte[815]);
        U32(0);
        Raw(new byte[1000]);
        U32(0);
        U32(0);
        return ms.ToArray();
    }

    /// <summary>Контекст одного блока сценария: <c>Seq</c> — порядковый номер текста в <c>Tscen</c>.</summary>
    internal sealed record Ctx(string Class, string Id, DbfRow? Row, int Seq);

    /// <summary>Сценарий собирается в <see cref="MemoryStream"/>.</summary>
    internal sealed class Writer(ScensTables tables, string scen)
    {
        private readonly MemoryStream _out = new();
        public byte[] Bytes() => _out.ToArray();

        /// <summary>Байты как есть.</summary>
        public void Raw(byte[] v) => _out.Write(v);
        public void U32(int v) => Raw(BitConverter.GetBytes(v));
        private void Marker(string m) => Raw(Encoding.ASCII.GetBytes(m));

        public void Run(IEnumerable<Op> ops, Ctx c) { foreach (var op in ops) Emit(op, c); }

        private void Emit(Op op, Ctx c)
        {
            // The first matching case wins, so the guarded When must stay before the bare When
            // that swallows false conditions.
            switch (op)
            {
                case Str s: String(s.Marker, StringOf(c, s.Marker, s.Column)); break;
                case Money m:
                {
                    // Строка из пяти частей через «:» дополняется шестой, «B0000».
                    var v = StringOf(c, m.Marker, null);
                    // For example, "a:b:c:d:e" becomes "a:b:c:d:e:B0000". A value with six parts,
                    // or an empty default, is written unchanged.
                    String(m.Marker, v.Split(':').Length == 5 ? v + ":B0000" : v);
                    break;
                }
                case Int i: Marker(i.Marker); U32(IntOf(c, i.Marker, i.Column)); break;
                case Bool b: Marker(b.Marker); Raw([(byte)(BoolOf(c, b.Marker) ? 1 : 0)]); break;
                case Binary b:
                {
                    // Without a current row, the field is written with length 0 and no data.
                    var decoded = Decode(c.Row?.GetString(b.Marker) ?? "");
                    Marker(b.Marker); U32(decoded.Length); Raw(decoded);
                    break;
                }
                case From f:
                {
                    // Одна строка указанной дочерней таблицы: по её полям разворачивается блок ниже.
                    var child = tables.Rows(f.Table, scen).FirstOrDefault(r => r.GetString(f.Key).Equals(c.Id, StringComparison.OrdinalIgnoreCase));
                    // If no child row matches, Row becomes null, and every field under it falls
                    // back to its default and is recorded in Defaulted.
                    Run(f.Ops, c with { Row = child });
                    break;
                }
                case ListOf l:
                {
                    var rows = ListRows(l, c);
                    // Without its own count marker, the list is preceded by the object id as its
                    // marker.
                    if (l.CountMarker is null) { Marker(c.Id); U32(rows.Count); }
                    else { Marker(l.CountMarker); U32(rows.Count); }
                    // An item row with a NUM column sets Seq for the POPUP_TXT lookup in its
                    // subtree; otherwise the outer Seq is kept.
                    foreach (var r in rows) Run(l.Item, c with { Row = r, Seq = Has(r, "NUM") ? r.GetInt("NUM") : c.Seq });
                    break;
                }
                case Count n: Marker(c.Id); U32(n.Value(tables, scen, c)); break;
                case When w when w.Condition(c): Run(w.Ops, c); break;
                case When: break;
                case Switch s:
                {
                    var v = IntOf(c, s.Marker, null);
                    Marker(s.Marker); U32(v);
                    if (s.Then is not null) Run(s.Then, c);
                    // The Then ops are written before the case is looked up, so an unknown value
                    // throws after partial output, which Build discards by letting the exception
                    // propagate.
                    if (!s.Cases.TryGetValue(v, out var ops))
                        throw new InvalidDataException($"{c.Id}: {s.Marker} {v} нет в раскладке");
                    Run(ops, c);
                    break;
                }
            }
        }

        private void String(string marker, string value)
        {
            Marker(marker);
            var b = Cp1251.GetBytes(value);
            // The length counts the zero terminator written after the bytes.
            U32(b.Length + 1);
            Raw(b);
            Raw(new byte[1]);
        }

        private List<DbfRow> ListRows(ListOf l, Ctx c)
        {
            var all = tables.Rows(l.Table, scen);
            var rows = l.Key is null ? all.ToList() : all.Where(r => r.GetString(l.Key).Equals(c.Id, StringComparison.OrdinalIgnoreCase)).ToList();
            // With OrderBy, the rows are sorted by that integer column. Enumerable.OrderBy is
            // stable, so rows with equal values keep their table order.
            return l.OrderBy is null ? rows : [.. rows.OrderBy(r => r.GetInt(l.OrderBy))];
        }

        private string StringOf(Ctx c, string marker, string? column)
        {
            // Tscen text takes priority over the row. Its sequence number is used only for
            // POPUP_TXT, and every other marker looks up sequence 0.
            if (tables.Text(c.Id, marker, marker == "POPUP_TXT" ? c.Seq : 0) is { } t) return t;
            if (c.Row is { } r && Has(r, column ?? marker)) return r.GetString(column ?? marker);
            Miss(c, marker); return "";
        }

        private int IntOf(Ctx c, string marker, string? column)
        {
            // The column name defaults to the marker when the op names none, and a missing column
            // or row yields 0.
            if (c.Row is { } r && Has(r, column ?? marker)) return r.GetInt(column ?? marker);
            Miss(c, marker); return 0;
        }

        private bool BoolOf(Ctx c, string marker)
        {
            if (c.Row is { } r && Has(r, marker)) return r.GetBool(marker);
            Miss(c, marker); return false;
        }

        private static bool Has(DbfRow row, string column)
        {
            try { _ = row[column]; return true; } // индексатор бросает KeyNotFoundException, если колонки нет
            catch (KeyNotFoundException) { return false; }
        }

        private static void Miss(Ctx c, string marker)
        {
            // The lock is needed because Defaulted is one static set shared by concurrent Build
            // calls. Build never clears it, so entries accumulate across calls.
            lock (SagaSg.Defaulted) SagaSg.Defaulted.Add(c.Class + "." + marker);
        }
    }
}
