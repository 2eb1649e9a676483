/*
 * Turns decoded RGBA frames into what an import writes, and turns a dBASE leader table into JSON
 * name lists, one file per language. KeyedFrames.Prepare runs three steps in order: it clears
 * key-coloured pixels, optionally crops to the box of non-transparent pixels, and fingerprints the
 * frame as rebuilt from that crop. It returns the image to write and a FrameDone summary line.
 * PngCodec decodes non-interlaced PNGs into top-down RGBA bytes and can paint a chosen palette key
 * index as magenta, which CutKey later clears; it encodes RGBA as 8-bit colour-with-alpha PNG.
 * LeaderNamesImport.Run reads Tleader.dbf through DbfTable, groups the names by race and sex, and
 * writes English always and Russian when the localization layer has the table.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using D2.Data.Gfx;
using D2.Data.Dbf;

namespace D2.Data.Import;

/// <summary>
/// Общее для растровых кадров: ключ прозрачности, обрезка пустых краёв
/// и отпечаток пикселей полной картинки.
/// </summary>
public static class KeyedFrames
{
    /// <summary>Формат кадров.</summary>
    public const string Ext = ".webp";
    /// <summary>
    /// Number of leading hex characters that PixelSha keeps from the SHA-256 digest, which is 8 of
    /// its 32 bytes.
    /// </summary>
    public const int ShaLength = 16;

    /// <summary>Каждый пиксель цвета ключа (пурпурный) становится прозрачным чёрным.
    /// 
    /// Возвращает число обработанных.</summary>
    public static int CutKey(RgbaImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        int cut = 0;
        // Pixels are r g b a quadruples, so the step is 4 and i always points at red.
        for (int i = 0; i < image.Pixels.Length; i += 4)
        {
            // The match is a tolerance band, not exact magenta: red and blue must be 248..255 (top
            // five bits set) and green 0..3. For example (250, 2, 253) is cut while (255, 4, 255)
            // is kept. Decode's key index paints exactly (255, 0, 255), which falls inside the
            // band.
            if ((image.Pixels[i] >> 3) == 31 && (image.Pixels[i + 1] >> 2) == 0
                && (image.Pixels[i + 2] >> 3) == 31)
            {
                // Colour is zeroed along with alpha, so every keyed pixel ends up as the same four
                // zero bytes whatever shade of the key it had.
                image.Pixels[i + 2] = image.Pixels[i + 1] = image.Pixels[i] = 0;
                image.Pixels[i + 3] = 0;
                cut++;
            }
        }

        return cut;
    }

    public static string PixelSha(RgbaImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Lower-case hex of SHA-256 over the raw pixel bytes, cut to the first ShaLength
        // characters.
        return Convert.ToHexString(SHA256.HashData(image.Pixels)).ToLowerInvariant()[..ShaLength];
    }

    /// <summary>Рамка непрозрачных пикселей картинки — левый верхний угол, ширина, высота.</summary>
    public static (int X, int Y, int Width, int Height) UsedRect(RgbaImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // right stays -1 while no pixel has nonzero alpha, which the return uses to detect an
        // empty frame.
        int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
        // Example: in a 10x10 frame whose only non-transparent pixels are (2,3) and (5,7), the
        // result is (2, 3, 4, 5).
        for (int y = 0; y < image.Height; y++)
        {
            int row = y * image.Width * 4;
            for (int x = 0; x < image.Width; x++)
            {
                // Only alpha 0 counts as empty; any nonzero alpha, however faint, widens the box.
                if (image.Pixels[row + (x * 4) + 3] == 0)
                    continue;
                if (x < left)
                    left = x;
                if (x > right)
                    right = x;
                if (y < top)
                    top = y;
                // Rows are scanned top to bottom, so the last row with a visible pixel is the
                // lowest and needs no comparison.
                bottom = y;
            }
        }

        // совсем пустой кадр даёт рамку в один пиксель в углу
        return right < 0 ? (0, 0, 1, 1) : (left, top, right - left + 1, bottom - top + 1);
    }

    /// <summary>Коробка обрезки по непрозрачным пикселям; null — обрезка не выгодна:
    /// коробка получилась больше половины картинки.</summary>
    public static (int X, int Y, int Width, int Height)? TrimBox(RgbaImage image)
    {
        var (x, y, width, height) = UsedRect(image);
        // Trimming pays only when the box covers at most half the area; the products are in long
        // so large frames cannot overflow. In a 100x100 frame a 70x70 box is kept (9800 <= 10000),
        // while a 71x71 box (10082) gives null. An empty frame's 1x1 box qualifies whenever the
        // image has at least two pixels.
        return (long)width * height * 2 <= (long)image.Width * image.Height
            ? (x, y, width, height)
            : null;
    }

    /// <summary>Картинка собирается обратно: обрезка кладётся в точку <paramref name="at"/>
    /// прозрачного холста полного размера.</summary>
    public static RgbaImage Restore(RgbaImage part, (int X, int Y) at, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(part);
        // A new byte array is all zeros, so every pixel outside the pasted part is transparent
        // black.
        var image = new RgbaImage(width, height, new byte[width * height * 4]);
        image.Paste(part, 0, 0, part.Width, part.Height, at.X, at.Y);
        return image;
    }

    /// <summary>Подготовка кадра к записи: ключ под прозрачный, обрезка, отпечаток.
    /// Возвращает то, что пишется, и строку для итога.</summary>
    public static (RgbaImage Written, FrameDone Done) Prepare(
        string rel, RgbaImage image, bool trim)
    {
        ArgumentNullException.ThrowIfNull(image);
        // CutKey changes the caller's image in place, before anything is cropped or hashed.
        int keyed = CutKey(image);
        (int X, int Y)? at = null;
        RgbaImage written = image;
        var full = image;
        if (trim)
        {
            var box = TrimBox(image);
            // With trimming on, At is the box corner, or (0,0) when the crop is not worth it; with
            // trimming off it stays null, which FrameDone reads as trimming disabled.
            at = box is { } b ? (b.X, b.Y) : (0, 0);
            if (box is { } bx)
            {
                written = image.Crop(bx.X, bx.Y, bx.Width, bx.Height);
                // The fingerprint is taken of the crop placed back on a zeroed full-size canvas,
                // so it matches a frame rebuilt from the written crop and At. Without a crop, the
                // source image itself is hashed.
                full = Restore(written, (bx.X, bx.Y), image.Width, image.Height);
            }
        }

        // Width and Height are the full frame size even when Written is the smaller crop.
        return (written, new FrameDone(rel, image.Width, image.Height,
            PixelSha(full), keyed, at));
    }
}

/// <summary>Локализованные имена: <c>leader-names.en/ru.json</c>.</summary>
/// <remarks>Tleader.dbf читается как текст полей (<see cref="DbfTable.ReadText"/>): заголовок dBASE и записи фиксированной ширины.</remarks>
public static class LeaderNamesImport
{
    public const string Step = "leader-names";

    public static void Run(ImportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        // cp866 и cp1252 — не в обычном наборе кодировок .NET
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var path = ctx.Game("Globals", "Tleader.dbf");
        // The English table is required; without it the step stops before anything is written.
        if (!File.Exists(path))
            throw new FileNotFoundException($"нет {path}", path);
        // The base game table is decoded as code page 1252, the localization layer's copy as code
        // page 866.
        Write(ctx, "en", path, Encoding.GetEncoding(1252));
        var l10n = ctx.L10n("Globals", "Tleader.dbf");
        // A missing Russian layer is not an error: ru is skipped with a message. When L10n returns
        // null, the message names the layer instead of a path.
        if (l10n is not null && File.Exists(l10n))
            Write(ctx, "ru", l10n, Encoding.GetEncoding(866));
        else
            ctx.Say($"нет {l10n ?? "слоя русификации"} — ru пропущен");
    }

    private static void Write(ImportContext ctx, string lang, string path, Encoding encoding)
    {
        var (races, count) = Build(path, encoding);
        // Written under DataDir at ui/leader-names.<lang>.json, indented as PyJson.Indented does
        // with 1, and ended with a newline.
        ImportFiles.WriteText(
            Path.Combine(ctx.DataDir, "ui", $"leader-names.{lang}.json"),
            PyJson.Indented(races, 1) + "\n");
        ctx.Say($"{lang}: {count} имён -> data/ui/leader-names.{lang}.json");
    }

    internal static (PyObj Races, int Count) Build(string path, Encoding encoding)
    {
        var races = new PyObj();
        int count = 0;
        foreach (var row in ReadDbf(path, encoding))
        {
            // Race keys are upper-cased, so rows that spell a race in different case land in one
            // group.
            var race = PyCompat.Upper(Field(row, "RACE_ID", path));
            // The first row of a race creates both lists, so every race in the output has Male and
            // Female, possibly empty.
            if (races[race] is not PyObj names)
                races[race] = names = new PyObj
                {
                    ["Male"] = new List<string>(),
                    ["Female"] = new List<string>(),
                };
            // Only "T" in any case means male; "F", blank or any other value counts as female.
            var sex = PyCompat.Upper(Field(row, "SEX_M", path)) == "T" ? "Male" : "Female";
            ((List<string>)names[sex]).Add(Field(row, "TEXT", path));
            // The count is of rows, so a repeated name is counted each time it appears.
            count++;
        }

        // Result shape: {"Races": {RACE: {"Male": [...], "Female": [...]}}}.
        return (new PyObj { ["Races"] = races }, count);
    }

    private static string Field(Dictionary<string, string> row, string name, string path)
    {
        // A missing column fails the whole import with the file path and field name.
        return row.TryGetValue(name, out var value)
            ? value
            : throw new InvalidDataException($"{path}: нет поля {name}");
    }

    /// <summary>Записи таблицы dBASE (<see cref="DbfTable.ReadText"/>) как текст полей без
    /// пробелов по краям.</summary>
    internal static List<Dictionary<string, string>> ReadDbf(string path, Encoding encoding)
    {
        ArgumentNullException.ThrowIfNull(encoding);
        var (fields, records) = DbfTable.ReadText(path, encoding);
        var rows = new List<Dictionary<string, string>>();
        foreach (var record in records)
        {
            var row = new Dictionary<string, string>(StringComparer.Ordinal);
            // record[f] pairs with fields[f] by position; names match case-sensitively, and if two
            // columns share a name the later value wins.
            for (var f = 0; f < fields.Count; f++)
                row[fields[f].Name] = PyCompat.Strip(record[f]);
            rows.Add(row);
        }

        return rows;
    }
}

/// <summary>Подготовленный кадр; одной строкой итога.
/// <see cref="At"/> — сдвиг обрезки в полной картинке, null — обрезка выключена.
/// <see cref="Keyed"/> — пикселей цвета ключа, сделанных прозрачными.</summary>
public sealed record FrameDone(
    string Rel, int Width, int Height, string Sha, int Keyed, (int X, int Y)? At);

/// <summary>PNG без внешних зависимостей. <see cref="RgbaImage"/> — строки сверху вниз,
/// 4 байта на пиксель, r g b a.</summary>
public static class PngCodec
{
    /// <summary>
    /// The fixed eight-byte PNG file signature, checked by Decode and written first by Encode.
    /// </summary>
    private static readonly byte[] Signature =
        [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <param name="keyIndex">Индекс цвета ключа палитры или null.</param>
    /// <param name="opaque">Каждый пиксель делается непрозрачным.</param>
    public static RgbaImage Decode(byte[] data, int? keyIndex = null, bool opaque = false)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length < 8 || !data.AsSpan(0, 8).SequenceEqual(Signature))
            throw new InvalidDataException("не PNG");

        // width and height at 0 mean no IHDR was seen, which the check after the loop rejects.
        int width = 0, height = 0, depth = 0, color = -1;
        byte[]? palette = null;
        byte[]? alpha = null;
        using var idat = new MemoryStream();
        int p = 8;
        // Each chunk is a 4-byte big-endian length, a 4-byte type, the body and a 4-byte CRC. The
        // loop needs at least length and type, and stops at IEND or when fewer than 8 bytes
        // remain.
        while (p + 8 <= data.Length)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(p));
            var type = data.AsSpan(p + 4, 4);
            // The bound includes the trailing CRC, hence 12 + length.
            if (length < 0 || p + 12 + length > data.Length)
                throw new InvalidDataException("PNG обрывается");
            var body = data.AsSpan(p + 8, length);
            // IDAT bodies are appended in order, since one zlib stream may be split over several
            // chunks; chunk types not listed are skipped.
            if (type.SequenceEqual("IHDR"u8))
            {
                if (body.Length < 13)
                    throw new InvalidDataException("PNG: IHDR короче 13 байт");
                width = BinaryPrimitives.ReadInt32BigEndian(body);
                height = BinaryPrimitives.ReadInt32BigEndian(body[4..]);
                depth = body[8];
                color = body[9];
                if (body[12] != 0)
                    throw new InvalidDataException("чересстрочный PNG не разбирается");
            }
            else if (type.SequenceEqual("PLTE"u8))
                palette = body.ToArray();
            else if (type.SequenceEqual("tRNS"u8))
                alpha = body.ToArray();
            else if (type.SequenceEqual("IDAT"u8))
                idat.Write(body);
            else if (type.SequenceEqual("IEND"u8))
                break;
            p += 12 + length;
        }

        if (width <= 0 || height <= 0)
            throw new InvalidDataException("PNG без IHDR");
        // Samples per pixel for each PNG colour type.
        var components = color switch
        {
            0 => 1, // оттенки серого
            2 => 3, // цвет
            3 => 1, // индексы
            4 => 2, // оттенки серого и прозрачность
            6 => 4, // цвет и прозрачность
            _ => throw new InvalidDataException($"PNG: вид цвета {color}"),
        };
        // картинки без палитры разбираются только по одному байту на канал
        if (color != 3 && depth != 8)
            throw new InvalidDataException($"PNG: {depth} бит на канал не разбирается");
        if (color == 3 && depth is not (1 or 2 or 4 or 8))
            throw new InvalidDataException($"PNG: палитра {depth} бит");
        int bitsPerPixel = components * depth;
        // Row length in bytes, rounded up for sub-byte depths: width 5 with a 4-bit palette gives
        // (20 + 7) / 8 = 3 bytes.
        long rowBytes = (((long)width * bitsPerPixel) + 7) / 8;
        // Rejects sizes whose RGBA output or filtered buffer would exceed the largest array .NET
        // allows; the products are computed in long so they cannot overflow first.
        if ((long)width * height > Array.MaxLength / 4
            || (rowBytes + 1) * height > Array.MaxLength)
            throw new InvalidDataException($"PNG: картинка {width}x{height} слишком велика");
        int stride = (int)rowBytes;
        // Filters look back one whole pixel, or one byte when a pixel is smaller than a byte: 4
        // for 8-bit RGBA, 1 for a 2-bit palette.
        int filterStep = Math.Max(1, bitsPerPixel / 8);
        // Each row carries a leading filter-type byte, hence stride + 1 per row; Inflate stops at
        // that length and ignores anything beyond it.
        var raw = Inflate(idat.ToArray(), (stride + 1) * height);
        Unfilter(raw, stride, height, filterStep);

        var pixels = new byte[width * height * 4];
        for (int row = 0; row < height; row++)
        {
            // The +1 skips the row's filter byte.
            int r = (row * (stride + 1)) + 1;
            for (int x = 0; x < width; x++)
            {
                int o = ((row * width) + x) * 4;
                switch (color)
                {
                    case 0:
                        pixels[o] = pixels[o + 1] = pixels[o + 2] = raw[r + x];
                        pixels[o + 3] = 255;
                        break;
                    case 2:
                        pixels[o] = raw[r + (x * 3)];
                        pixels[o + 1] = raw[r + (x * 3) + 1];
                        pixels[o + 2] = raw[r + (x * 3) + 2];
                        pixels[o + 3] = 255;
                        break;
                    case 4:
                        pixels[o] = pixels[o + 1] = pixels[o + 2] = raw[r + (x * 2)];
                        pixels[o + 3] = raw[r + (x * 2) + 1];
                        break;
                    case 6:
                        Buffer.BlockCopy(raw, r + (x * 4), pixels, o, 4);
                        break;
                    default: // 3: индексы, один, два, четыре или восемь бит на точку
                        // Sub-byte indices are packed high bits first. At depth 2, x = 5 reads
                        // byte 10 / 8 = 1, shifts right by 8 - 2 - 10 % 8 = 4, and masks with 3.
                        int index = depth == 8
                            ? raw[r + x]
                            : (raw[r + (x * depth / 8)]
                                >> (8 - depth - (x * depth % 8))) & ((1 << depth) - 1);
                        // The key index becomes exact magenta instead of its palette colour, so
                        // CutKey later makes it transparent; this happens only when the palette
                        // has an entry for it. An index with no palette entry keeps the zero RGB
                        // of the new array.
                        if (keyIndex == index && palette is not null && index * 3 + 2 < palette.Length)
                        {
                            pixels[o] = 255;
                            pixels[o + 1] = 0;
                            pixels[o + 2] = 255;
                        }
                        else if (palette is not null && index * 3 + 2 < palette.Length)
                        {
                            pixels[o] = palette[index * 3];
                            pixels[o + 1] = palette[(index * 3) + 1];
                            pixels[o + 2] = palette[(index * 3) + 2];
                        }

                        // tRNS gives per-index alpha; indices past its end, or images without it,
                        // are opaque. tRNS is read only for palette images here.
                        pixels[o + 3] = alpha is { } a && index < a.Length
                            ? a[index]
                            : (byte)255;
                        break;
                }

                // opaque overrides any alpha set above, including tRNS and the colour types that
                // carry alpha.
                if (opaque)
                    pixels[o + 3] = 255;
            }
        }

        return new RgbaImage(width, height, pixels);
    }

    public static byte[] Encode(RgbaImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        int stride = image.Width * 4;
        // Each row is copied after a zero filter byte, meaning filter type None, which the new
        // array already holds.
        var raw = new byte[(stride + 1) * image.Height];
        for (int y = 0; y < image.Height; y++)
            Buffer.BlockCopy(image.Pixels, y * stride, raw, (y * (stride + 1)) + 1, stride);
        using var packed = new MemoryStream();
        // leaveOpen keeps packed usable after the zlib stream is disposed. The inner using block
        // flushes all compressed data into packed before ToArray below.
        using (var zlib = new ZLibStream(packed, CompressionLevel.SmallestSize, leaveOpen: true))
            zlib.Write(raw);

        using var png = new MemoryStream();
        png.Write(Signature);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, image.Width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), image.Height);
        // 8 bits per channel and colour type 6 (RGBA); the compression, filter and interlace bytes
        // stay 0.
        header[8] = 8;
        header[9] = 6;
        Chunk(png, "IHDR"u8, header);
        Chunk(png, "IDAT"u8, packed.ToArray());
        Chunk(png, "IEND"u8, []);
        return png.ToArray();
    }

    private static void Chunk(Stream png, ReadOnlySpan<byte> type, byte[] body)
    {
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, body.Length);
        png.Write(length);
        // The CRC covers type and body but not the length, starting from all ones and inverted at
        // the end.
        uint crc = Crc(Crc(0xFFFFFFFFu, type), body) ^ 0xFFFFFFFFu;
        png.Write(type);
        png.Write(body);
        Span<byte> sum = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(sum, crc);
        png.Write(sum);
    }

    private static readonly uint[] CrcTable = BuildCrcTable();

    /// <summary>
    /// The reflected CRC-32 table PNG uses, one entry per byte value.
    /// </summary>
    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[n] = c;
        }

        return table;
    }

    private static uint Crc(uint crc, ReadOnlySpan<byte> data)
    {
        // Byte-at-a-time table update; chaining calls extends one running CRC over several spans.
        foreach (byte b in data)
            crc = CrcTable[(int)(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    private static byte[] Inflate(byte[] packed, int expected)
    {
        using var zlib = new ZLibStream(new MemoryStream(packed), CompressionMode.Decompress);
        using var raw = new MemoryStream();
        var buffer = new byte[81920];
        // Reads at most 81920 bytes at a time and never past expected; a stream that ends early
        // throws instead of yielding short rows.
        while (raw.Length < expected)
        {
            int got = zlib.Read(buffer, 0, (int)Math.Min(buffer.Length, expected - raw.Length));
            if (got <= 0)
                throw new InvalidDataException("PNG: данных меньше, чем строк");
            raw.Write(buffer, 0, got);
        }

        return raw.ToArray();
    }

    private static void Unfilter(byte[] raw, int stride, int height, int bpp)
    {
        for (int row = 0; row < height; row++)
        {
            // prev is the first data byte of the current row and above the same spot in the
            // previous row; above is negative on row 0, but it is never read there.
            int r = row * (stride + 1);
            int prev = r + 1;
            int above = prev - (stride + 1);
            byte filter = raw[r];
            // Works in place, left to right and top to bottom, so left, up and upLeft are already
            // decoded values, as the filters require. Changing the loop order would break this.
            for (int x = 0; x < stride; x++)
            {
                int left = x < bpp ? 0 : raw[prev + x - bpp];
                int up = row == 0 ? 0 : raw[above + x];
                int upLeft = x < bpp || row == 0 ? 0 : raw[above + x - bpp];
                // The byte cast wraps additions modulo 256. Filter 3 adds the floor of the mean of
                // left and up, and an unknown filter type aborts.
                raw[prev + x] = filter switch
                {
                    0 => raw[prev + x],
                    1 => (byte)(raw[prev + x] + left),
                    2 => (byte)(raw[prev + x] + up),
                    3 => (byte)(raw[prev + x] + ((left + up) >> 1)),
                    4 => (byte)(raw[prev + x] + Paeth(left, up, upLeft)),
                    _ => throw new InvalidDataException($"PNG: фильтр строки {filter}"),
                };
            }
        }
    }

    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c;
        int pa = Math.Abs(p - a);
        int pb = Math.Abs(p - b);
        int pc = Math.Abs(p - c);
        // Picks the neighbour closest to a + b - c, preferring a and then b on ties. For a=10,
        // b=20, c=15: p=15, distances 5, 5 and 0, so c is chosen.
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }
}
