/*
 * Reads an MQDB .FF archive through a positional file handle and rebuilds sprite frames from it.
 * The constructor walks the MQRC record headers into an id-to-offset table, reads the file list
 * from record FilesRecordId, then parses -INDEX.OPT, -IMAGES.OPT and -ANIMS.OPT into frame and
 * animation tables, each step relying on the one before. Afterwards Raw reads an entry's bytes on
 * demand, BaseImage decodes and caches whole sheets, and BuildFrame pastes a frame's pieces from
 * its sheet onto a magenta canvas. The handle stays open until Dispose.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using D2.Data.Gfx;
using Microsoft.Win32.SafeHandles;

namespace D2.Data.Import;

/// <summary>
/// Архив *.FF (MQDB): записи по заголовкам MQRC, список файлов и таблицы кадров и анимаций из -INDEX.OPT,
/// -IMAGES.OPT и -ANIMS.OPT. Файл не грузится целиком: записи читаются позиционно (RandomAccess).
/// </summary>
public sealed class FfArchive : IDisposable
{
    public const int FilesRecordId = 2;
    public const int AnimationIndexId = -1;
    /// <summary>
    /// HeaderSize is the MQRC header length; each file-list item is a NameFieldLength-byte name
    /// followed by a 4-byte record id.
    /// </summary>
    private const int RecordsStart = 28, HeaderSize = 28, NameFieldLength = 256, PaletteBytes = 1024;

    private readonly SafeFileHandle _file;
    private readonly long _length;
    /// <summary>
    /// Record id to payload offset and payload size, filled by LoadRecords; a repeated id keeps the
    /// later record.
    /// </summary>
    private readonly Dictionary<int, (long Payload, int Size)> _records = [];
    private readonly Dictionary<string, FfEntry> _byName = new(StringComparer.Ordinal);
    private readonly Dictionary<int, FfEntry> _byId = [];
    /// <summary>
    /// Ordered so that Frames lists frames in -IMAGES.OPT order; TryAdd in LoadOpt keeps the first
    /// frame of a repeated name.
    /// </summary>
    private readonly OrderedDictionary<string, FfFrame> _frames = new(StringComparer.Ordinal);
    private readonly OrderedDictionary<string, IReadOnlyList<string>> _anims = new(StringComparer.Ordinal);

    public FfArchive(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        Path = path;
        _file = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.RandomAccess);
        // A failure after the handle opens disposes it before rethrowing, since no object is
        // returned for the caller to dispose.
        try
        {
            _length = RandomAccess.GetLength(_file);
            if (!Read(0, 4).AsSpan().SequenceEqual("MQDB"u8)) throw new InvalidDataException($"{path}: не архив MQDB");
            // LoadEntries needs the record table, and LoadOpt looks files up by name and id, so
            // the two lookups must be filled before it runs.
            LoadRecords();
            Entries = LoadEntries();
            // A repeated name or id overwrites the earlier item in these lookups, while Entries
            // keeps both.
            foreach (FfEntry entry in Entries) { _byName[entry.Name] = entry; _byId[entry.Id] = entry; }
            LoadOpt();
        }
        catch { _file.Dispose(); throw; }
    }

    public string Path { get; }
    public IReadOnlyList<FfEntry> Entries { get; }
    public IReadOnlyDictionary<string, FfFrame> Frames => _frames;
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Anims => _anims;

    public void Dispose() => _file.Dispose();

    public FfEntry? Entry(string name) => _byName.GetValueOrDefault(name);
    public FfEntry? EntryById(int id) => _byId.GetValueOrDefault(id);

    /// <summary>Байты записи без заголовка MQRC.</summary>
    public byte[] Raw(FfEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return Read(entry.Offset, entry.Size);
    }

    /// <summary>
    /// Names of the sheets that some frame uses as its base; a frame whose base id has no entry
    /// adds nothing.
    /// </summary>
    public IReadOnlySet<string> BaseSheets() => _frames.Values
        .Where(f => _byId.ContainsKey(f.BaseFileId)).Select(f => _byId[f.BaseFileId].Name).ToHashSet(StringComparer.Ordinal);

    public bool Buildable(FfFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // Repeats the checks BuildFrame makes before pasting, so callers can filter frames without
        // decoding any sheet.
        return _byId.ContainsKey(frame.BaseFileId) && frame.Width > 0 && frame.Height > 0;
    }

    /// <summary>Картинка целиком, без сборки из частей.</summary>
    public RgbaImage PlainImage(string name)
    {
        FfEntry entry = Entry(name) ?? throw new KeyNotFoundException(Path + ": нет " + name);
        return PngCodec.Decode(Raw(entry), null, false);
    }

    public RgbaImage? BaseImage(int fileId, int? transparent, Dictionary<(int, int?), RgbaImage> cache)
    {
        ArgumentNullException.ThrowIfNull(cache);
        // The key includes the transparent index because the same sheet decoded with and without a
        // key gives different pixels; a missing entry returns null and is not cached.
        if (cache.TryGetValue((fileId, transparent), out RgbaImage? cached)) return cached;
        FfEntry? entry = EntryById(fileId);
        if (entry is null) return null;
        RgbaImage image = PngCodec.Decode(Raw(entry), transparent, true);
        cache[(fileId, transparent)] = image;
        return image;
    }

    /// <summary>Кадр собирается из частей базового листа по списку из -IMAGES.OPT; фон — пурпурный.</summary>
    public RgbaImage? BuildFrame(FfFrame frame, Dictionary<(int, int?), RgbaImage> cache)
    {
        ArgumentNullException.ThrowIfNull(frame);
        RgbaImage? @base = BaseImage(frame.BaseFileId, frame.TransparentIndex, cache);
        if (@base is null || frame.Width <= 0 || frame.Height <= 0) return null;
        RgbaImage sheet = RgbaImage.Filled(frame.Width, frame.Height, 255, 0, 255, 255);
        foreach (FfPiece piece in frame.Pieces)
        {
            if (piece.BaseX >= @base.Width || piece.BaseY >= @base.Height) continue;
            // Each piece is clipped to both the base sheet and the frame. Example: a base 100
            // wide, BaseX 90, W 20, a frame 64 wide and FrameX 50 give min(20, min(10, 14)) = 10
            // columns.
            int width = Math.Min(piece.W, Math.Min(@base.Width - piece.BaseX, frame.Width - piece.FrameX));
            int height = Math.Min(piece.H, Math.Min(@base.Height - piece.BaseY, frame.Height - piece.FrameY));
            if (width <= 0 || height <= 0) continue;
            sheet.Paste(@base, piece.BaseX, piece.BaseY, width, height, piece.FrameX, piece.FrameY);
        }
        return sheet;
    }

    private byte[] Read(long offset, int size)
    {
        // Checked against the length taken at open time, so a range past the end throws before any
        // read.
        if (offset < 0 || size < 0 || offset + size > _length)
            throw new InvalidDataException($"{Path}: чтение за концом файла ({offset}+{size})");
        byte[] buf = new byte[size];
        // RandomAccess.Read may return fewer bytes than asked, so this loops until the buffer is
        // full; a zero read means the file ended early.
        for (int done = 0; done < size;)
        {
            int part = RandomAccess.Read(_file, buf.AsSpan(done), offset + done);
            if (part <= 0) throw new EndOfStreamException(Path + ": файл обрывается");
            done += part;
        }
        return buf;
    }

    /// <summary>Записи MQRC идут подряд с RecordsStart; на первом чужом заголовке разбор кончается.</summary>
    private void LoadRecords()
    {
        long at = RecordsStart;
        Span<byte> header = stackalloc byte[HeaderSize];
        while (at + HeaderSize <= _length)
        {
            // Layout read here: magic at 0, record id at 8, payload size at 12, and at 16 the
            // distance from payload start to the next header. Parsing stops at the first header
            // without MQRC or one that no longer fits in the file.
            RandomAccess.Read(_file, header, at);
            if (!header[..4].SequenceEqual("MQRC"u8)) return;
            int id = BinaryPrimitives.ReadInt32LittleEndian(header[8..]);
            int payload = BinaryPrimitives.ReadInt32LittleEndian(header[12..]);
            int total = BinaryPrimitives.ReadInt32LittleEndian(header[16..]);
            long start = at + HeaderSize;
            _records[id] = (start, payload);
            at = start + total;
        }
    }

    /// <summary>Список файлов из записи FilesRecordId: имя фиксированной длины и id записи; файлы без записи пропускаются.</summary>
    private List<FfEntry> LoadEntries()
    {
        if (!_records.TryGetValue(FilesRecordId, out (long Offset, int Size) head))
            throw new InvalidDataException($"{Path}: нет списка файлов (запись {FilesRecordId})");
        // At least four bytes are read so the item count can be taken; the loop then stops at the
        // count or when the next 260-byte item would pass the record's end, so 524 bytes hold at
        // most two items.
        byte[] raw = Read(head.Offset, Math.Max(head.Size, 4));
        int count = I32(raw, 0);
        int p = 4;
        List<FfEntry> entries = [];
        for (int i = 0; i < count && p + NameFieldLength + 4 <= raw.Length; i++)
        {
            string name = Ascii(raw.AsSpan(p, NameFieldLength));
            int id = I32(raw, p + NameFieldLength);
            p += NameFieldLength + 4;
            // Items whose record id LoadRecords did not find are dropped.
            if (_records.TryGetValue(id, out (long Offset, int Size) record)) entries.Add(new(id, name, record.Size, record.Offset));
        }
        return entries;
    }

    private void LoadOpt()
    {
        // Without both index files the archive has no frames or animations.
        if (Entry("-INDEX.OPT") is null || Entry("-IMAGES.OPT") is null) return;
        Dictionary<string, int> index = new(StringComparer.Ordinal);       // имя → id файла
        List<string> names = [];                                            // имена анимаций (id -1), по порядку
        byte[] buf = Raw(Entry("-INDEX.OPT")!);
        int p = 4;
        for (int i = 0, count = I32(buf, 0); i < count; i++)
        {
            // Each -INDEX.OPT item is a 4-byte file id, a zero-terminated name and 8 more bytes
            // that are skipped; TryAdd keeps the first id of a repeated name.
            int fileId = I32(buf, p);
            (string name, p) = CStr(buf, p + 4);
            p += 8;
            index.TryAdd(name, fileId);
            // Kept in index order because -ANIMS.OPT stores sequences without names and they are
            // paired with these by position.
            if (fileId == AnimationIndexId) names.Add(name);
        }

        buf = Raw(Entry("-IMAGES.OPT")!);
        p = 0;
        // -IMAGES.OPT is read as blocks until one byte before its end; each block header is 1035
        // bytes, of which only the palette byte and the following 16-bit value are used, then a
        // frame count follows.
        for (int end = buf.Length - 1; p < end;)
        {
            byte palette = buf[p];
            short cycle = BinaryPrimitives.ReadInt16LittleEndian(buf.AsSpan(p + 1));
            p += 1035;
            int frameCount = I32(buf, p);
            p += 4;
            for (int j = 0; j < frameCount; j++)
            {
                (string name, p) = CStr(buf, p);
                // Per frame: zero-terminated name, piece count, width, height, then 24 bytes per
                // piece holding six ints in FfPiece order.
                int pieceCount = I32(buf, p), width = I32(buf, p + 4), height = I32(buf, p + 8);
                p += 12;
                FfPiece[] pieces = new FfPiece[pieceCount];
                for (int k = 0; k < pieceCount; k++, p += 24)
                    pieces[k] = new(I32(buf, p), I32(buf, p + 4), I32(buf, p + 8), I32(buf, p + 12), I32(buf, p + 16), I32(buf, p + 20));
                // A name absent from the index gets AnimationIndexId, so BaseName is empty unless
                // some entry has that id, and Buildable returns false.
                int fileId = index.GetValueOrDefault(name, AnimationIndexId);
                _frames.TryAdd(name, new(name, fileId, EntryById(fileId)?.Name ?? "", width, height,
                    palette, cycle, pieces));
            }
        }
        if (Entry("-ANIMS.OPT") is not FfEntry anim) return;
        buf = Raw(anim);
        p = 0;
        // Stops at the data's end or once every animation name has a sequence; each sequence is a
        // count followed by that many zero-terminated frame names.
        for (int end = buf.Length - 1, seq = 0; p < end && seq < names.Count; seq++)
        {
            int num = I32(buf, p);
            p += 4;
            string[] cycle = new string[num];
            for (int i = 0; i < num; i++) (cycle[i], p) = CStr(buf, p);
            _anims[names[seq]] = cycle;
        }
    }

    /// <summary>
    /// Little-endian; an offset within four bytes of the end makes the read throw.
    /// </summary>
    private static int I32(byte[] data, int at) => BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at));

    private (string Text, int Next) CStr(byte[] data, int pos)
    {
        int end = Array.IndexOf(data, (byte)0, pos);
        if (end < 0) throw new InvalidDataException($"{Path}: строка без нуля на {pos}");
        // Returning the position after the terminator lets calls chain through the buffer.
        return (Ascii(data.AsSpan(pos, end - pos)), end + 1);
    }

    internal static string Ascii(ReadOnlySpan<byte> raw)
    {
        // The text ends at the first zero byte; each byte becomes one char and bytes of 128 or
        // more become U+FFFD, so no code page is involved.
        int nul = raw.IndexOf((byte)0);
        if (nul >= 0) raw = raw[..nul];
        return string.Create(raw.Length, raw.ToArray(), static (chars, bytes) =>
        {
            for (int i = 0; i < bytes.Length; i++) chars[i] = bytes[i] < 128 ? (char)bytes[i] : '\uFFFD';
        });
    }
}

/// <summary>Файл архива *.FF: id записи, имя, размер и смещение данных.</summary>
public sealed record FfEntry(int Id, string Name, int Size, long Offset);

/// <summary>
/// Кадр из -IMAGES.OPT: базовый лист, размер, части и два поля заголовка блока — байт палитры
/// и 16-битное число режима наложения.
/// </summary>
public sealed record FfFrame(string Name, int BaseFileId, string BaseName, int Width, int Height,
    byte Palette, short Cycle, IReadOnlyList<FfPiece> Pieces)
{
    /// <summary>
    /// A non-zero palette byte marks a keyed palette sheet: index 0 is the transparent key, and
    /// PngCodec paints it magenta so that CutKey clears it. Zero means the sheet keeps its own
    /// colours.
    /// </summary>
    public int? TransparentIndex => Palette != 0 ? 0 : null;

    /// <summary>
    /// The block's 16-bit mode as a catalogue opacity: 1..255 is an alpha, 300 additive and 400
    /// subtractive (GfxAssets.BlendOf). Any other value, 0 included, is unknown and gives null, so
    /// the catalogue leaves the frame opaque rather than hiding it.
    /// </summary>
    public int? Opacity => Cycle is >= 1 and <= 255 or Gfx.GfxAssets.AddOpacity or Gfx.GfxAssets.SubtractOpacity
        ? Cycle : null;
}

/// <summary>
/// FrameX and FrameY place the piece on the frame, BaseX and BaseY locate it on the base sheet, W
/// and H give its size.
/// </summary>
public readonly record struct FfPiece(int FrameX, int FrameY, int BaseX, int BaseY, int W, int H);
