using D2.Data.Play;
using D2.Rules.Map;

namespace D2.Data.Diagnostics;

/// <summary>Day-boundary state: each player's holdings, the race relations and alliances,
/// the random-generator positions, and the event progress counts.</summary>
public static class DaySnapshot
{
    /// <summary>
    /// Every player on the map is included; playerId is only recorded under "player", not used to
    /// filter.
    /// </summary>
    public static Dictionary<string, object?> Of(GameSession session, string playerId)
    {
        ArgumentNullException.ThrowIfNull(session);
        var map = session.Map;
        // An ordinal sorted dictionary keeps player order fixed regardless of the map's dictionary
        // order. A repeated Id overwrites the earlier entry.
        var players = new SortedDictionary<string, object?>(StringComparer.Ordinal);
        foreach (var p in map.Players.Values) players[p.Id] = Player(map, p, session.Book);

        var side = new SortedDictionary<string, int>(StringComparer.Ordinal);
        var allies = new List<string>();
        foreach (var r in map.Relations)
        {
            // The lower race comes first, so both orderings of a pair share one key: Race1=3,
            // Race2=1 gives "1-3". A repeated pair keeps its last Current value but adds to allies
            // twice.
            var key = $"{Math.Min(r.Race1, r.Race2)}-{Math.Max(r.Race1, r.Race2)}";
            side[key] = r.Current;
            if (r.Ally) allies.Add(key);
        }
        // Only the counts of disabled events and log entries are recorded, not their contents.
        var log = session.State.EventProgress;
        return new Dictionary<string, object?>
        {
            ["day"] = map.Turn,
            ["player"] = playerId,
            ["players"] = players,
            ["relations"] = side,
            ["allies"] = allies,
            ["rng"] = new Dictionary<string, object?>
            {
                ["r250"] = session.Rng.Index,
                ["crt"] = session.Crt.State,
            },
            ["events_off"] = log.Disabled.Count,
            ["quest_log"] = log.Log.Count,
        };
    }

    /// <summary>One player's holdings: bank, capital, village sizes, rioting villages,
    /// stacks, living units, leaders, levels, known spells and land of the race's terrain.</summary>
    private static Dictionary<string, object?> Player(MapState map, MapPlayer p, GameBook? book)
    {
        // Ownership matches ignoring case.
        bool mine(string owner) => owner.Equals(p.Id, StringComparison.OrdinalIgnoreCase);
        // Removed (Gone) sites are left out of every count below.
        var sites = map.Sites.Where(s => !s.Gone && mine(s.Owner)).ToList();
        var stacks = map.Stacks.Values.Where(s => mine(s.Owner)).ToList();
        // Stack units and site guards are merged without Distinct, so an id in both is counted
        // twice. Ids missing from map.Units are dropped.
        var ids = stacks.SelectMany(s => s.UnitIds)
            .Concat(sites.SelectMany(f => f.Guards));
        var units = ids
            .Select(id => map.Units.GetValueOrDefault(id)).OfType<MapUnit>()
            .Where(u => u.Hp > 0).ToList();
        // The capital is the first Capital in site order, or null when there is none. Duplicate
        // Village ids make ToDictionary throw. "leaders" counts stacks, not units.
        var s = new Dictionary<string, object?>
        {
            ["bank"] = Values(p.Bank),
            ["capital"] = sites.FirstOrDefault(f => f.Kind == SiteKind.Capital)?.Id,
            ["villages"] = sites.Where(f => f.Kind == SiteKind.Village).OrderBy(f => f.Id, StringComparer.Ordinal)
                .ToDictionary(f => f.Id, f => f.Size ?? 0),
            ["riot"] = sites.Where(f => f.Kind == SiteKind.Village && Fortifications.Rioting(f.RiotTurn))
                .Select(f => f.Id).ToList(),
            ["stacks"] = stacks.Count,
            ["units"] = units.Count,
            ["leaders"] = stacks.Count(s => s.LeaderAlive),
            ["levels"] = units.Sum(u => u.Level),
            ["spells"] = p.KnownSpells.Count,
            ["land"] = Land(map, p, book),
        };
        // A player whose spell bank equals Bank.Zero gets no spell_bank key at all, not a zero
        // array.
        if (p.SpellBank != Bank.Zero) s["spell_bank"] = Values(p.SpellBank);
        return s;
    }

    /// <summary>
    /// This order is fixed: gold, infernal, life, death, runic, grove. Reordering it changes what
    /// every array position means.
    /// </summary>
    private static long[] Values(Bank b)
        => [b.Gold, b.Infernal, b.Life, b.Death, b.Runic, b.Grove];

    /// <summary>Tiles of the terrain that belongs to the player's race; null without a book
    /// or a known race.</summary>
    private static int? Land(MapState map, MapPlayer p, GameBook? book)
    {
        // The race matches ignoring case, and the first match wins. Without a book or a match,
        // Value is the default null, so the result is null.
        var land = book?.Economy.Races
            .FirstOrDefault(r => r.Key.Equals(p.RaceId, StringComparison.OrdinalIgnoreCase)).Value;
        if (land == null) return null;
        var terr = Economy.TerrainOfRace(land.RaceType);
        var n = 0;
        // This scans the whole Size×Size grid, so cost grows with the square of the map size.
        for (var bx = 0; bx < map.Size; bx++)
            for (var by = 0; by < map.Size; by++)
                if (map.Tiles[bx, by].Terrain == terr) n++;
        return n;
    }
}
