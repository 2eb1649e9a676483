// Stand-in generator for the original game's installed folder: MQDB archives (.ff, .wdb, .wdt), PNG and WAV.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace GameFolder;

/// <summary>
/// An MQDB archive: a 28-byte head, then MQRC records (28-byte head with id, size, size). Record 2
/// lists the files (256-byte name, record id). Frames go in -INDEX.OPT and -IMAGES.OPT: every
/// frame is one piece of a sheet PNG of its own size.
/// </summary>
internal sealed class Ff
{
    private readonly List<(int Id, byte[] Data)> _records = [];
    private readonly List<(string Name, int Id)> _files = [];
    private readonly List<(string Name, int Sheet, int W, int H)> _frames = [];
    private readonly List<(string Name, string[] Cells)> _anims = [];
    private int _next = 3;

    public int File(string name, byte[] data)
    {
        int id = _next++;
        _records.Add((id, data));
        _files.Add((name, id));
        return id;
    }

    /// <summary>A blank frame drawn from a sheet of the same size.</summary>
    public Ff Frame(string name, int w, int h, (byte R, byte G, byte B) color)
    {
        _frames.Add((name, File(name + ".PNG", Png.Solid(w, h, color)), w, h));
        return this;
    }

    public Ff Anim(string name, params string[] cells)
    {
        _anims.Add((name, cells));
        return this;
    }

    /// <summary>A picture kept whole (gfx reads these as plain images).</summary>
    public Ff Plain(string name, int w, int h, (byte R, byte G, byte B) color)
    {
        File(name + ".PNG", Png.Solid(w, h, color));
        return this;
    }

    public byte[] Bytes()
    {
        if (_frames.Count > 0)
        {
            var index = new MemoryStream();
            var iw = new BinaryWriter(index);
            iw.Write(_frames.Count + _anims.Count);
            foreach (var f in _frames) { iw.Write(f.Sheet); iw.Write(Encoding.ASCII.GetBytes(f.Name + "\0")); iw.Write(new byte[8]); }
            foreach (var a in _anims) { iw.Write(-1); iw.Write(Encoding.ASCII.GetBytes(a.Name + "\0")); iw.Write(new byte[8]); }
            var images = new MemoryStream();
            var mw = new BinaryWriter(images);
            mw.Write(new byte[1035]);
            mw.Write(_frames.Count);
            foreach (var f in _frames)
            {
                mw.Write(Encoding.ASCII.GetBytes(f.Name + "\0"));
                mw.Write(1); mw.Write(f.W); mw.Write(f.H);
                mw.Write(0); mw.Write(0); mw.Write(0); mw.Write(0); mw.Write(f.W); mw.Write(f.H);
            }
            File("-INDEX.OPT", index.ToArray());
            File("-IMAGES.OPT", images.ToArray());
            if (_anims.Count > 0)
            {
                var anims = new MemoryStream();
                var aw = new BinaryWriter(anims);
                foreach (var a in _anims)
                {
                    aw.Write(a.Cells.Length);
                    foreach (var c in a.Cells) aw.Write(Encoding.ASCII.GetBytes(c + "\0"));
                }
                File("-ANIMS.OPT", anims.ToArray());
            }
        }
        var list = new MemoryStream();
        var lw = new BinaryWriter(list);
        lw.Write(_files.Count);
        foreach (var (name, id) in _files)
        {
            var n = new byte[256];
            Encoding.ASCII.GetBytes(name).CopyTo(n, 0);
            lw.Write(n); lw.Write(id);
        }
        return Mqdb([(2, list.ToArray()), .. _records]);
    }

    /// <summary>The MQDB container around records.</summary>
    public static byte[] Mqdb(IEnumerable<(int Id, byte[] Data)> records)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("MQDB"));
        w.Write(new byte[24]);
        foreach (var (id, data) in records)
        {
            w.Write(Encoding.ASCII.GetBytes("MQRC"));
            w.Write(0); w.Write(id); w.Write(data.Length); w.Write(data.Length); w.Write(new byte[8]);
            w.Write(data);
        }
        return ms.ToArray();
    }

    /// <summary>A sound bank: record 1 is the "WDB" table (24 bytes a sound: record id, 16-byte name, 4 spare).</summary>
    public static byte[] Wdb(params (string Name, byte[] Wav)[] sounds)
    {
        var toc = new MemoryStream();
        var tw = new BinaryWriter(toc);
        tw.Write(Encoding.ASCII.GetBytes("WDB\0")); tw.Write(sounds.Length);
        var records = new List<(int, byte[])>();
        for (int i = 0; i < sounds.Length; i++)
        {
            var n = new byte[16];
            Encoding.ASCII.GetBytes(sounds[i].Name).CopyTo(n, 0);
            tw.Write(10 + i); tw.Write(n); tw.Write(0);
            records.Add((10 + i, sounds[i].Wav));
        }
        return Mqdb([(1, toc.ToArray()), .. records]);
    }

    /// <summary>Silent 16-bit mono PCM.</summary>
    public static byte[] Wav(int samples, int rate = 22050)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + samples * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples * 2); w.Write(new byte[samples * 2]);
        return ms.ToArray();
    }
}

/// <summary>One-colour RGBA PNG.</summary>
internal static class Png
{
    public static byte[] Solid(int w, int h, (byte R, byte G, byte B) c)
    {
        var raw = new byte[(w * 4 + 1) * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int o = y * (w * 4 + 1) + 1 + x * 4;
                (raw[o], raw[o + 1], raw[o + 2], raw[o + 3]) = (c.R, c.G, c.B, 255);
            }
        var packed = new MemoryStream();
        using (var z = new ZLibStream(packed, CompressionLevel.SmallestSize, true)) z.Write(raw);
        var ihdr = new byte[13];
        // Width and height go into IHDR with no check, but PNG requires both to be at least 1, so
        // a zero size here gives an invalid file.
        BinaryPrimitives.WriteInt32BigEndian(ihdr, w);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), h);
        (ihdr[8], ihdr[9]) = (8, 6);
        var ms = new MemoryStream();
        ms.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        // Only the three required chunks are written, with none of the optional colour, gamma or
        // text chunks that PNG allows.
        Chunk(ms, "IHDR", ihdr);
        Chunk(ms, "IDAT", packed.ToArray());
        Chunk(ms, "IEND", []);
        return ms.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] body)
    {
        var head = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(head, body.Length);
        s.Write(head);
        var typed = Encoding.ASCII.GetBytes(type).Concat(body).ToArray();
        s.Write(typed);
        BinaryPrimitives.WriteUInt32BigEndian(head, Crc(typed));
        s.Write(head);
    }

    private static uint Crc(byte[] data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (var b in data)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
