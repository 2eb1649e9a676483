using D2.Data.Map;
using D2.Rules.Magic;
using D2.Rules.Map;
using D2.Rules.Units;
using System;
using System.Collections.Generic;
using System.Linq;

namespace D2.Data.Play;

public sealed partial class GameSession
{
    /// <summary>Whether the firings stop a stack's path: some firing does more than change order, or a human's stack meets
    /// firings none of which is cut-only.</summary>
    private bool StopsPath(string owner, IReadOnlyList<EventFiring> firings) => firings.Count > 0
        && ((!firings.Any(f => f.CutOnly) && State.Info.Humans.Contains(owner, StringComparer.OrdinalIgnoreCase))
            || !firings.All(Harmless));
    /// <summary>Whether a firing takes effect on the triggerer: it disables itself, or it has an effect other than a spell
    /// cast, or a cast whose spell is known and not refused by the stack.</summary>
    private bool Produces(EventFiring f, MapStack triggerer) => f.DisablesItself
        || f.Event.Effects.Any(e => e is not CastSpellOnTriggererEffect a
            || (Book.Spells.TryGetValue(a.SpellId, out Spell sp)
                && StackRefusal(a.PlayerId.Length > 0 && !a.PlayerId.Equals(NoPlayer, StringComparison.OrdinalIgnoreCase)
                    ? a.PlayerId : triggerer.Owner, sp, triggerer) == null));
    /// <summary>A firing whose effects only change order.</summary>
    private static bool Harmless(EventFiring f) => f.Event.Effects.All(e => e is ChangeOrderEffect);
    /// <summary>Whether an id carries the bag code "BG" at its fifth and sixth characters.</summary>
    private static bool IsBag(string id) => id.Length >= 6
        && id.AsSpan(4, 2).Equals("BG".AsSpan(), StringComparison.OrdinalIgnoreCase);

    /// <summary>One regeneration tick for every living unit the player's regeneration terms cover.</summary>
    private MapState Regenerate(MapState map, string playerId)
    {
        var book = Book;
        Dictionary<string, MapUnit>? units = null;
        foreach (var term in RegenTerms(map, playerId, book))
        {
            if (!map.Units.TryGetValue(term.UnitId, out MapUnit? u) || u.Hp <= 0 || term.HpMax is not { } max) continue;
            var hp = Regeneration.Tick(u.Hp, max, term.UnitPercent, term.FortPercent);
            // The units are copied only on the first real change, with the same case-insensitive
            // keys; when nothing heals, the original map is returned as is.
            if (hp != u.Hp) (units ??= map.Units.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase))[term.UnitId] = u with { Hp = hp };
        }
        return units == null ? map : With(map, units: units);
    }

    /// <summary>The riots of the player's villages that end this turn: the villages are set at peace at once, and the
    /// damage to their guards and to the visiting stack's units, with the stacks to halt, is returned for later.</summary>
    private (MapState Map, RiotEnding? Ending) BeginRiotEnds(MapState map, string playerId)
    {
        var ending = map.Sites.Where(s => s.Kind == SiteKind.Village && Same(s.Owner, playerId)
            && s.RiotTurn is { } riot && Fortifications.RiotEndsAt(riot, map.Turn)).ToList();
        if (ending.Count == 0) return (map, null);
        var damage = Book.Thieves.RiotDamage;
        var hits = new List<(string UnitId, int Damage)>();
        var guests = new List<string>();
        foreach (var site in ending)
        {
            // An empty StackId means no visitor, and a stack id not on the map also gives none.
            var stack = site.StackId.Length > 0 ? map.Stacks.GetValueOrDefault(site.StackId) : null;
            if (stack != null) guests.Add(stack.Id);
            // Damage is worked out from each unit's hit points at this moment, and dead or missing
            // units get no hit.
            foreach (var id in site.Guards.Concat(stack?.UnitIds ?? Array.Empty<string>()))
                if (map.Units.TryGetValue(id, out MapUnit? u) && u.Hp > 0) hits.Add((id, Regeneration.RiotDamage(u.Hp, damage)));
        }
        var ids = ending.Select(s => s.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Sites change now but units keep their hit points until FinishRiotEnds, so anything read
        // in between sees these villages at peace with undamaged guards.
        var sites = map.Sites.Select(s => ids.Contains(s.Id) ? Fortifications.EndRiot(s, map.Turn) : s).ToList();
        return (With(map, sites: sites), new RiotEnding(hits, guests));
    }

    /// <summary>Deals the ended riots' damage (never below zero) and takes the visiting stacks' move points.</summary>
    private MapState FinishRiotEnds(MapState map, RiotEnding? ending)
    {
        if (ending == null) return map;
        var units = map.Units.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        var stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        foreach (var (id, damage) in ending.Hits)
            if (units.TryGetValue(id, out MapUnit? u) && u.Hp > 0) units[id] = u with { Hp = Math.Max(u.Hp - damage, 0) };
        foreach (var id in ending.Guests)
            if (stacks.TryGetValue(id, out MapStack? s)) stacks[id] = s with { Move = 0 };
        return With(map, stacks: stacks, units: units);
    }

    /// <summary>Who heals in the player's turn: the guards of his sites that are not rioting villages, and the units of
    /// his stacks, with the percent of the site a stack stands in and whether it stands on its race's own land.</summary>
    public static IReadOnlyList<RegenTerm> RegenTerms(MapState map, string playerId, GameBook book)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(book);
        var player = map.Players[playerId];
        // raceInfo stays null for an unknown race, which turns off own-land healing.
        var playable = book.Economy.Races.TryGetValue(player.RaceId, out var raceInfo) && raceInfo.Playable;
        var lordCategory = book.LordCategory(player.LordId);
        var captured = player.CapturedBy.Length > 0;
        var terms = new List<RegenTerm>();
        // A unit's own percent: its regeneration, the warlord's bonus outside any site and the
        // own-land bonus; its maximum hit points are null when its stats are unknown.
        RegenTerm Term(string unitId, string group, int percent, bool outside, bool ownLand)
        {
            var stats = map.Units.TryGetValue(unitId, out var unit) ? Stats(unit, book) : null;
            return new RegenTerm(unitId, group, percent,
                Regeneration.UnitPercent(stats?.Regeneration ?? 0, lordCategory, playable, captured,
                    outside ? book.Vars.WarlordRegen : 0, ownLand),
                stats?.HitPoints);
        }
        foreach (var fort in map.Sites.Where(s => s.Owner.Equals(playerId, StringComparison.OrdinalIgnoreCase)))
        {
            // Guards of a rioting village get no term at all, not a zero percent.
            if (RiotingVillage(fort)) continue;
            var percent = FortPercent(map, fort, book);
            terms.AddRange(fort.Guards.Select(id => Term(id, fort.Id, percent, false, false)));
        }
        foreach (var stack in map.Stacks.Values.Where(s => Same(s.Owner, playerId)))
        {
            // If Inside names no known site, the stack heals at 0 percent and, because Inside is
            // not empty, never counts as being on its own land.
            var fort = stack.Inside.Length == 0 ? null : map.Sites.FirstOrDefault(s => s.Id.Equals(stack.Inside, StringComparison.OrdinalIgnoreCase));
            // A stack inside a rioting village does not heal.
            if (fort != null && RiotingVillage(fort)) continue;
            var percent = fort == null ? 0 : FortPercent(map, fort, book);
            // Own land needs a stack outside any site, on a cell inside the map, whose terrain is
            // its race's. Contains is checked before At.
            var ownLand = stack.Inside.Length == 0 && raceInfo != null
                && map.Contains(stack.X, stack.Y) && map.At(stack.X, stack.Y).Terrain == Economy.TerrainOfRace(raceInfo.RaceType);
            terms.AddRange(stack.UnitIds.Select(id => Term(id, stack.Id, percent, stack.Inside.Length == 0, ownLand)));
        }
        return terms;
    }

    /// <summary>The ruins' living guards heal by the book's ruin regeneration percent; nothing when it is not positive.</summary>
    private MapState RegenerateRuins(MapState map)
    {
        var book = Book;
        var percent = book.Vars.RuinRegen;
        // A percent of zero or less returns the map unchanged.
        if (percent <= 0) return map;
        Dictionary<string, MapUnit>? units = null;
        // Guards of every ruin heal, whoever owns it.
        foreach (var id in map.Sites.Where(s => s.Kind == SiteKind.Ruin).SelectMany(s => s.Guards))
        {
            if (!map.Units.TryGetValue(id, out MapUnit? u) || u.Hp <= 0 || HpMax(u, book) is not { } max) continue;
            var hp = Regeneration.Tick(u.Hp, max, percent, 0);
            if (hp != u.Hp) (units ??= map.Units.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase))[id] = u with { Hp = hp };
        }
        return units == null ? map : With(map, units: units);
    }

    /// <summary>The grown stats over a map unit: its grown type with its modifiers. Null when the type or level is not in
    /// the book.</summary>
    private static EffectiveStats? Stats(MapUnit unit, GameBook book)
    {
        if (book.Grown(unit.TypeId, unit.Level) is not { } grown) return null;
        // Modifier ids not in the book, or a book with no modifier table, are dropped rather than
        // failing.
        var modifiers = unit.Modifiers.Select(m => book.Rules.Modifiers is { } map && map.TryGetValue(m, out var mod) ? mod : null)
            .OfType<Modifier>().ToList();
        return EffectiveStats.Of(grown.Type, modifiers, grown.Regeneration);
    }

    /// <summary>The unit's maximum hit points, or null when its stats are unknown.</summary>
    private static int? HpMax(MapUnit unit, GameBook book) => Stats(unit, book)?.HitPoints;

    /// <summary>Whether a site is a village in riot.</summary>
    private static bool RiotingVillage(MapSite site) => site.Kind == SiteKind.Village && Fortifications.Rioting(site.RiotTurn);

    /// <summary>A fort's regeneration percent: the capital's by its owner's race, the village's by its size and bonus,
    /// otherwise 0 (also when the rules refuse the arguments).</summary>
    private static int FortPercent(MapState map, MapSite site, GameBook book)
    {
        // An owner who is not a player gives an empty race id, so a capital without a known race
        // gets 0.
        string raceId = map.Players.GetValueOrDefault(site.Owner)?.RaceId ?? "";
        try
        {
            return site.Kind switch
            {
                SiteKind.Capital when book.Economy.Races.TryGetValue(raceId, out var race) => Regeneration.CapitalPercent(race),
                SiteKind.Village => Regeneration.VillagePercent(book.Economy, raceId, site.Size ?? 1, site.RegenBonus ?? 0, RiotingVillage(site)),
                _ => 0,
            };
        }
        catch (ArgumentException) { return 0; }
    }

    /// <summary>A stack places a rod at a cell; the rod takes the next "RD" id, the stack's move and the player's purse
    /// shrink, the rod's land is painted and the site's action events run. Returns the refusal, or null.</summary>
    public string? PlaceRod(string stackId, int x, int y)
    {
        var book = RequireBook();
        var map = Map;
        var stack = map.Stacks[stackId];
        var player = map.Players[stack.Owner];
        // The counter is advanced on a copy and only reaches the map through ApplyRod, so a
        // refused placement leaves the map's id counter unchanged.
        var idNext = map.IdNext;
        var id = NewId(ref idNext, map.Rods.Keys, stackId, "RD");
        var cmd = Rods.Place(map, stack, id, x, y, player.Bank, book.Treasury, LeaderAbilities(stack), AllyTerrain(stack.Owner));
        if (cmd.Refused is { } reason) return reason;
        // The stack is revealed only once the placement is accepted.
        Unhide(stackId);
        var rod = cmd.Placed!;
        var rods = map.Rods.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        rods[rod.Id] = rod;
        ApplyRod(stack with { Move = cmd.MoveLeft }, player with { Bank = cmd.Purse }, rods, rod, null, idNext);
        // This runs after ApplyRod because it reads Map again and needs the state that holds the
        // new rod.
        PaintRodLand(rod);
        RunActionEvents(stackId);
        return null;
    }

    /// <summary>Recolours the land a new rod acquires for its owner's playable race.</summary>
    private void PaintRodLand(MapRod rod)
    {
        var book = RequireBook();
        var map = Map;
        if (!(map.Players.TryGetValue(rod.Owner, out MapPlayer? owner) && book.Economy.Races.TryGetValue(owner.RaceId, out RaceInfo? race))
            || !race.Playable) return;
        var terrain = Economy.TerrainOfRace(race.RaceType);
        // Every cell already of the race's terrain is passed to the land model as owned.
        var owned = new HashSet<(int, int)>();
        for (int cx = 0; cx < map.Size; cx++)
            for (int cy = 0; cy < map.Size; cy++)
                if (map.Tiles[cx, cy].Terrain == terrain) owned.Add((cx, cy));
        var source = new LandSource(rod.Id, (rod.X, rod.Y), book.Land.RodRange, [(rod.X, rod.Y)], 0, int.MaxValue, null);
        var land = LandModel.AcquisitionLand(map, owned, source, book.Land, LandModel.BlockedCells(map, map.Sites, book.MountainLandmarks));
        // With no land acquired, Looks is left untouched.
        if (land.Count == 0) return;
        State = State with { Looks = Retold(Looks, Recolor(map, land.ToHashSet(), terrain), Looks.Stacks) };
    }

    /// <summary>A stack breaks a rod; when the break is blamed on it, the relations between the two races change.
    /// Returns the refusal, or null.</summary>
    public string? BreakRod(string stackId, string rodId)
    {
        var map = Map;
        var stack = map.Stacks[stackId];
        // A missing rod gives a message, while an unknown stack id throws from the indexer.
        if (!map.Rods.TryGetValue(rodId, out MapRod? rod)) return $"жезла {rodId} нет";
        var player = map.Players[stack.Owner];
        var cmd = Rods.Break(stack, rod, player.Bank, LeaderAbilities(stack), RodOwnerAlly(stack.Owner, rod.Owner));
        if (cmd.Refused is { } reason) return reason;
        Unhide(stackId);
        var rods = map.Rods.Where(p => !p.Key.Equals(rodId, StringComparison.OrdinalIgnoreCase))
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        ApplyRod(stack with { Move = cmd.MoveLeft }, player, rods, null, rod, null);
        // Relations change only when the break is blamed and both owners have a race type.
        if (cmd.Blamed && RaceTypeOf(stack.Owner) is { } breakerRace && RaceTypeOf(rod.Owner) is { } ownerRace)
        {
            var book = RequireBook();
            // Map is read again here so the relations come from the state after the rod was
            // removed.
            var diplomacy = Diplomacy.RodDestroyed(Map.Relations, Diplomacy.PlayerRaces(Map, book.Economy), book.Diplomacy, breakerRace, ownerRace, blamed: true);
            State = State with { Looks = Retold(Looks, With(Map, relations: diplomacy.Relations), Looks.Stacks) };
        }
        return null;
    }

    /// <summary>The first rod on the cell that the stack could break now, or null.</summary>
    public MapRod? BreakableRodAt(string stackId, int x, int y)
    {
        var map = Map;
        // Unknown stacks, players or empty cells give null instead of throwing.
        if (!map.Stacks.TryGetValue(stackId, out MapStack? stack) || !map.Players.TryGetValue(stack.Owner, out MapPlayer? player)
            || !map.Plan.TryGetValue((x, y), out IReadOnlyList<string>? here)) return null;
        // Only the first known rod on the cell is tried; if that one is refused the result is null
        // even when a later rod could be broken.
        var rod = here.Select(id => map.Rods.GetValueOrDefault(id)).OfType<MapRod>().FirstOrDefault();
        return rod != null && Rods.Break(stack, rod, player.Bank, LeaderAbilities(stack), RodOwnerAlly(stack.Owner, rod.Owner)).Refused == null ? rod : null;
    }

    /// <summary>Whether a path asks to break a rod: it has points and all but at most the last are reachable.</summary>
    public static bool AsksRodBreak(StackPath? path)
        => path is { Points.Count: > 0 } && path.Reachable >= path.Points.Count - 1;
}
