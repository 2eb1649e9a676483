/*
 * Builds dBase III files byte by byte and checks how GameTables reads them: typed getters, blank
 * values and dropped deleted rows, then a JSON copy that must read back the same. A second test
 * hand-assembles a tagged binary record and reads it with the Sg Kaitai types, with a trailing
 * byte showing where the reads stopped. Each test writes its own temporary folder.
 */
using System.Text;
using D2.Data.Dbf;
using Kaitai;

namespace D2.Tests;

/// <summary>The game's dBase tables and their JSON copies, and a Kaitai record read.</summary>
public class FormatTests
{
    /// <summary>A dBase III file: fields (name, type, width, decimals), then records of raw
    /// field text, each behind its deletion flag; the language driver byte says cp1251.</summary>
    static byte[] Dbf((string Name, char Type, int Length, int Decimals)[] fields, params (bool Deleted, string[] Values)[] records)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var cp1251 = Encoding.GetEncoding(1251);
        // Each record is one deletion-flag byte plus every field's width; the five fields below
        // give 1 + 10 + 8 + 3 + 5 + 1 = 28 bytes.
        var width = 1 + fields.Sum(f => f.Length);
        // The header is a 32-byte file header, one 32-byte descriptor per field and one terminator
        // byte: 32 + 160 + 1 = 193 for five fields.
        var header = 32 + 32 * fields.Length + 1;
        var data = new byte[header + width * records.Length];
        // Version byte 3 marks a plain dBase III file with no memo.
        data[0] = 3;
        // Record count at offset 4, then header length at 8 and record width at 10, written with
        // BitConverter in the host's byte order.
        BitConverter.GetBytes(records.Length).CopyTo(data, 4);
        BitConverter.GetBytes((ushort)header).CopyTo(data, 8);
        BitConverter.GetBytes((ushort)width).CopyTo(data, 10);
        data[29] = 0xC9;
        for (var i = 0; i < fields.Length; i++)
        {
            Encoding.ASCII.GetBytes(fields[i].Name).CopyTo(data, 32 + 32 * i);
            data[32 + 32 * i + 11] = (byte)fields[i].Type;
            data[32 + 32 * i + 16] = (byte)fields[i].Length;
            data[32 + 32 * i + 17] = (byte)fields[i].Decimals;
        }
        // The last header byte ends the field descriptors, so the first record starts right after
        // it, at offset header.
        data[header - 1] = 0x0D;
        for (var r = 0; r < records.Length; r++)
        {
            // Values are space-padded to their field width and must already fit it. An empty value
            // becomes all spaces, which the reader treats as blank.
            var line = (records[r].Deleted ? "*" : " ") + string.Concat(records[r].Values.Select((v, i) => v.PadRight(fields[i].Length)));
            // cp1251 writes one byte per character, so a Cyrillic name takes exactly as many bytes
            // as a Latin one and each line fills the record width.
            cp1251.GetBytes(line).CopyTo(data, header + width * r);
        }
        return data;
    }

    [Fact]
    public void ADbaseTableReadsTypedValuesAndItsJsonCopyReadsBackTheSame()
    {
        var dir = Directory.CreateTempSubdirectory("d2-dbf-").FullName;
        File.WriteAllBytes(Path.Combine(dir, "Gunits.dbf"), Dbf(
            [("UNIT_ID", 'C', 10, 0), ("NAME_TXT", 'C', 8, 0), ("LEVEL", 'N', 3, 0), ("RATE", 'N', 5, 1), ("SMALL", 'L', 1, 0)],
            (false, ["g000uu0001", "Воин", "  2", "  1.5", "T"]),
            (true, ["g000uu0002", "x", "  9", "", "F"]),
            (false, ["g000uu0003", "", "", "", "?"])));

        // The file name is found in any letter case.
        var table = GameTables.Read(dir, "GUNITS.DBF");

        // Three records are written but the second is flagged deleted, so only two rows come back,
        // and Rows[1] is the third record.
        Assert.Equal(2, table.Rows.Count);
        var first = table.Rows[0];
        Assert.Equal("Воин", first.GetString("name_txt"));
        Assert.Equal(2, first.GetInt("LEVEL"));
        // RATE is a numeric field with one decimal, read as 1.5. GetInt turns it into 2.
        Assert.Equal(1.5, first["RATE"]);
        Assert.Equal(2, first.GetInt("RATE"));
        Assert.True(first.GetBool("SMALL"));
        // The third record has blank LEVEL and NAME_TXT, which read as null, 0 and "", and a '?'
        // in the logical field, which reads as false.
        var blank = table.Rows[1];
        Assert.Null(blank["LEVEL"]);
        Assert.Equal(0, blank.GetInt("LEVEL"));
        Assert.Equal("", blank.GetString("NAME_TXT"));
        Assert.False(blank.GetBool("SMALL"));
        Assert.Throws<KeyNotFoundException>(() => first.GetInt("MISSING"));

        var copy = Directory.CreateTempSubdirectory("d2-json-").FullName;
        // The copy is named Gunits.json, yet it is read below under Gunits.dbf, so Read also finds
        // a JSON copy for a requested table name.
        File.WriteAllText(Path.Combine(copy, "Gunits.json"), GameTables.ToJson(table));
        var back = GameTables.Read(copy, "Gunits.dbf");

        Assert.Equal(table.Fields, back.Fields);
        Assert.Equal(table.Rows.Select(r => r.Values), back.Rows.Select(r => r.Values));
        Assert.Equal(GameTables.ToJson(table), GameTables.ToJson(back));
        // A table with neither a .dbf nor a .json file in the folder throws.
        Assert.Throws<FileNotFoundException>(() => GameTables.Read(copy, "Gvars.dbf"));
    }

    [Fact]
    public void AKaitaiRecordReadsItsTaggedFieldsInOrder()
    {
        var bytes = new List<byte>();
        // A tagged integer is its ASCII tag followed by the value as four bytes.
        void Int(string tag, uint value) { bytes.AddRange(Encoding.ASCII.GetBytes(tag)); bytes.AddRange(BitConverter.GetBytes(value)); }
        Int("POS_X", 3);
        Int("POS_Y", 70000);
        // The string record is its tag, a length of 6, then six bytes: three text bytes and three
        // zeros.
        bytes.AddRange(Encoding.ASCII.GetBytes("NAME"));
        bytes.AddRange(BitConverter.GetBytes(6u));
        bytes.AddRange([0xC2, 0xEE, 0xE8, 0, 0, 0]);
        // A sentinel byte after the record; reading it back shows the string record used exactly
        // its six declared bytes.
        bytes.Add(0x2A);
        var io = new KaitaiStream(bytes.ToArray());

        // Position reads its two tagged integers one after the other from the same stream, and the
        // string record then reads from where Position stopped.
        var at = new Sg.Position(io);
        var name = new Sg.StringRecord("NAME", io);

        Assert.Equal(("POS_X", 3u, "POS_Y", 70000u), (at.X.Name, at.X.Value, at.Y.Name, at.Y.Value));
        // The text ends at its first zero and is cp1251; the record still takes all its bytes.
        Assert.Equal("Вои", name.String);
        Assert.Equal(0x2A, io.ReadU1());
    }
}
