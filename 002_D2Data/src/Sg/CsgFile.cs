/*
 * Parses a .csg save from bytes: MQRC records of the MQDB container go into an id-to-payload map,
 * the listing in record 2 turns them into named files, and the header fields and chapters are then
 * read from HEADER.CPN and ORDER.CPN. Integers are little-endian and text is Windows-1251.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace D2.Data.Sg;

/// <summary>Сохранение .csg: контейнер MQDB из записей MQRC; шапка из HEADER.CPN,
/// главы в порядке ORDER.CPN.</summary>
public sealed record CsgFile(string Name, string Description, string Author, int RaceIndex, int LeaderLevel, bool Started,
    IReadOnlyList<(string Name, byte[] Data)> Chapters)
{
    public const string Extension = ".csg";

    private const int HeaderSize = 340;
    private const int FilesRecord = 2;
    private const int NameSize = 256;
    private static readonly Encoding Cp1251;

    /// <summary>
    /// GetEncoding(1251) works on .NET Core only after the code-pages provider is registered, so
    /// this has to run before Cp1251 is set.
    /// </summary>
    static CsgFile()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Cp1251 = Encoding.GetEncoding(1251);
    }

    public static CsgFile Read(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length < 28 || !data.AsSpan(0, 4).SequenceEqual("MQDB"u8))
            throw new InvalidDataException("не контейнер MQDB");

        var blocks = new Dictionary<int, byte[]>();
        const int oBlk = 28;
        // A record header is 28 bytes: tag, id at +8, kept length at +12, stored length at +16,
        // algorithm at +20. The scan stops at the first spot that lacks MQRC or has fewer than 28
        // bytes left.
        for (int o = oBlk; o + 28 <= data.Length && data.AsSpan(o, 4).SequenceEqual("MQRC"u8); )
        {
            int id = I32(data, o + 8), raw = I32(data, o + 12), lng = I32(data, o + 16), alg = I32(data, o + 20);
            if (raw < 0 || lng < raw || o + 28 + lng > data.Length)
                throw new InvalidDataException($"запись {id} выходит за файл");
            // Records with algorithm 0 are skipped, and a repeated id replaces the earlier
            // payload.
            if (alg != 0) blocks[id] = data.AsSpan(o + 28, raw).ToArray();
            o += 28 + lng;
        }

        if (!blocks.TryGetValue(FilesRecord, out var listing))
            throw new InvalidDataException("нет списка файлов");

        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // After a 4-byte count, each 260-byte entry holds a zero-padded name and a record id, so
        // entry 1 starts at 264. Entries whose record is absent are dropped.
        for (int i = 0, n = I32(listing, 0), q = 4; i < n; i++)
        {
            string nm = Str(listing.AsSpan(q, NameSize));
            if (blocks.TryGetValue(I32(listing, q + NameSize), out var b))
                files[nm] = b;
            q += NameSize + 4;
        }

        if (!files.TryGetValue("HEADER.CPN", out var header) || header.Length < HeaderSize) throw new InvalidDataException("нет HEADER.CPN");
        if (!files.TryGetValue("ORDER.CPN", out var order)) throw new InvalidDataException("нет ORDER.CPN");

        var chapters = new List<(string Name, byte[] Data)>();
        int p = 4;
        for (int i = 0, n = I32(order, 0); i < n; i++)
        {
            int z = Array.IndexOf(order, (byte)0, p);
            if (z < 0) throw new InvalidDataException("ORDER.CPN обрывается");
            string name = Cp1251.GetString(order, p, z - p);
            p = z + 1;
            if (!files.TryGetValue(name, out var body)) throw new InvalidDataException("нет главы " + name);
            chapters.Add((name, body));
        }

        // Header fields sit in fixed slots: name 33 bytes at 4, description 256 at 37, author 35
        // at 293. The race index is the low 16 bits at 328, and any non-zero byte at 336 means
        // started.
        return new CsgFile(
            Str(header.AsSpan(4, 33)),
            Str(header.AsSpan(37, NameSize)),
            Str(header.AsSpan(293, 35)),
            I32(header, 328) & 0xffff, I32(header, 332), header[336] != 0, chapters);
    }

    private static int I32(byte[] b, int at) => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(at, 4));
    private static string Str(ReadOnlySpan<byte> raw) { int z = raw.IndexOf((byte)0); return Cp1251.GetString(z < 0 ? raw : raw[..z]); }
}

internal abstract record Op;
internal sealed record Str(string Marker, string? Column = null) : Op;
internal sealed record Int(string Marker, string? Column = null) : Op;
internal sealed record Money(string Marker) : Op;
internal sealed record Bool(string Marker) : Op;
internal sealed record Binary(string Marker) : Op;
