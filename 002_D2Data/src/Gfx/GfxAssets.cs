/*
 * Builds a read-only index of graphics archives read from JSON inventory files, looked up by
 * archive and entry name regardless of case, and maps entry opacity to a blend mode. Load parses
 * every inventory in a directory, and Merge lays one set over another, rewriting overlay paths
 * under a shared root. PathOf and FramePaths turn entries into absolute paths and record crop
 * placements in one static dictionary shared by all instances. PlaceOf reads that dictionary, so
 * it finds a placement only after one of those two methods has noted the path.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace D2.Data.Gfx;

/// <summary>Графические ассеты переноса: опись и блендинг.</summary>
public sealed class GfxAssets
{
    private readonly Dictionary<string, GfxArchive> _archives;
    /// <summary>
    /// Keys are upper-cased by Key; a later entry with the same name in one archive overwrites the
    /// earlier one.
    /// </summary>
    private readonly Dictionary<(string Archive, string Name), GfxImage> _images = [];
    private readonly Dictionary<(string Archive, string Name), GfxAnim> _anims = [];

    private GfxAssets(IEnumerable<GfxArchive> archives)
    {
        // Two archives whose names differ only in case make ToDictionary throw ArgumentException.
        _archives = archives.ToDictionary(a => a.Name, StringComparer.OrdinalIgnoreCase);
        foreach (var archive in _archives.Values)
        {
            foreach (var i in archive.Images)
                _images[Key(archive.Name, i.Name)] = i;
            foreach (var a in archive.Anims)
                _anims[Key(archive.Name, a.Name)] = a;
        }
    }

    public IReadOnlyCollection<GfxArchive> Archives => _archives.Values;

    /// <summary>Пустые ассеты: ни одного архива.</summary>
    public static GfxAssets Empty { get; } = new([]);

    public GfxArchive? Archive(string name) =>
        _archives.GetValueOrDefault(name);

    public GfxImage? Image(string archive, string name) =>
        _images.GetValueOrDefault(Key(archive, name));

    public GfxAnim? Anim(string archive, string name) =>
        _anims.GetValueOrDefault(Key(archive, name));

    public const int Opaque = 255;
    /// <summary>
    /// 300 and 400 are outside the 0..255 opacity range, so they can act as markers for the add and
    /// subtract modes.
    /// </summary>
    public const int AddOpacity = 300;
    public const int SubtractOpacity = 400;
    public const string FrameExt = ".webp";

    /// <summary>Режим смешения кадра по непрозрачности записи.</summary>
    public static GfxBlend BlendOf(int opacity) => opacity switch
    {
        0 => GfxBlend.Hidden,
        Opaque => GfxBlend.Opaque,
        AddOpacity => GfxBlend.Add,
        SubtractOpacity => GfxBlend.Subtract,
        _ => GfxBlend.Half,
    };

    /// <summary>
    /// A missing archive or entry counts as Opaque, so an unknown name gives GfxBlend.Opaque, not
    /// Hidden.
    /// </summary>
    public GfxBlend BlendOf(string archive, string name, bool anim) =>
        BlendOf(anim ? Anim(archive, name)?.Opacity ?? Opaque
                     : Image(archive, name)?.Opacity ?? Opaque);

    /// <summary>Путь кадра в экспорте. Кадр под обрез у своего имени.</summary>
    public static string PathOf(GfxImage image, string root)
    {
        ArgumentNullException.ThrowIfNull(image);
        var path = Combine(root, image.File);
        // The list pattern matches only an At of exactly two numbers; any other At records null,
        // which clears an earlier placement for this path.
        Note(path, image.At is [var x, var y] ? new GfxPlace(x, y, image.W, image.H) : null);
        return path;
    }

    /// <summary>Пути кадров, в порядке списка.</summary>
    public static IReadOnlyList<string> FramePaths(GfxAnim anim, string root)
    {
        ArgumentNullException.ThrowIfNull(anim);
        var paths = new string[anim.Frames.Count];
        // Offsets are used only when there are two numbers per frame, for example 6 for 3 frames;
        // otherwise no frame gets a placement.
        var at = anim.At is { Count: var n } e && n == 2 * paths.Length ? e : null;
        for (var i = 0; i < paths.Length; i++)
        {
            paths[i] = Combine(root, $"{anim.Dir}/{anim.Frames[i]}{anim.Ext}");
            Note(paths[i], at is null ? null : new GfxPlace(at[2 * i], at[2 * i + 1], anim.W, anim.H));
        }
        return paths;
    }

    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, GfxPlace> _places =
        new(StringComparer.Ordinal);

    /// <summary>Куда встал обрезанный кадр. Кадр без обрезки не встаёт никуда — null.</summary>
    public static GfxPlace? PlaceOf(string path) =>
        _places.TryGetValue(path, out var place) ? place : null;

    static void Note(string path, GfxPlace? place)
    {
        // Removing on null keeps a stale placement from outliving a re-export without crop; the
        // IsEmpty check skips the removal when nothing was ever recorded.
        if (place is { } p)
            _places[path] = p;
        else if (!_places.IsEmpty)
            _places.TryRemove(path, out _);
    }

    /// <summary>
    /// Deserialize returns null for the JSON literal null, which is turned into a FormatException
    /// here.
    /// </summary>
    public static GfxArchive Parse(string json) =>
        JsonSerializer.Deserialize<GfxArchive>(json)
        ?? throw new FormatException("пустая опись графики");

    public static GfxAssets Load(string dir)
    {
        // A missing directory gives an empty set; the ordinal sort makes the parse order
        // independent of the file system.
        var archives = Directory.Exists(dir)
            ? Directory.GetFiles(dir, "*.json").OrderBy(p => p, StringComparer.Ordinal)
                .Select(p => Parse(File.ReadAllText(p)))
            : [];
        return new GfxAssets(archives);
    }

    /// <summary>
    /// Слой поверх игрового набора. Записи слоя перекрывают одноимённые
    /// (анимации — по имени, изображения — по имени), новые добавляются; пути
    /// переводятся из корня слоя в общий: <paramref name="root"/>/dir/файл.
    /// </summary>
    public static GfxAssets Merge(GfxAssets baseSet, GfxAssets overlay, string root)
    {
        ArgumentNullException.ThrowIfNull(baseSet);
        ArgumentNullException.ThrowIfNull(overlay);
        // The copy keeps baseSet unchanged.
        var archives = baseSet._archives.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        foreach (var over in overlay._archives.Values)
        {
            // Overlay paths are relative to the overlay, so they are resolved under root before
            // merging.
            var images = over.Images.Select(i => i with { File = Combine(root, i.File) }).ToList();
            var anims = over.Anims.Select(a => a with { Dir = Combine(root, a.Dir) }).ToList();
            // An archive already in the base keeps its other properties and gets merged lists; a
            // new archive is added whole.
            archives[over.Name] = archives.TryGetValue(over.Name, out var b)
                ? b with
                {
                    Images = Overlay(b.Images, images, i => i.Name),
                    Anims = Overlay(b.Anims, anims, a => a.Name),
                }
                : over with { Images = images, Anims = anims };
        }
        return new GfxAssets(archives.Values);
    }

    static IReadOnlyList<T> Overlay<T>(IReadOnlyList<T> baseSet, IReadOnlyList<T> overlay, Func<T, string> key)
    {
        // Duplicate names in the overlay make ToDictionary throw.
        var over = overlay.ToDictionary(key, StringComparer.OrdinalIgnoreCase);
        // A base entry with an overlay match is replaced in place and its key is removed from the
        // dictionary, so only unmatched overlay entries remain there. Example: base [A, B] with
        // overlay [b', C] gives [A, b'] here.
        var list = baseSet.Select(b => over.Remove(key(b), out var o) ? o : b).ToList();
        // Unmatched overlay entries are appended in overlay order, finishing the example as [A,
        // b', C].
        list.AddRange(overlay.Where(o => over.ContainsKey(key(o))));
        return list;
    }

    static (string, string) Key(string archive, string name) =>
        (archive.ToUpperInvariant(), name.ToUpperInvariant());

    /// <summary>
    /// Slashes become the platform separator, and GetFullPath gives an absolute path; a relative
    /// root is resolved against the current directory.
    /// </summary>
    static string Combine(string root, string relative) =>
        Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
}
