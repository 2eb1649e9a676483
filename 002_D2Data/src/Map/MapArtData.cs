using System.Text.Json;
using System.Text.RegularExpressions;
using D2.Data.Dbf;
using D2.Data.Import;

namespace D2.Data.Map;

/// <summary>
/// Справочник карты для отрисовки и ходьбы: слои рисования, размеры ориентиров, бонусы
/// передвижения юнитов, их имена, ход и обзор, и число картинок гор. Собирается из игры
/// (<see cref="Import"/>) в <c>data/map/art.json</c>; моды накладываются через <see cref="Merge"/>.
/// </summary>
public sealed class MapArtData
{
    public const string FileName = "art.json";

    /// <summary>
    /// The map's drawing layers. Below 512 a layer only breaks ties between pictures at the same
    /// depth (MapSprite.Key); each further 512 lifts a whole plane above the map: marks, then fog,
    /// then what floats over the fog.
    /// </summary>
    public static readonly IReadOnlyList<MapLayer> DrawingLayers =
    [
        new("ROADS", 8), new("SYM_STACK_SEL", 14), new("STACKS_SHADOW", 16),
        new("TOMBS", 24), new("CRYSTALS", 32), new("BAGS", 40), new("RODS", 48), new("RUINS", 56),
        new("SITES", 64), new("LANDMARKS", 72), new("MOUNTAINS", 80), new("TREES", 88),
        new("CAPITALS", 96), new("VILLAGES", 104), new("FLAGS", 112), new("RIOTS", 120),
        new("SHIELDS", 128), new("STACKS", 144), new("BANNERS", 152),
        new("SYM_MOVE_PATH", 520), new("SYM_OBJECTIVE", 528),
        new("FOG", 1024), new("FOG_BORDER", 1032), new("TILE_HIGHLIGHT", 1040),
        new("CLOUD_IMAGE", 1536),
    ];

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly Dictionary<string, MapLayer> _layers;
    private readonly Dictionary<string, LandmarkSize> _landmarks;
    private readonly Dictionary<string, MoveBonus> _bonuses;
    private readonly Dictionary<string, UnitLook> _units;
    private readonly Dictionary<(string, int), MountainImages> _mountains;

    public MapArtData(IEnumerable<MapLayer> layers, IEnumerable<LandmarkSize> landmarks,
        IEnumerable<MoveBonus> moveBonuses, IEnumerable<UnitLook> units, IEnumerable<MountainImages> mountains)
    {
        ArgumentNullException.ThrowIfNull(layers);
        ArgumentNullException.ThrowIfNull(landmarks);
        ArgumentNullException.ThrowIfNull(moveBonuses);
        ArgumentNullException.ThrowIfNull(units);
        ArgumentNullException.ThrowIfNull(mountains);
        // Keys ignore case and a later entry wins, which is also how Merge lays a mod over the game.
        _layers = ByKey(layers, l => l.Name);
        _landmarks = ByKey(landmarks, l => l.Id);
        _bonuses = ByKey(moveBonuses, b => b.Unit);
        _units = ByKey(units, u => u.Unit);
        _mountains = [];
        foreach (var m in mountains) _mountains[(m.Terrain.ToUpperInvariant(), m.Size)] = m;
    }

    /// <summary>No art data: every layer is 0, landmarks take one cell, units have no bonus.</summary>
    public static MapArtData Empty { get; } = new([], [], [], [], []);

    public IReadOnlyList<MapLayer> Layers => [.. _layers.Values];
    public IReadOnlyList<LandmarkSize> Landmarks => [.. _landmarks.Values];
    public IReadOnlyList<MoveBonus> MoveBonuses => [.. _bonuses.Values];
    public IReadOnlyList<UnitLook> Units => [.. _units.Values];
    public IReadOnlyList<MountainImages> Mountains => [.. _mountains.Values];

    /// <summary>The number of a drawing layer; an unknown name draws on layer 0.</summary>
    public int Layer(string name) => _layers.GetValueOrDefault(name)?.Num ?? 0;

    public bool HasLandmark(string type) => _landmarks.ContainsKey(type);

    /// <summary>A landmark's size in cells; an unknown type takes one cell.</summary>
    public (int Width, int Height) LandmarkFootprint(string type) =>
        _landmarks.GetValueOrDefault(type) is { } l ? (Math.Max(1, l.Cx), Math.Max(1, l.Cy)) : (1, 1);

    public UnitLook? Unit(string type) => _units.GetValueOrDefault(type);

    /// <summary>How many mountain pictures a terrain code has for a size; at least one.</summary>
    public int MountainImageCount(string terrain, int size) =>
        Math.Max(1, _mountains.GetValueOrDefault((terrain.ToUpperInvariant(), size))?.Count ?? 1);

    /// <summary>
    /// Reads the game: units from Globals/Gunits.dbf, landmark sizes from Globals/GLmark.dbf, move
    /// bonuses from the MoveAbility elements (GmodifL.dbf TYPE 10, ground in MOVE) of the
    /// modifiers Globals/GUmodif.dbf gives each unit, and mountain picture counts from the
    /// MOMrrSSii names of Imgs/IsoTerrn.ff. Tables or archives that are missing give nothing.
    /// </summary>
    public static MapArtData Import(string gameDir)
    {
        ArgumentException.ThrowIfNullOrEmpty(gameDir);
        var globals = Path.Combine(gameDir, "Globals");
        List<UnitLook> units = [];
        if (GameTables.Has(globals, "Gunits.dbf"))
            foreach (var r in GameTables.Read(globals, "Gunits.dbf").Rows)
                units.Add(new UnitLook(r.GetString("UNIT_ID").ToUpperInvariant(), r.GetString("NAME_TXT"),
                    r.GetInt("MOVE"), r.GetInt("SCOUT")));
        List<LandmarkSize> landmarks = [];
        if (GameTables.Has(globals, "GLmark.dbf"))
            foreach (var r in GameTables.Read(globals, "GLmark.dbf").Rows)
                landmarks.Add(new LandmarkSize(r.GetString("LMARK_ID").ToUpperInvariant(),
                    r.Has("CX") ? r.GetInt("CX") : 1, r.Has("CY") ? r.GetInt("CY") : 1));
        return new MapArtData(DrawingLayers, landmarks, MoveBonusesOf(globals), units,
            MountainsOf(Path.Combine(gameDir, "Imgs", "IsoTerrn.ff")));
    }

    private static List<MoveBonus> MoveBonusesOf(string globals)
    {
        if (!GameTables.Has(globals, "GUmodif.dbf") || !GameTables.Has(globals, "GmodifL.dbf")) return [];
        // Ground per modifier from its MoveAbility elements.
        Dictionary<string, List<int>> grounds = new(StringComparer.OrdinalIgnoreCase);
        foreach (var r in GameTables.Read(globals, "GmodifL.dbf").Rows)
        {
            if (r.GetInt("TYPE") != (int)D2.Rules.Units.ModifierElementType.MoveAbility || r["MOVE"] is null) continue;
            var id = r.GetString("BELONGS_TO");
            if (!grounds.TryGetValue(id, out var list)) grounds[id] = list = [];
            list.Add(r.GetInt("MOVE"));
        }
        Dictionary<string, SortedSet<int>> byUnit = new(StringComparer.OrdinalIgnoreCase);
        foreach (var r in GameTables.Read(globals, "GUmodif.dbf").Rows)
        {
            if (!grounds.TryGetValue(r.GetString("MODIF_ID"), out var list)) continue;
            var unit = r.GetString("UNIT_ID").ToUpperInvariant();
            if (!byUnit.TryGetValue(unit, out var set)) byUnit[unit] = set = [];
            set.UnionWith(list);
        }
        return [.. byUnit.Select(p => new MoveBonus(p.Key, [.. p.Value]))];
    }

    private static readonly Regex MountainName = new(@"\AMOM([A-Z]{2})(\d\d)(\d\d)\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static List<MountainImages> MountainsOf(string archive)
    {
        if (!File.Exists(archive)) return [];
        using var ff = new FfArchive(archive);
        // Pictures are numbered from 0, so the count is the highest number plus one.
        Dictionary<(string, int), int> counts = [];
        foreach (var name in ff.Frames.Keys.Concat(ff.Entries.Select(e => Path.GetFileNameWithoutExtension(e.Name))))
        {
            if (MountainName.Match(name) is not { Success: true } m) continue;
            var key = (m.Groups[1].Value.ToUpperInvariant(), int.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture));
            var image = int.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
            counts[key] = Math.Max(counts.GetValueOrDefault(key), image + 1);
        }
        return [.. counts.OrderBy(p => p.Key.Item1, StringComparer.Ordinal).ThenBy(p => p.Key.Item2)
            .Select(p => new MountainImages(p.Key.Item1, p.Key.Item2, p.Value))];
    }

    /// <summary>Writes <c>art.json</c> into <paramref name="dir"/>.</summary>
    public void Save(string dir)
    {
        ArgumentException.ThrowIfNullOrEmpty(dir);
        ImportFiles.WriteText(Path.Combine(dir, FileName),
            JsonSerializer.Serialize(new Stored(Layers, Landmarks, MoveBonuses, Units, Mountains), Json) + "\n");
    }

    /// <summary>Reads <c>art.json</c> from <paramref name="dir"/>; a folder without one gives
    /// <see cref="Empty"/>. A broken file throws JsonException.</summary>
    public static MapArtData Load(string dir)
    {
        ArgumentException.ThrowIfNullOrEmpty(dir);
        var file = Path.Combine(dir, FileName);
        if (!File.Exists(file)) return Empty;
        var s = JsonSerializer.Deserialize<Stored>(File.ReadAllText(file), Json)
            ?? throw new JsonException($"{file}: пусто");
        return new MapArtData(s.Layers ?? [], s.Landmarks ?? [], s.MoveBonuses ?? [], s.Units ?? [], s.Mountains ?? []);
    }

    /// <summary><paramref name="over"/> laid over <paramref name="under"/>: entries with the same key
    /// are replaced, new ones added.</summary>
    public static MapArtData Merge(MapArtData under, MapArtData over)
    {
        ArgumentNullException.ThrowIfNull(under);
        ArgumentNullException.ThrowIfNull(over);
        return new MapArtData(under.Layers.Concat(over.Layers), under.Landmarks.Concat(over.Landmarks),
            under.MoveBonuses.Concat(over.MoveBonuses), under.Units.Concat(over.Units),
            under.Mountains.Concat(over.Mountains));
    }

    private static Dictionary<string, T> ByKey<T>(IEnumerable<T> items, Func<T, string> key)
    {
        Dictionary<string, T> map = new(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items) map[key(item)] = item;
        return map;
    }

    private sealed record Stored(IReadOnlyList<MapLayer>? Layers, IReadOnlyList<LandmarkSize>? Landmarks,
        IReadOnlyList<MoveBonus>? MoveBonuses, IReadOnlyList<UnitLook>? Units, IReadOnlyList<MountainImages>? Mountains);
}
