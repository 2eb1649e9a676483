// Stand-in generator for the original game's installed folder: the scenario file (.sg) as tagged records.
using System.Text;

namespace GameFolder;

/// <summary>What a scenario is written to: the .sg records (<see cref="Sg"/>) or the saga tables (<see cref="Scens"/>).</summary>
internal interface IRecords
{
    void Object(string what, string id, Action body);
    void Str(string tag, string value);
    void Int(string tag, int value);
    void Bool(string tag, bool value);
    void Bank(string tag, int gold, int mana);
    void Position(int x, int y);
    void Group(string id, params (string Unit, int Pos)[] units);
    void Blob(string tag, byte[] bytes);
}

/// <summary>
/// Writes a scenario file: the MidFile header (version 0), the object count, then each object as
/// WHAT, OBJ_ID, BEGOBJECT, its records and ENDOBJECT. A record is its tag, then a 4-byte value,
/// a length and bytes, or one byte.
/// </summary>
internal sealed class Sg : IRecords
{
    private readonly MemoryStream _body = new();
    private readonly BinaryWriter _w;
    private int _objects;

    public Sg() => _w = new BinaryWriter(_body);

    private void Tag(string tag) => _w.Write(Encoding.ASCII.GetBytes(tag));

    public void Int(string tag, int value) { Tag(tag); _w.Write(value); }

    public void Bool(string tag, bool value) { Tag(tag); _w.Write((byte)(value ? 1 : 0)); }

    public void Str(string tag, string value)
    {
        var bytes = Encoding.GetEncoding(1251).GetBytes(value + "\0");
        Tag(tag); _w.Write(bytes.Length); _w.Write(bytes);
    }

    /// <summary>Gold and the four manas as "G0100:R0000:Y0000:E0000:W0000" with a closing zero.</summary>
    public void Bank(string tag, int gold, int mana)
    {
        var text = $"G{gold:0000}:R{mana:0000}:Y{mana:0000}:E{mana:0000}:W{mana:0000}\0";
        Tag(tag); _w.Write(text.Length); _w.Write(Encoding.ASCII.GetBytes(text));
    }

    public void Position(int x, int y) { Int("POS_X", x); Int("POS_Y", y); }

    /// <summary>A group of six slots: unit ids (empty as G000000000), then for each of the six cells the index of the unit standing there (-1 for none).</summary>
    public void Group(string id, params (string Unit, int Pos)[] units)
    {
        Str("GROUP_ID", id);
        for (int i = 0; i < 6; i++) Str("UNIT_N", i < units.Length ? units[i].Unit : "G000000000");
        for (int cell = 0; cell < 6; cell++) Int("POS_N", Array.FindIndex(units, u => u.Pos == cell));
    }

    public void Object(string what, string id, Action body)
    {
        Str("WHAT", ".?AV" + what + "@@");
        Str("OBJ_ID", id);
        _w.Write(Encoding.ASCII.GetBytes("BEGOBJECT\0"));
        body();
        _w.Write(Encoding.ASCII.GetBytes("ENDOBJECT\0"));
        _objects++;
    }

    /// <summary>Bytes with their count in front.</summary>
    public void Blob(string tag, byte[] bytes) { Int(tag, bytes.Length); _w.Write(bytes); }

    public byte[] Bytes()
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("MidFile\0\0\0"));
        w.Write(new byte[6]);
        w.Write((ushort)0);
        w.Write(new byte[2981]);
        w.Write(Encoding.ASCII.GetBytes("SxxxOBxxxx"));
        w.Write(_objects);
        _w.Flush();
        w.Write(_body.ToArray());
        return ms.ToArray();
    }
}
