/*
 * Carries out a stack's entry into a map site, along with the identifier bookkeeping that entry
 * needs. Enter does one of two things. It moves a stack into its own town through Inside, or it
 * hands the visit to Sites.Visit and folds the outcome back into copies of the player, stack,
 * site, item and plan tables. The map is then rebuilt with With and the looks with Retold and
 * FortLooks, and both are stored in State. On success, sightings and move events are raised only
 * after State is replaced. NewId wraps NextId so fresh ids never fall below the counters kept in
 * IdNext, which IdNextOf can rebuild from every id on a map.
 */
namespace D2.Data.Play;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using D2.Data.Map;
using D2.Rules;
using D2.Rules.Battle;
using D2.Rules.Map;

public sealed partial class GameSession
{
    /// <summary>Вступление отряда в город, столицу или иное место карты. Правила решают, удалось ли; карта и виды пересчитываются здесь.</summary>
    public VisitReport Enter(string stackId, string siteId, bool events = true, bool battleWon = false)
    {
        // Without a rule book nothing is checked or changed, and the report carries only a refusal
        // reason.
        if (Book is null) return new VisitReport(siteId, "партия без правил", false, false, null, null, false);
        // Unhide is called before any of the refusal checks below.
        Unhide(stackId);
        MapState map = Map;
        MapStack stack = map.Stacks[stackId];
        // First throws if no site has this id; the match ignores case.
        MapSite site = map.Sites.First(s => s.Id.Equals(siteId, StringComparison.OrdinalIgnoreCase));
        bool town = site.Kind is SiteKind.Capital or SiteKind.Village;
        // For its own village or capital there is no battle or economy step, and the stack just
        // moves in unless another stack already garrisons the site or the village is rioting.
        if (town && site.Owner.Equals(stack.Owner, StringComparison.OrdinalIgnoreCase))
        {
            if (site.StackId.Length > 0 && !site.StackId.Equals(stack.Id, StringComparison.OrdinalIgnoreCase))
            {
                return new VisitReport(siteId, $"в {siteId} уже стоит отряд {site.StackId}", false, false, null, null, false);
            }
            if (site.Kind == SiteKind.Village && Fortifications.Rioting(site.RiotTurn))
            {
                return new VisitReport(siteId, RiotRefusal, false, false, null, null, false);
            }
            // The move check set is taken from the stack before State is replaced and is handed to
            // RunMoveEvents afterwards.
            HashSet<string> stepChecked = MoveCheckOf(stack);
            State = State with { Looks = Inside(Looks, map, stack, site) };
            if (events) RunMoveEvents(stack.Id, stepChecked);
            // The third flag reports that a town was entered; nothing is captured or gained.
            return new VisitReport(siteId, null, true, false, null, null, false);
        }
        // Any other site, including a town of another owner, is decided by Sites.Visit, and
        // battleWon is passed through to it.
        VisitResult result = Sites.Visit(map, stack, site, Book.Economy, battleWon);
        if (result.Blocked is not null)
        {
            return new VisitReport(siteId, result.Blocked, false, false, null, null, false);
        }
        // The rules may capture a village that is still refused when LeaderCaptures rejects this
        // stack; the refusal is also reported to the observer.
        if (site.Kind == SiteKind.Village && result.Captured && !LeaderCaptures(map, stack))
        {
            Observer?.Happened(new TurnSight(TurnSightKind.CaptureRefused, stack.Owner, site.X, site.Y, site.Id));
            return new VisitReport(siteId, CaptureRefusal, false, false, null, null, false);
        }
        HashSet<string> moveChecked = MoveCheckOf(stack);
        MapSite after = Sites.AfterVisit(site, stack, result);
        // The swap is by reference, so only the visited site object is replaced by its post-visit
        // version.
        List<MapSite> sites = map.Sites.Select(s => ReferenceEquals(s, site) ? after : s).ToList();
        // These are case-insensitive copies, so the capture and reward steps below can edit
        // players and stacks before the map is rebuilt.
        Dictionary<string, MapPlayer> players = map.Players.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        Dictionary<string, MapStack> stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        MapLooks looks = Looks;
        bool over = false;
        // This is set only when a capital falls without ending the game, and holds the loser's
        // bank from before the capture for the ResourcesCaptured sighting.
        Bank? loserBank = null;
        if (site.Kind == SiteKind.Capital && result.Captured)
        {
            CapitalCaptureOutcome capture = CapitalCapture.Apply(map, site, stack.Owner, Book.Economy, State.Events, Hotseat);
            if (capture.Refused is { } refused)
            {
                return new VisitReport(siteId, refused, false, false, null, null, false);
            }
            // A victory skips the bank, berserk, rod and capital loot steps.
            over = capture.Victory;
            if (!over)
            {
                MapPlayer loser = players[site.Owner];
                loserBank = loser.Bank;
                players[stack.Owner] = players[stack.Owner] with { Bank = capture.Captor };
                players[loser.Id] = loser with { Bank = capture.Loser, CapturedBy = capture.CapturedBy };
                foreach (string sid in capture.Berserk)
                {
                    stacks[sid] = stacks[sid] with { Order = (int)StackOrder.Bezerk };
                }
                after = capture.Capital;
                // Rebuilt from map.Sites so the capital returned by CapitalCapture replaces the
                // one AfterVisit produced.
                sites = map.Sites.Select(s => ReferenceEquals(s, site) ? after : s).ToList();
                HashSet<string> razed = capture.RodsRazed.ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Razed rods leave both the map and the looks, matched by the same
                // case-insensitive id set.
                map = WithRods(map, map.Rods.Where(r => !razed.Contains(r.Key)).ToDictionary(r => r.Key, r => r.Value, StringComparer.OrdinalIgnoreCase));
                looks = looks with { Rods = [.. looks.Rods.Where(r => !razed.Contains(r.Id))] };
            }
        }
        if (result.Gained != Bank.Zero)
        {
            // Reads from players, so the gain is added on top of any bank already set by a capital
            // capture.
            players[stack.Owner] = players[stack.Owner] with { Bank = Treasury.Apply(players[stack.Owner].Bank, result.Gained) };
        }
        IReadOnlyDictionary<string, string> items = map.ItemTypes;
        IReadOnlyDictionary<string, int> next = map.IdNext;
        List<string> ids = [];
        List<string> granted = [];
        if (result.ItemsGained.Count > 0)
        {
            Dictionary<string, string> minted = items.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
            // Bag items are minted in reverse order: with types A then B and 5 as the next free
            // number, B gets IM0005 and A gets IM0006.
            IEnumerable<string> order = site.Kind == SiteKind.Bag ? Enumerable.Reverse(result.ItemsGained) : result.ItemsGained;
            foreach (string type in order)
            {
                // An entry that is already a key of the item table is taken as an existing item id
                // and reused, not minted again or counted as granted.
                if (minted.ContainsKey(type))
                {
                    ids.Add(type);
                    continue;
                }
                // The id prefix comes from the first unit key, or S000 on a map with no units;
                // next is advanced through ref.
                string id = NewId(ref next, minted.Keys, map.Units.Keys.FirstOrDefault() ?? "S000", "IM");
                // Item types are stored upper-cased.
                minted[id] = type.ToUpperInvariant();
                ids.Add(id);
                granted.Add(id);
            }
            items = minted;
            stacks[stack.Id] = stacks[stack.Id] with { Items = [.. stacks[stack.Id].Items, .. ids] };
        }
        // When the site is gone after the visit, the plan is rebuilt without it; otherwise null is
        // passed.
        IReadOnlyDictionary<(int, int), IReadOnlyList<string>>? landPlan = after.Gone ? PlanWithout(map, site.Id) : null;
        map = With(map, stacks, null, players, landPlan, null, default(int?), null, sites, items, null, null, null, null, null, null, null, next);
        bool occupied = true;
        // VillageCaptured works on the rebuilt map and reports whether the stack occupies the
        // village, which the Capture sighting carries.
        if (site.Kind == SiteKind.Village && result.Captured)
        {
            (map, occupied) = VillageCaptured(map, site, map.Sites.First(s => Same(s.Id, site.Id)));
        }
        IReadOnlyList<string> loot = [];
        IReadOnlyList<string> spells = [];
        // Capital loot and spells are handed out only when the capture did not end the game.
        if (site.Kind == SiteKind.Capital && result.Captured && !over)
        {
            (map, loot, spells) = CaptureCapitalLoot(map, map.Sites.First(s => Same(s.Id, site.Id)), map.Stacks[stack.Id], site.Owner);
        }
        // Looks are retold from the rebuilt map. Entries with the visited id are marked looted
        // only when the site is a ruin, and a bag that is gone is dropped.
        looks = Retold(looks, map, looks.Stacks) with
        {
            Forts = FortLooks(looks.Forts, map),
            Ruins = [.. looks.Ruins.Select(r => r.Id.Equals(siteId, StringComparison.OrdinalIgnoreCase) && site.Kind == SiteKind.Ruin ? r with { Looted = true } : r)],
            Bags = after.Gone ? [.. looks.Bags.Where(b => !Same(b.Id, site.Id))] : looks.Bags,
        };
        // A captured town also takes the stack inside, using the stack as it stands on the retold
        // map.
        if (town && result.Captured)
        {
            looks = Inside(looks, looks.Map, looks.Map.Stacks[stack.Id], after);
        }
        // When Over already holds, the existing Winner is kept and the report does not claim
        // victory.
        over = over && !Over;
        State = State with { Looks = looks, Info = State.Info with { Winner = over ? stack.Owner : State.Info.Winner } };
        // Only newly minted item ids are charged; reused ids are skipped.
        ChargeNewTalismans(granted);
        if (result.Captured) Observer?.Happened(new TurnSight(TurnSightKind.Capture, stack.Owner, site.X, site.Y, site.Id) { Occupy = occupied });
        if (loserBank is Bank bank) Observer?.Happened(new TurnSight(TurnSightKind.ResourcesCaptured, stack.Owner, site.X, site.Y, site.Owner) { Bank = bank });
        if (loot.Count > 0) Given(TurnSightKind.ItemsGiven, stack.Owner, site.X, site.Y, site.Id, loot, false);
        if (spells.Count > 0) Given(TurnSightKind.SpellsGiven, stack.Owner, site.X, site.Y, site.Id, spells, true);
        // Looted fires only on the visit that first sets a looter on the ruin.
        if (site.Kind == SiteKind.Ruin && site.LooterId.Length == 0 && after.LooterId.Length > 0) Observer?.Happened(new TurnSight(TurnSightKind.Looted, stack.Owner, site.X, site.Y, site.Id) { Bank = result.Gained });
        // && binds tighter than ||, so a bag always raises ItemsGiven, even with an empty id list,
        // while a ruin needs at least one item.
        if (site.Kind == SiteKind.Bag || site.Kind == SiteKind.Ruin && ids.Count > 0) Given(TurnSightKind.ItemsGiven, stack.Owner, site.X, site.Y, site.Id, ids, false);
        if (events) RunMoveEvents(stack.Id, moveChecked);
        // The report lists the item types gained, not the minted ids.
        return new VisitReport(siteId, null, town, result.Captured, result.Gained, result.ItemsGained, over);
    }

    /// <summary>Новый идентификатор вида kind; номер не меньше запланированного в next, а next сдвигается за него.</summary>
    public static string NewId(ref IReadOnlyDictionary<string, int> next, IEnumerable<string> ids, string sample, string kind)
    {
        // With S000IM0003 present and next holding IM = 7, NextId gives S000IM0004. The planned 7
        // wins, so the id becomes S000IM0007 and next then holds IM = 8.
        string id = NextId(ids, sample, kind);
        // The number is the hex tail after the four-character prefix and the two-character kind.
        int used = int.Parse(id.AsSpan(6), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        if (next.TryGetValue(kind, out int planned) && planned > used)
        {
            used = planned;
            id = id[..6] + used.ToString("x4", CultureInfo.InvariantCulture);
        }
        // A new table replaces next instead of being edited in place, so a caller still holding
        // the old table sees no change.
        Dictionary<string, int> next2 = new(StringComparer.OrdinalIgnoreCase);
        foreach ((string key, int value) in next)
        {
            next2[key] = value;
        }
        next2[kind] = used + 1;
        next = next2;
        return id;
    }

    /// <summary>Карта, в которой известные игрокам заклинания упорядочены.</summary>
    public static MapState KnownSpellsSorted(MapState map)
    {
        ArgumentNullException.ThrowIfNull(map);
        // Only each player's KnownSpells list changes, and the rebuilt table keys ignore case.
        Dictionary<string, MapPlayer> players = map.Players.ToDictionary(p => p.Key, p => p.Value with { KnownSpells = KnownSpellOrder.Sort(p.Value.KnownSpells) }, StringComparer.OrdinalIgnoreCase);
        return With(map, null, null, players, null, null, default(int?), null, null, null, null, null, null, null, null, null, null, null);
    }

    /// <summary>Следующие номера идентификаторов по всем записям карты.</summary>
    public static IReadOnlyDictionary<string, int> IdNextOf(MapState map)
    {
        ArgumentNullException.ThrowIfNull(map);
        // Collects the keys of each map table, site and tomb ids, and every id listed in plan
        // cells, then leaves the counting to MapLoader.IdNextOf.
        return MapLoader.IdNextOf([.. map.Stacks.Keys, .. map.Units.Keys, .. map.Players.Keys, .. map.Objects.Keys, .. map.Rods.Keys, .. map.Sites.Select(s => s.Id), .. map.ItemTypes.Keys, .. map.Fog.Keys, .. map.Tombs.Select(t => t.Id), .. map.Subraces.Keys, .. map.Plan.Values.SelectMany(v => v)]);
    }

    /// <summary>Следующий свободный идентификатор вида kind с префиксом из sample.</summary>
    public static string NextId(IEnumerable<string> ids, string sample, string kind)
    {
        // Samples shorter than four characters fall back to the S000 prefix.
        string prefix = sample.Length >= 4 ? sample[..4] : "S000";
        // Only ten-character ids with the kind at positions 4 and 5 count, whatever their prefix.
        // An unparsable tail counts as -1, and no match gives -1, so numbering starts at 0000. For
        // example, S001IM000a and S002IM0002 with sample S000 give S000IM000b.
        int used = ids.Where(k => k.Length == 10 && k.Substring(4, 2).Equals(kind, StringComparison.OrdinalIgnoreCase)).Select(k => int.TryParse(k[6..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int v) ? v : -1).DefaultIfEmpty(-1).Max();
        return $"{prefix}{kind}{used + 1:x4}";
    }

    /// <summary>
    /// Builds a copy of the map with the given stack inside the site and returns only the looks
    /// retold from that copy.
    /// </summary>
    private static MapLooks Inside(MapLooks looks, MapState map, MapStack stack, MapSite site)
    {
        var stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        stacks[stack.Id] = stack with { X = site.X, Y = site.Y, Inside = site.Id };
        // The stack id is removed from every plan cell before it is appended to the site's cell,
        // so it is listed there exactly once.
        var places = map.Plan.ToDictionary(p => p.Key, p => (IReadOnlyList<string>)p.Value.Where(id => !id.Equals(stack.Id, StringComparison.OrdinalIgnoreCase)).ToList());
        IReadOnlyList<string> here = places.GetValueOrDefault((site.X, site.Y), Array.Empty<string>());
        places[(site.X, site.Y)] = [.. here, stack.Id];
        // The site records the stack as its garrison, which FortLooks then reads.
        IReadOnlyList<MapSite> sites = map.Sites.Select(s => s.Id.Equals(site.Id, StringComparison.OrdinalIgnoreCase) ? s with { StackId = stack.Id } : s).ToList();
        var map2 = With(map, stacks, null, null, places, null, default(int?), null, sites, null, null, null, null, null, null, null, null, null);
        return Retold(looks, map2, [.. looks.Stacks.Select(s => s.Id.Equals(stack.Id, StringComparison.OrdinalIgnoreCase) ? s with { X = site.X, Y = site.Y, Inside = site.Id } : s)]) with { Forts = FortLooks(looks.Forts, map2) };
    }

    /// <summary>Виды крепостей, пересчитанные по карте.</summary>
    private static IReadOnlyList<FortLook> FortLooks(IReadOnlyList<FortLook> forts, MapState map) => [.. forts.Select(f =>
    {
        // Only a village or capital on the fort's cell counts. A missing Size keeps the old level,
        // and a missing StackId leaves the garrison empty.
        MapSite? hold = map.Sites.FirstOrDefault(s => (s.Kind == SiteKind.Village || s.Kind == SiteKind.Capital) && s.X == f.X && s.Y == f.Y);
        // A fort with no site on its cell keeps its look; otherwise owner, level, riot and garrison
        // follow the site.
        return hold is null ? f : f with
        {
            Owner = hold.Owner, Level = hold.Size ?? f.Level,
            Riot = hold.Kind == SiteKind.Village && Fortifications.Rioting(hold.RiotTurn), Garrison = hold.StackId ?? "",
        };
    })];
}
