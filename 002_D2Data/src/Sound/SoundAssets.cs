using System.Text.Json;
using System.Text.Json.Serialization;

namespace D2.Data.Sound;

/// <summary>Одна звуковая единица архива.</summary>
public sealed record SoundInfo
{
    [JsonPropertyName("name")] public required string Name { get; init; }
    [JsonPropertyName("file")] public required string File { get; init; }
    [JsonPropertyName("codec")] public string Codec { get; init; } = "";
    [JsonPropertyName("rate")] public int Rate { get; init; }
    [JsonPropertyName("channels")] public int Channels { get; init; }
    [JsonPropertyName("samples")] public int Samples { get; init; }
    [JsonPropertyName("seconds")] public double Seconds { get; init; }
    [JsonPropertyName("sha256")] public string Sha256 { get; init; } = "";
}

/// <summary>Архив со всеми вошедшими в него звуковыми ресурсами.</summary>
public sealed record SoundArchive
{
    [JsonPropertyName("archive")] public required string Archive { get; init; }
    /// <summary>
    /// The key uses only the file name without extension, so "sfx/Battle.ff" and "Battle.ff" in
    /// another folder collide.
    /// </summary>
    [JsonIgnore] public string Name => Path.GetFileNameWithoutExtension(Archive);
    [JsonPropertyName("sounds")] public IReadOnlyList<SoundInfo> Sounds { get; init; } = [];
}

/// <summary>
/// Опись звуковых ресурсов — <b>построенная из самих файлов</b>, а не захардкоженная константа.
/// По каждому звуку записаны число каналов, частота, число сэмплов, длительность и sha256.
/// </summary>
public sealed class SoundAssets
{
    public static SoundAssets Empty { get; } = new([]);

    private readonly Dictionary<(string Archive, string Name), SoundInfo> _sounds = new();

    private SoundAssets(IEnumerable<SoundArchive> archives)
    {
        // A repeated (archive, sound) pair overwrites the earlier entry. Files are read in ordinal
        // path order, so the last file always wins.
        foreach (var a in archives)
            foreach (var s in a.Sounds)
                _sounds[Key(a.Name, s.Name)] = s;
    }

    /// <summary>Число ресурсов во всех архивах.</summary>
    public int Count => _sounds.Count;

    /// <summary>Ресурс архива <paramref name="archive"/> с именем <paramref name="name"/> (без учёта регистра).</summary>
    public SoundInfo? Find(string archive, string name)
        => _sounds.GetValueOrDefault(Key(archive, name));

    /// <summary>
    /// Файл ресурса с диска дистрибутива. Опись построена с разделителем каталогов
    /// <c>/</c>; здесь он заменяется на разделитель текущей системы.
    /// </summary>
    public static string PathOf(SoundInfo sound, string root)
    {
        ArgumentNullException.ThrowIfNull(sound);
        return Path.Combine(root, sound.File.Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>Каталог описи; каждый архив — файл <c>*.json</c> со свойством <c>archive</c>.</summary>
    public static SoundAssets Load(string dir)
    {
        // Files without a top-level "archive" property are skipped. Text that is not JSON makes
        // Parse throw. The query is lazy, so the reading and parsing happen inside the constructor
        // loop. A file holding JSON null throws FormatException.
        var archives = !Directory.Exists(dir)
            ? []
            : Directory.GetFiles(dir, "*.json").OrderBy(p => p, StringComparer.Ordinal)
                .Select(File.ReadAllText)
                .Where(text => JsonDocument.Parse(text).RootElement.TryGetProperty("archive", out _))
                .Select(text => JsonSerializer.Deserialize<SoundArchive>(text)
                    ?? throw new FormatException("пустая опись звука"));
        return new SoundAssets(archives);
    }

    /// <summary>
    /// Both parts are upper-cased so that Find ignores case.
    /// </summary>
    private static (string, string) Key(string archive, string name)
        => (archive.ToUpperInvariant(), name.ToUpperInvariant());
}
