using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using D2.Rules.Map;

namespace D2.Data.Play;

/// <summary>JSON-сериализация слепка: сетки клеток — base64 сырых байт; план — по клеткам.</summary>
public static class SaveJson
{
    /// <summary>Правила сериализации слепка: сетки клеток — base64 сырых байт, id — без учёта регистра.</summary>
    public static readonly JsonSerializerOptions Options = Create();

    private static JsonSerializerOptions Create()
    {
        var o = new JsonSerializerOptions
        {
            WriteIndented = false,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            IgnoreReadOnlyProperties = true,
            IncludeFields = false,
        };
        // These converters are checked before the built-in ones. The factory claims every
        // IReadOnlyDictionary with string keys.
        o.Converters.Add(new TileGridConverter());
        o.Converters.Add(new BoolGridConverter());
        o.Converters.Add(new ByteGridConverter());
        o.Converters.Add(new PlanConverter());
        o.Converters.Add(new IdDictionaryConverterFactory());
        // Enums are written and read by name instead of number.
        o.Converters.Add(new JsonStringEnumConverter());
        return o;
    }

    /// <summary>Сетки как массив байт: ширина, высота и данные по строкам в base64.</summary>
    private abstract class GridConverter<T> : JsonConverter<T[,]>
    {
        /// <summary>Кодировка клетки в байт.</summary>
        protected abstract byte Encode(T value);

        /// <summary>Обратная кодировка.</summary>
        protected abstract T Decode(byte value);

        /// <summary>Читает поля w, h и data (base64).</summary>
        public override T[,] Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // The -1 start values make a missing w or h fail the size check below.
            var w = -1;
            var h = -1;
            byte[]? raw = null;
            if (reader.TokenType != JsonTokenType.StartObject)
                throw new JsonException("сетка: ждали объект");
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                var name = reader.GetString() ?? "";
                // This moves from the property name to its value.
                reader.Read();
                switch (name)
                {
                    case "w": w = reader.GetInt32(); break;
                    case "h": h = reader.GetInt32(); break;
                    case "data": raw = reader.GetBytesFromBase64(); break;
                    // Unknown fields are skipped together with any nested content.
                    default: reader.Skip(); break;
                }
            }
            // The data must hold exactly w*h bytes, for example 6 for a 3×2 grid.
            if (w < 0 || h < 0 || raw is null || raw.Length != w * h)
                throw new JsonException($"сетка {w}×{h}: данных {(raw is null ? 0 : raw.Length)}");
            // The first dimension is the width, so cells are indexed [x, y].
            var grid = new T[w, h];
            for (var y = 0; y < h; y++)
            {
                // Bytes are in row order. In a grid 3 wide, cell (2,1) is byte 1*3+2 = 5.
                for (var x = 0; x < w; x++) grid[x, y] = Decode(raw[y * w + x]);
            }
            return grid;
        }

        /// <summary>Пишет поля w, h и data (base64).</summary>
        public override void Write(Utf8JsonWriter writer, T[,] value, JsonSerializerOptions options)
        {
            // Dimension 0 is the width and dimension 1 the height, matching Read.
            var w = value.GetLength(0);
            var h = value.GetLength(1);
            var raw = new byte[w * h];
            for (var y = 0; y < h; y++)
            {
                for (var x = 0; x < w; x++) raw[y * w + x] = Encode(value[x, y]);
            }
            writer.WriteStartObject();
            writer.WriteNumber("w", w);
            writer.WriteNumber("h", h);
            writer.WriteBase64String("data", raw);
            writer.WriteEndObject();
        }
    }

    /// <summary>Тайлы сетки в сырые байты.</summary>
    private sealed class TileGridConverter : GridConverter<Tile>
    {
        /// <summary>Байт тайла — его сырой код.</summary>
        protected override byte Encode(Tile value) => value.Raw;
        /// <summary>Байт в тайл.</summary>
        protected override Tile Decode(byte value) => new(value);
    }

    /// <summary>Булевы сетки по байту.</summary>
    private sealed class BoolGridConverter : GridConverter<bool>
    {
        /// <summary>true/false как 1/0.</summary>
        protected override byte Encode(bool value) => value ? (byte)1 : (byte)0;
        /// <summary>Обратно.</summary>
        protected override bool Decode(byte value) => value != 0;
    }

    /// <summary>Байтовые сетки как есть.</summary>
    private sealed class ByteGridConverter : GridConverter<byte>
    {
        /// <summary>Идентично.</summary>
        protected override byte Encode(byte value) => value;
        /// <summary>Идентично.</summary>
        protected override byte Decode(byte value) => value;
    }

    /// <summary>План — список клетками с существами.</summary>
    private sealed class PlanConverter : JsonConverter<IReadOnlyDictionary<(int X, int Y), IReadOnlyList<string>>>
    {
        /// <summary>Читает клетки плана и превращает обратно в пару-ключ.</summary>
        public override IReadOnlyDictionary<(int X, int Y), IReadOnlyList<string>> Read(
            ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Tuple keys can't be JSON property names, so the plan is a list of X, Y and Ids
            // entries. A JSON null gives an empty plan.
            var entries = JsonSerializer.Deserialize<List<PlanEntry>>(ref reader, options) ?? new();
            var plan = new Dictionary<(int, int), IReadOnlyList<string>>();
            // If a cell appears twice, the later entry wins.
            foreach (var e in entries) plan[(e.X, e.Y)] = e.Ids;
            return plan;
        }

        /// <summary>Пишет клетки плана по строкам, а в строке — по столбцам.</summary>
        public override void Write(
            Utf8JsonWriter writer, IReadOnlyDictionary<(int X, int Y), IReadOnlyList<string>> value, JsonSerializerOptions options)
            => JsonSerializer.Serialize(
                writer,
                value
                    .Select(p => new PlanEntry(p.Key.X, p.Key.Y, p.Value))
                    .OrderBy(p => p.Y)
                    .ThenBy(p => p.X)
                    .ToList(),
                options);
    }

    /// <summary>
    /// Write sorts entries by Y and then X, so equal plans always give the same text.
    /// </summary>
    private sealed record PlanEntry(int X, int Y, IReadOnlyList<string> Ids);

    /// <summary>Словари с ключом-id: при чтении без учёта регистра, при записи по порядку ключей.</summary>
    private sealed class IdDictionaryConverterFactory : JsonConverterFactory
    {
        /// <summary>Сериализуемся только IReadOnlyDictionary&lt;string,T&gt;.</summary>
        public override bool CanConvert(Type typeToConvert)
            => typeToConvert.IsGenericType
               && typeToConvert.GetGenericTypeDefinition() == typeof(IReadOnlyDictionary<,>)
               && typeToConvert.GetGenericArguments()[0] == typeof(string);

        /// <summary>Закрывает конвертер конкретным T и создаёт его через рефлексию.</summary>
        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        {
            // The value type T is taken from IReadOnlyDictionary<string, T>.
            var valueType = typeToConvert.GetGenericArguments()[1];
            return (JsonConverter)Activator.CreateInstance(
                typeof(IdDictionaryConverter<>).MakeGenericType(valueType))!;
        }
    }

    /// <summary>Словарь id без учёта регистра: обычный объект, компаратор переносится в десериализованный.</summary>
    private sealed class IdDictionaryConverter<T> : JsonConverter<IReadOnlyDictionary<string, T>>
    {
        /// <summary>Читает обычный объект JSON и переносит в OrdinalIgnoreCase.</summary>
        public override IReadOnlyDictionary<string, T> Read(
            ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var raw = JsonSerializer.Deserialize<Dictionary<string, T>>(ref reader, options) ?? new();
            // The copy gets the case-insensitive comparer. Keys differing only in case make the
            // constructor throw ArgumentException.
            return new Dictionary<string, T>(raw, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Пишет обычный объект JSON.</summary>
        public override void Write(Utf8JsonWriter writer, IReadOnlyDictionary<string, T> value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            // Ordinal key order keeps the output independent of insertion order.
            foreach (var (key, v) in value.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                writer.WritePropertyName(key);
                // Values go through the same options, so nested grids, plans and enums use these
                // converters.
                JsonSerializer.Serialize(writer, v, options);
            }
            writer.WriteEndObject();
        }
    }
}
