using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace D2.Data.Dbf;

/// <summary>Описание поля dBASE: имя, тип (C, N, L, D, …), ширина и знаки после запятой.</summary>
public sealed record DbfField(string Name, char Type, int Length, int Decimals);

/// <summary>
/// Таблица dBASE III игры: поля в порядке файла и неудалённые записи в порядке файла.
/// Значения типизированы: C и D — строка без хвостовых пробелов, N — <c>long</c> (или
/// <c>double</c>, если есть знаки после запятой), L — <c>bool</c>; пустое поле — <c>null</c>.
/// </summary>
public sealed class DbfTable
{
    public DbfTable(IReadOnlyList<DbfField> fields, IReadOnlyList<IReadOnlyList<object?>> rows)
    {
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentNullException.ThrowIfNull(rows);
        Fields = fields;
        // Columns are looked up by name ignoring case; a repeated name keeps the last field, as
        // the text reader below does.
        var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < fields.Count; i++)
            columns[fields[i].Name] = i;
        Rows = [.. rows.Select(values => values.Count == fields.Count
            ? new DbfRow(fields, columns, [.. values])
            : throw new InvalidDataException($"строка из {values.Count} значений при {fields.Count} полях"))];
    }

    public IReadOnlyList<DbfField> Fields { get; }

    public IReadOnlyList<DbfRow> Rows { get; }

    /// <summary>Файл .dbf; кодировка текста — по байту языкового драйвера (по умолчанию cp1251).</summary>
    public static DbfTable Read(string path) => Read(path, null);

    /// <summary>Файл .dbf в заданной кодировке (<c>null</c> — по байту языкового драйвера).</summary>
    public static DbfTable Read(string path, Encoding? encoding)
    {
        var (fields, records) = ReadText(path, encoding);
        return new DbfTable(fields, [.. records.Select(r => (IReadOnlyList<object?>)[.. fields.Select((f, i) => Parse(f, r[i], path))])]);
    }

    /// <summary>Заголовок dBASE читается вручную: число записей, смещение первой записи
    /// и ширина записи берутся из заголовка, описания полей идут по 32 байта до 0x0D.
    /// Записи — сырой текст полей (с набивкой), удалённые ('*') пропущены.</summary>
    internal static (List<DbfField> Fields, List<string[]> Records) ReadText(string path, Encoding? encoding)
    {
        var data = File.ReadAllBytes(path);
        if (data.Length < 32)
            throw new InvalidDataException($"{path}: не dBASE (короче заголовка)");
        // Offset 4 holds the record count, 8 the header length (first record offset), 10 the
        // record width.
        var count = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4));
        var dataAt = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(8));
        var width = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(10));
        encoding ??= EncodingOf(data[29]);

        // описания полей: имя, тип, длина, знаки, по 32 байта, после идёт возврат каретки
        var fields = new List<DbfField>();
        var at = 32;
        for (;;)
        {
            if (at >= data.Length)
                throw new InvalidDataException($"{path}: заголовок полей без конца (0x0D)");
            if (data[at] == 0x0D)
                break;
            // Needs the bytes at offsets 11 (type), 16 (length, 0..255) and 17 (decimals) of the
            // descriptor; names are the first 11 bytes up to a zero byte.
            if (at + 18 > data.Length)
                throw new InvalidDataException($"{path}: описание поля обрывается");
            var span = data.AsSpan(at, 11);
            var zero = span.IndexOf((byte)0);
            fields.Add(new DbfField(Encoding.ASCII.GetString(zero < 0 ? span : span[..zero]),
                char.ToUpperInvariant((char)data[at + 11]), data[at + 16], data[at + 17]));
            at += 32;
        }

        var records = new List<string[]>();
        for (ulong i = 0; i < count; i++)
        {
            // In long so count times width cannot overflow before the bounds check.
            var start = dataAt + ((long)i * width);
            if (start + width > data.Length)
                throw new InvalidDataException($"{path}: запись {i} за концом файла");
            // первый байт записи — признак удаления: '*' — запись удалена
            var record = data.AsSpan((int)start, width);
            if (record.Length > 0 && record[0] == 0x2A)
                continue;

            var values = new string[fields.Count];
            // Skips the deletion-flag byte; fields follow in descriptor order.
            var position = 1;
            for (var f = 0; f < fields.Count; f++)
            {
                // поле, выходящее за ширину записи, обрезается по её концу
                var available = Math.Clamp(record.Length - position, 0, fields[f].Length);
                values[f] = encoding.GetString(record.Slice(Math.Min(position, record.Length), available));
                position += fields[f].Length;
            }

            records.Add(values);
        }

        return (fields, records);
    }

    /// <summary>Кодировка по байту языкового драйвера (смещение 29): DOS-кириллица 866,
    /// Windows 1250, иначе — Windows 1251, кодировка таблиц игры.</summary>
    private static Encoding EncodingOf(byte languageDriver)
    {
        // cp866 и cp1251 — не в обычном наборе кодировок .NET
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(languageDriver switch
        {
            0x26 or 0x65 => 866,
            0xC8 => 1250,
            _ => 1251,
        });
    }

    /// <summary>Текст поля → значение по типу поля; пустое поле — <c>null</c>.</summary>
    private static object? Parse(DbfField field, string raw, string path)
    {
        // Padding is spaces, sometimes zero bytes.
        var text = raw.TrimEnd(' ', '\0');
        var blank = text.Trim().Length == 0;
        switch (field.Type)
        {
            case 'N' or 'F':
                if (blank) return null;
                var number = text.Trim();
                if (field.Decimals == 0 && long.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var whole))
                    return whole;
                if (double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var real))
                    return real;
                throw new InvalidDataException($"{path}: поле {field.Name}: не число «{number}»");
            case 'L':
                // '?' and blank are "not set".
                return text.Trim().ToUpperInvariant() switch
                {
                    "T" or "Y" => true,
                    "F" or "N" => false,
                    _ => null,
                };
            default:
                return blank ? null : text;
        }
    }
}
