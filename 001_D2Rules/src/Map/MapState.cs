/*
 * Holds a whole map snapshot as an immutable record: a square tile grid of side Size, stacks,
 * units, players, objects, per-cell plan lists, fog grids keyed by ID, relations, cast records and
 * ID counters. At and Contains guard grid access, with Tiles indexed as [x, y]. IsRoad answers
 * from a coordinate set of road objects that is built on first use.
 */
namespace D2.Rules.Map;

using System.Linq;
using System.Text.Json.Serialization;

public sealed record MapState
{
    public required int Size { get; init; }

    public required Tile[,] Tiles { get; init; }

    public required IReadOnlyDictionary<string, MapStack> Stacks { get; init; }

    public required IReadOnlyDictionary<string, MapUnit> Units { get; init; }

    public required IReadOnlyDictionary<string, MapPlayer> Players { get; init; }

    public required IReadOnlyDictionary<string, MapObject> Objects { get; init; }

    public required IReadOnlyDictionary<(int x, int y), IReadOnlyList<string>> Plan { get; init; }

    public required IReadOnlyDictionary<string, bool[,]> Fog { get; init; }

    public IReadOnlyDictionary<string, MapRod> Rods { get; init; } =
        new Dictionary<string, MapRod>();

    public IReadOnlyList<MapSite> Sites { get; init; } = [];

    public IReadOnlyList<Relation> Relations { get; init; } = [];

    // Дорожные клетки (объекты RA) как множество координат; посчитанный сет кэшируется на карте.
    private HashSet<(int x, int y)>? _roads;

    /// <summary>
    /// Only objects whose Kind equals RA, ignoring case, are counted. Two road objects on one cell
    /// collapse into a single entry.
    /// </summary>
    private HashSet<(int x, int y)> Roads => _roads ??= Objects.Values
        .Where(o => o.Kind.Equals("RA", StringComparison.OrdinalIgnoreCase))
        .Select(o => (o.X, o.Y))
        .ToHashSet();

    /// <summary>
    /// Returns the first relation whose Pairs accepts the two races, in list order. The nullable
    /// cast makes an empty match come back as null.
    /// </summary>
    public Relation? RelationOf(int race1, int race2) =>
        Relations.Where(r => r.Pairs(race1, race2)).Select(r => (Relation?)r).FirstOrDefault();

    public uint MapSeed { get; init; }

    public ScenarioLimits? Limits { get; init; }

    public IReadOnlyDictionary<string, int> TalismanCharges { get; init; } =
        new Dictionary<string, int>();

    public IReadOnlyList<CastRecord> SpellCasts { get; init; } = [];

    public IReadOnlyList<CastRecord> ItemCasts { get; init; } = [];

    public IReadOnlyList<SpellEffectRecord> SpellEffects { get; init; } = [];

    public IReadOnlyDictionary<string, string> ItemTypes { get; init; } =
        new Dictionary<string, string>();

    public IReadOnlyDictionary<string, int> Subraces { get; init; } =
        new Dictionary<string, int>();

    public IReadOnlyList<DestroyedStack> Destroyed { get; init; } = [];

    public IReadOnlyList<MapTomb> Tombs { get; init; } = [];

    /// <summary>Счётчики ID для следующих создаваемых объектов. Префиксы сравниваются
    /// без учёта регистра.</summary>
    [JsonIgnore]
    public IReadOnlyDictionary<string, int> IdNext { get; init; } =
        new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    public required int Turn { get; init; }

    public Tile At(int x, int y)
    {
        // The exception names x even when only y is off the grid, as with (3, -1).
        if (!Contains(x, y))
            throw new ArgumentOutOfRangeException(nameof(x), $"клетка ({x},{y}) вне карты {Size}x{Size}");
        return Tiles[x, y];
    }

    /// <summary>
    /// Valid coordinates run from 0 to Size-1 on both axes. For Size 48, (47, 0) is inside and (48,
    /// 0) is not.
    /// </summary>
    public bool Contains(int x, int y) =>
        x >= 0 && y >= 0 && x < Size && y < Size;

    /// <summary>
    /// Cells outside the grid are simply not in the set, so they give false instead of throwing.
    /// </summary>
    public bool IsRoad(int x, int y) => Roads.Contains((x, y));
}
