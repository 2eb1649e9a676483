using D2.Data.Map;
using D2.Rules.Map;
using D2.Rules.Rng;
using EngineStack = D2.Rules.Map.MapStack;

namespace D2.Data.Play;

/// <summary>
/// A live game: the engine's state, the random stream, and the map the
/// player is told about.
/// </summary>
public sealed partial class GameSession
{
    /// <summary>
    /// Empties the victim's pack and equipment, and carries it to the killer,
    /// to the site the victim was inside, or into a bag left where it fell.
    /// </summary>
    private LootResult Loot(MapState map, EngineStack victim, string killer)
    {
        IReadOnlyList<string> carried = victim.Items;
        if (carried.Count == 0)
            return new LootResult(map, "", Array.Empty<string>(), null);

        var stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Value,
            StringComparer.OrdinalIgnoreCase);
        if (stacks.TryGetValue(victim.Id, out EngineStack stripped))
            stacks[victim.Id] = stripped with { Items = Array.Empty<string>(),
                Equipment = Array.Empty<string>() };

        // A killer among the stacks takes the loot itself.
        if (killer.Length > 0 && !Same(killer, victim.Id)
            && stacks.TryGetValue(killer, out EngineStack taker))
        {
            stacks[killer] = taker with { Items = [.. taker.Items, .. carried] };
            return new LootResult(With(map, stacks), killer, carried, null);
        }

        // A killer that is a site carries the loot itself.
        var sites = map.Sites.ToList();
        // Only ruin sites can count as the killer.
        int ruin = killer.Length > 0
            ? sites.FindIndex(s => Same(s.Id, killer) && s.Kind == SiteKind.Ruin)
            : -1;
        if (ruin >= 0)
        {
            sites[ruin] = sites[ruin] with
                { Items = [.. sites[ruin].Items, .. carried] };
            return new LootResult(With(map, stacks, sites: sites), killer, carried, null);
        }

        // A cut within a city: the site it was cut within keeps it.
        if (victim.Inside.Length > 0)
        {
            int within = sites.FindIndex(s => Same(s.Id, victim.Inside));
            if (within >= 0)
            {
                sites[within] = sites[within] with
                    { Items = [.. sites[within].Items, .. carried] };
                // The receiver is left empty here, so AnnounceLoot tells nobody about a site that
                // keeps a cut stack's items.
                return new LootResult(With(map, stacks, sites: sites), "", Array.Empty<string>(), null);
            }
        }

        // Anywhere else: a bag is left where it fell.
        var idNext = map.IdNext;
        // The new bag id must not clash with any site id or any id already on the plan.
        string bagId = NewId(ref idNext, sites.Select(s => s.Id)
            .Concat(map.Plan.Values.SelectMany(v => v)), victim.Id, "BG");
        sites.Add(new MapSite { Id = bagId, Kind = SiteKind.Bag, RawKind = "MidBag",
            X = victim.X, Y = victim.Y, Items = carried });
        var plan = map.Plan.ToDictionary(p => p.Key, p => p.Value);
        // The bag is added after whatever the cell already lists, and those entries are kept.
        plan[(victim.X, victim.Y)] = [.. plan.GetValueOrDefault((victim.X, victim.Y)) ?? [], bagId];
        return new LootResult(With(map, stacks, sites: sites, plan: plan,
            idNext: idNext), "", Array.Empty<string>(),
            new BagLook(bagId, victim.X, victim.Y, 0));
    }

    /// <summary>
    /// Loots a stack that was cut: the looks are retold from the looted map,
    /// with a bag icon added when a bag was left, and the receiver's
    /// witnesses are told.
    /// </summary>
    private void LootNow(string victimId, string killer, bool announce = true)
    {
        if (!Map.Stacks.TryGetValue(victimId, out EngineStack stack))
            return;
        LootResult loot = Loot(Map, stack, killer);
        // An empty pack returns the same map untouched, so nothing is retold or announced.
        if (ReferenceEquals(loot.Map, Map))
            return;
        State = State with
        {
            Looks = Retold(Looks, loot.Map, Looks.Stacks) with
            {
                Bags = loot.Bag is null ? Looks.Bags : [.. Looks.Bags, loot.Bag],
            },
        };
        if (announce)
            AnnounceLoot(loot);
    }

    /// <summary>
    /// Tells the witnesses what the receiver of a loot was given: the stack
    /// that took it, else the site that holds it.
    /// </summary>
    private void AnnounceLoot(LootResult loot)
    {
        if (loot.Receiver.Length == 0)
            return;
        MapState map = Map;
        if (map.Stacks.TryGetValue(loot.Receiver, out EngineStack stack))
        {
            Given(TurnSightKind.ItemsGiven, stack.Owner, stack.X, stack.Y, stack.Id, loot.Items, false);
            return;
        }
        MapSite site = map.Sites.FirstOrDefault(s => Same(s.Id, loot.Receiver));
        if (site is not null)
            Given(TurnSightKind.ItemsGiven, site.Owner, site.X, site.Y, site.Id, loot.Items, false);
    }

    /// <summary>
    /// A capital taken from another player: the capturing stack carries out
    /// the garrison the city held, and by chance the captor learns the spells
    /// the loser knows and it does not. Returns the map, the garrison taken,
    /// and the spells learned.
    /// </summary>
    private (MapState Map, IReadOnlyList<string> Bag, IReadOnlyList<string> Taken)
        CaptureCapitalLoot(MapState map, MapSite capital, EngineStack stack, string loserId)
    {
        IReadOnlyList<string> garrison = capital.Items;
        if (garrison.Count > 0)
        {
            var stacks = map.Stacks.ToDictionary(
                p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
            // The capturing stack must be on the map; a missing id throws KeyNotFoundException.
            stacks[stack.Id] = stacks[stack.Id] with
                { Items = [.. stacks[stack.Id].Items, .. garrison] };
            var sites = map.Sites.Select(s => Same(s.Id, capital.Id)
                ? s with { Items = Array.Empty<string>() }
                : s).ToList();
            map = With(map, stacks, sites: sites);
        }
        IReadOnlyList<string> learned = Array.Empty<string>();
        // The roll is always drawn, even when no spell can be taught, so the random stream
        // advances the same way on every capture.
        if (Rng.Next(Percent) < RequireBook().Vars.GainSpell)
            if (map.Players.TryGetValue(loserId, out MapPlayer loser)
                && map.Players.TryGetValue(stack.Owner, out MapPlayer captor))
            {
                var teach = loser.KnownSpells
                    .Where(s => !captor.KnownSpells.Contains(s, StringComparer.OrdinalIgnoreCase))
                    .Select(s => s.ToUpperInvariant())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (teach.Count > 0)
                {
                    var players = map.Players.ToDictionary(
                        p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
                    players[captor.Id] = captor with
                        { KnownSpells = [.. captor.KnownSpells, .. teach] };
                    map = With(map, players: players);
                    learned = teach;
                }
            }
        return (map, garrison.Count > 0 ? garrison : Array.Empty<string>(), learned);
    }

    // ------------------------------------------------------------------
    // The mountain landscape: mountain looks laid anew over the land that
    // removed mountains covered, largest blocks first.
    // ------------------------------------------------------------------

    private System.Collections.Generic.IReadOnlyList<D2.Data.Map.MountainLook> RelayMountains(
        System.Collections.Generic.IReadOnlyList<D2.Data.Map.MountainLook> removed,
        System.Collections.Generic.IReadOnlyList<D2.Data.Map.MountainLook> kept,
        D2.Rules.Map.Tile[,] tiles)
    {
        if (removed.Count == 0) return System.Array.Empty<D2.Data.Map.MountainLook>();

        // The removed mountains' bounding box: void ground that no kept
        // mountain covers takes its terrain's landscape letter.
        int minX = removed.Min(m => m.X), minY = removed.Min(m => m.Y);
        // The maxima are exclusive. For mountains at X=3 with width 1 and at X=5 with width 2,
        // minX is 3, maxX is 7 and width is 4.
        int maxX = removed.Max(m => m.X + m.Width), maxY = removed.Max(m => m.Y + m.Height);
        int width = maxX - minX, height = maxY - minY;
        // 100..104 fit a block; anything else is closed.
        var grid = new int[width, height];
        // A cell off the map, a cell whose ground is not plain, or a cell under a kept mountain is
        // Closed.
        for (int x = minX; x < maxX; x++)
            for (int y = minY; y < maxY; y++)
                grid[x - minX, y - minY] = In(tiles, x, y)
                    && tiles[x, y].Ground == D2.Rules.Map.Ground.Plain
                    && !kept.Any(m => Covers(m, x, y))
                    ? Letter(tiles[x, y].Terrain)
                    : Closed;

        var made = new System.Collections.Generic.List<D2.Data.Map.MountainLook>();
        // Each size sweeps the whole grid in the order MountainSizes gives, so earlier sizes claim
        // ground before later ones fill what is left.
        foreach (int size in MountainSizes)
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int cell = grid[x, y];
                    if (!Fits(cell))
                    {
                        // A cell that is neither open nor closed holds the size of a block laid
                        // earlier, so the rest of that block's row is skipped.
                        if (cell != Closed) x += cell - 1;
                        continue;
                    }
                    if (size > 1 && !Square(grid, x, y, size, width, height)) continue;
                    int race = SquareRace(grid, x, y, size);
                    int image = Rng.Next(Art.MountainImageCount(D2.Data.Map.MountainLook.RaceCode(race), size));
                    // A null counter starts the ids at 0.
                    int id = _nextMountainId.GetValueOrDefault();
                    _nextMountainId = id + 1;
                    made.Add(new D2.Data.Map.MountainLook(id,
                        minX + x, minY + y, size, size, image, race));
                    // Marking the cells with the block's size makes them fail Fits, so no later
                    // block can overlap this one.
                    for (int a = 0; a < size; a++)
                        for (int b = 0; b < size; b++)
                            grid[x + a, y + b] = size;
                    x += size - 1;
                }
        return made;
    }

    private static bool Covers(D2.Data.Map.MountainLook m, int x, int y)
        => x >= m.X && x < m.X + m.Width && y >= m.Y && y < m.Y + m.Height;

    /// <summary>The group's footprint meets the zone's square (centre ± radius).</summary>
    private static bool InZone(D2.Data.Map.MountainLook m, EventZone zone)
        => m.X <= zone.X + zone.Radius && m.X + m.Width > zone.X - zone.Radius
           && m.Y <= zone.Y + zone.Radius && m.Y + m.Height > zone.Y - zone.Radius;

    /// <summary>The cell lies on the tile grid.</summary>
    private static bool In(Tile[,] tiles, int x, int y)
        => x >= 0 && y >= 0 && x < tiles.GetLength(0) && y < tiles.GetLength(1);

    private static bool Fits(int cell) => cell >= LetterHuman && cell <= LetterNeutral;

    private static bool Square(int[,] grid, int x, int y, int size, int w, int h)
    {
        if (x + size > w || y + size > h) return false;
        for (int a = 0; a < size; a++)
            for (int b = 0; b < size; b++)
                if (!Fits(grid[x + a, y + b])) return false;
        return true;
    }

    /// <summary>
    /// The landscape letter a block of this terrain is named from.
    /// </summary>
    private static int Letter(int terrain) => terrain switch
    {
        1 => LetterHuman,
        2 => LetterDwarf,
        3 => LetterHeretic,
        4 => LetterUndead,
        6 => LetterElf,
        _ => LetterNeutral,
    };

    /// <summary>The race most of a square's cells carry; ties are the first race seen.</summary>
    private static int SquareRace(int[,] grid, int x, int y, int size)
    {
        var race = new int[5];
        for (int a = 0; a < size; a++)
            for (int b = 0; b < size; b++)
                race[grid[x + a, y + b] - LetterHuman]++;
        int best = 0;
        // The comparison is strict, so on a tie the lower letter keeps the lead, and 100 wins if
        // nothing else outnumbers it.
        for (int i = 1; i < race.Length; i++) if (race[i] > race[best]) best = i;
        // This maps a landscape letter to a race code: 100 to 0, 101 to 3, 102 to 2, 103 to 1, and
        // 104 to 4.
        return (best + LetterHuman) switch
        {
            LetterHuman => 0, LetterDwarf => 3, LetterHeretic => 2, LetterUndead => 1, _ => 4,
        };
    }

    // ------------------------------------------------------------------
    // Events along a stack's path.
    // ------------------------------------------------------------------

    /// <summary>
    /// The events a stack sets off along today's path, step by step: the
    /// stack is placed on each step (steps holding a bag are passed over)
    /// and every event that fires there for it is gathered, once each. An
    /// event that stops the path ends the walk at its step, with what fired
    /// there marked as a cut only.
    /// </summary>
    /// <returns>The steps walked, the events fired, and whether the path was stopped.</returns>
    public (int Steps, IReadOnlyList<EventFiring> Fired, bool Stopped) PathEvents(
        string stackId, IReadOnlyList<PathPoint> today)
    {
        ArgumentNullException.ThrowIfNull(today);
        // With no book, no events, a finished game or an unknown stack, the whole path counts as
        // walked and nothing fires.
        if (Book is null || State.Events.Events.Count == 0 || Over
            || !Map.Stacks.TryGetValue(stackId, out EngineStack stack))
            return (today.Count, Array.Empty<EventFiring>(), false);

        var rules = new EventRules(Book.Economy.Races, Book.Diplomacy);
        var fired = new List<EventFiring>();
        var stacks = Map.Stacks.ToDictionary(p => p.Key, p => p.Value,
            StringComparer.OrdinalIgnoreCase);
        for (int step = 0; step < today.Count; step++)
        {
            int x = today[step].X, y = today[step].Y;
            if (Map.Plan.TryGetValue((x, y), out IReadOnlyList<string> here) && here.Any(IsBag))
                continue;
            // Inside is cleared, so events see the stack on open ground at each step.
            EngineStack placed = stack with { X = x, Y = y, Inside = "" };
            // Only this stack's entry is replaced, so the probe never carries earlier steps'
            // positions.
            stacks[stack.Id] = placed;
            MapState probe = With(Map, stacks);
            // Seen is made fresh at each step, so an event can be found again further along; the
            // check below drops repeats per event and player.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var found = new List<EventFiring>();
            // The loop stops when Next returns nothing; the shared seen set keeps an event from
            // being returned twice at one step.
            while (true)
            {
                IReadOnlyList<EventFiring> next = ScenarioEvents.Next(State.Events,
                    State.EventProgress, probe, rules, "", stack.Id, Rng, seen);
                if (next is not { Count: > 0 })
                    break;
                found.AddRange(next.Where(e => Produces(e, placed)));
            }
            if (found.Count == 0)
                continue;
            if (StopsPath(stack.Owner, found))
                return (step + 1, [.. fired, .. found.Select(e => e with { CutOnly = true })], true);
            fired.AddRange(found.Where(e => !fired.Any(f =>
                f.Event.Id.Equals(e.Event.Id, StringComparison.OrdinalIgnoreCase)
                && f.PlayerId.Equals(e.PlayerId, StringComparison.OrdinalIgnoreCase))));
        }
        return (today.Count, fired, false);
    }
}
