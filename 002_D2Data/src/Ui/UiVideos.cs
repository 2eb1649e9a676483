using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace D2.Data.Ui;

/// <summary>Видео интерфейса (вне корпуса — сами файлы остаются у пользователя).</summary>
public sealed record UiVideo
{
    public required string Name { get; init; }
    public required string Source { get; init; }
    public required string File { get; init; }
    public int W { get; init; }
    public int H { get; init; }
    public double Fps { get; init; }
    public int Frames { get; init; }
    public double Duration { get; init; }
    public bool Audio { get; init; }
    public required string Sha256 { get; init; }
    /// <summary>
    /// False when either dimension is zero or negative, so entries without a frame size count as
    /// having no video.
    /// </summary>
    [JsonIgnore] public bool HasVideo => W > 0 && H > 0;
}

/// <summary>Опись роликов: разборщик пишет, корпус читает; имя и размеры ролика — в одном месте.</summary>
public static class UiVideos
{
    /// <summary>
    /// Names are written camelCase and read case-insensitively. Relaxed escaping leaves non-ASCII
    /// names unescaped in the written file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static string ToJson(IEnumerable<UiVideo> videos) => JsonSerializer.Serialize(videos, Json);

    /// <summary>
    /// A JSON null list is rejected. An entry missing Name, Source, File or Sha256 fails as a
    /// required member.
    /// </summary>
    public static IReadOnlyList<UiVideo> FromJson(string json)
        => JsonSerializer.Deserialize<List<UiVideo>>(json, Json) ?? throw new System.FormatException("пустая опись роликов");

    public static IReadOnlyList<UiVideo> Load(string path) => FromJson(File.ReadAllText(path));

    /// <summary>The video on the user's side (the corpus holds only the index).</summary>
    public static string PathOf(UiVideo video, string videoRoot)
        => System.IO.Path.Combine(videoRoot, video.File.Replace('/', System.IO.Path.DirectorySeparatorChar));

    /// <summary>Overlay replaces its own clips' entries (owners of the same Name); stock ones stay.</summary>
    public static IReadOnlyList<UiVideo> Merge(IEnumerable<UiVideo> baseSet, IEnumerable<UiVideo> overlay)
    {
        System.ArgumentNullException.ThrowIfNull(baseSet);
        System.ArgumentNullException.ThrowIfNull(overlay);
        // Names compare case-insensitively. Two overlay entries with one name make ToDictionary
        // throw.
        var over = overlay.ToDictionary(v => v.Name, System.StringComparer.OrdinalIgnoreCase);
        // Remove hands out each replacement once and keeps the base order. If the base repeats a
        // name, only its first entry is replaced.
        var result = baseSet.Select(v => over.Remove(v.Name, out var replacement) ? replacement : v).ToList();
        // Overlay entries that matched no base name are new and go after the stock ones.
        result.AddRange(over.Values);
        return result;
    }

    /// <returns>The map by name (first one wins).</returns>
    public static IReadOnlyDictionary<string, UiVideo> ByName(IEnumerable<UiVideo> videos)
    {
        System.ArgumentNullException.ThrowIfNull(videos);
        var map = new Dictionary<string, UiVideo>(System.StringComparer.OrdinalIgnoreCase);
        // Later entries with an already seen name are dropped silently.
        foreach (var video in videos) map.TryAdd(video.Name, video);
        return map;
    }
}
