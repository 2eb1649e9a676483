using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;

namespace D2.Data.Ui;

/// <summary>
/// Кадр UI-графики: имя, архив, путь к файлу, размеры и хеш содержимого.
/// </summary>
public sealed record UiAsset
{
    /// <summary>Имя кадра.</summary>
    public required string Name { get; init; }
    /// <summary>Архив (семейство), которому принадлежит кадр.</summary>
    public required string Archive { get; init; }
    /// <summary>Путь кадра от корня данных, с разделителем <c>/</c>.</summary>
    public required string File { get; init; }
    public int W { get; init; }
    public int H { get; init; }
    public required string Sha256 { get; init; }

    /// <summary>Имя анимации, к которой относится кадр; null — кадр вне анимаций.</summary>
    public string? Anim { get; init; }
}

/// <summary>Чтение кадров из JSON и выборки по ним.</summary>
public static class UiAssets
{
    /// <summary>
    /// Keys are written in camelCase but read case-insensitively, so Name and name load alike. A
    /// null Anim is omitted.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static string ToJson(IEnumerable<UiAsset> assets) => JsonSerializer.Serialize(assets, Json);

    /// <summary>
    /// A JSON null gives FormatException and [] gives an empty list. A frame missing a required
    /// property throws JsonException.
    /// </summary>
    public static IReadOnlyList<UiAsset> FromJson(string json) =>
        JsonSerializer.Deserialize<List<UiAsset>>(json, Json) ?? throw new FormatException("пустой список кадров");

    public static IReadOnlyList<UiAsset> Load(string path) => FromJson(File.ReadAllText(path));

    /// <summary>Кадры с заданной <see cref="UiAsset.Anim" />, сгруппированные по её имени и упорядоченные
    /// по <see cref="UiAsset.Name" />.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<UiAsset>> Animations(IEnumerable<UiAsset> assets)
    {
        ArgumentNullException.ThrowIfNull(assets);
        // Frames without Anim are skipped. Anim names differing only in case share one group.
        return assets.Where(a => a.Anim is not null)
            .GroupBy(a => a.Anim!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g =>
            {
                // This is ordinal order, so frame10 sorts before frame2. Numbered names need zero
                // padding to sort numerically.
                IReadOnlyList<UiAsset> frames = [.. g.OrderBy(a => a.Name, StringComparer.Ordinal)]; return frames;
            }, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Путь кадра на диске: корень данных, объединённый с <see cref="UiAsset.File"/>.</summary>
    public static string PathOf(UiAsset asset, string assetsRoot) =>
        Path.Combine(assetsRoot, asset.File.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>База + оверлей: оверлей побеждает кадр с тем же архивом и именем, новые добавляются в конец.</summary>
    public static IReadOnlyList<UiAsset> Merge(IEnumerable<UiAsset> baseSet, IEnumerable<UiAsset> overlay)
    {
        static string Key(UiAsset a) => a.Archive + "/" + a.Name;
        ArgumentNullException.ThrowIfNull(baseSet);
        ArgumentNullException.ThrowIfNull(overlay);
        // Keys compare case-insensitively. Duplicate keys in the overlay throw ArgumentException.
        var over = overlay.ToDictionary(Key, StringComparer.OrdinalIgnoreCase);
        // Remove consumes each overlay entry. Only the first base frame with a key is replaced,
        // and what remains in over is new.
        var result = baseSet.Select(a => over.Remove(Key(a), out var replacement) ? replacement : a).ToList();
        result.AddRange(over.Values);
        return result;
    }

    /// <summary>
    /// Archive is ignored here. For a name shared across archives or differing only in case, the
    /// first frame listed wins.
    /// </summary>
    public static IReadOnlyDictionary<string, UiAsset> ByName(IEnumerable<UiAsset> assets)
    {
        Dictionary<string, UiAsset> result = new(StringComparer.OrdinalIgnoreCase);
        foreach (var asset in assets) result.TryAdd(asset.Name, asset);
        return result;
    }
}
