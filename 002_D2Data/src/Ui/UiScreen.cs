using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.Encodings.Web;

namespace D2.Data.Ui;

/// <summary>Описание экрана: список элементов с координатами и спрайтами по имени.</summary>
public sealed record UiScreen
{
    /// <summary>Имя экрана — ключ описания.</summary>
    public required string Id { get; init; }
    public UiRect Design { get; init; } = new(0, 0, 800, 600);
    /// <summary>Имя спрайта фона; пусто — фона нет.</summary>
    public string Background { get; init; } = "";
    /// <summary>Имя спрайта курсора; пусто — курсора нет.</summary>
    public string Cursor { get; init; } = "";
    /// <summary>
    /// Empty by default, so a screen read without this key gets an empty list, not null. Legacy
    /// works the same way.
    /// </summary>
    public IReadOnlyList<UiElement> Elements { get; init; } = [];
    /// <summary>Вызовы, не разобранные в элементы; хранятся строкой, как в исходном скрипте.</summary>
    public IReadOnlyList<string> Legacy { get; init; } = [];
}

/// <summary>Чтение и запись описаний экранов в JSON.</summary>
public static class UiScreens
{
    /// <summary>Индентированный JSON без null'ов и без пустых коллекций.</summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { SkipEmptyLists } }
    };

    /// <summary>Свойства со значением null и пустые коллекции в файл не пишутся.</summary>
    private static void SkipEmptyLists(JsonTypeInfo type)
    {
        // This covers every property and takes over from WhenWritingNull. Strings are not
        // collections, so an empty Background or Cursor is still written.
        foreach (var property in type.Properties)
            property.ShouldSerialize = (_, value) =>
                value is not null && (value is not System.Collections.ICollection collection || collection.Count > 0);
    }

    /// <summary>
    /// No naming policy is set and reading is case-sensitive, so keys must match the property names
    /// exactly.
    /// </summary>
    public static string ToJson(IEnumerable<UiScreen> screens) => JsonSerializer.Serialize(screens, Json);

    /// <summary>
    /// A JSON null gives FormatException and [] gives an empty list. A screen without Id throws
    /// JsonException.
    /// </summary>
    public static IReadOnlyList<UiScreen> FromJson(string json) =>
        JsonSerializer.Deserialize<List<UiScreen>>(json, Json) ?? throw new FormatException("пустой список экранов");

    public static IReadOnlyList<UiScreen> Load(string path) => FromJson(File.ReadAllText(path));

    public static void Save(string path, IEnumerable<UiScreen> screens) => File.WriteAllText(path, ToJson(screens));

    /// <summary>База + оверлей: оверлей побеждает описания по <c>id</c>, новые добавляются в конец.</summary>
    public static IReadOnlyList<UiScreen> Merge(IEnumerable<UiScreen> baseSet, IEnumerable<UiScreen> overlay)
    {
        ArgumentNullException.ThrowIfNull(baseSet);
        ArgumentNullException.ThrowIfNull(overlay);
        // Duplicate ids in the overlay, ignoring case, throw ArgumentException.
        var over = overlay.ToDictionary(s => s.Id, StringComparer.OrdinalIgnoreCase);
        // Remove consumes each overlay entry. Only the first base screen with an id is replaced,
        // and what remains in over is new.
        var result = baseSet.Select(s => over.Remove(s.Id, out var o) ? o : s).ToList();
        result.AddRange(over.Values);
        return result;
    }
}
