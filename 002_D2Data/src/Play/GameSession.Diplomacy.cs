/*
 * Keeps each player's fog and sight, pays the first day's income, builds changed copies of the
 * immutable map, and runs computer diplomacy. No map is edited in place: each change builds a new
 * MapState through With, WithTiles or WithRods, wraps it with Retold, and stores it as
 * State.Looks. Diplomacy runs in this order: DiplomacyTargets picks whom to consider,
 * DiplomacyDecision rolls the choice, and ExecuteDiplomacy carries it out. An alliance offered to
 * a human waits in State.Offers until AnswerAllianceOffer settles it through SettleAlliance, the
 * same path a computer's answer takes.
 */
using D2.Data.Map;
using D2.Rules.Rng;
using D2.Rules.Map;

namespace D2.Data.Play;

public sealed partial class GameSession
{
    /// <summary>A copy of the map with other rods.</summary>
    internal static MapState WithRods(MapState map, System.Collections.Generic.IReadOnlyDictionary<string, MapRod> rods)
        => new()
        {
            Size = map.Size, Tiles = map.Tiles, Stacks = map.Stacks, Units = map.Units,
            Players = map.Players, Objects = map.Objects, Plan = map.Plan, Fog = map.Fog,
            Turn = map.Turn, Rods = rods, Sites = map.Sites, Relations = map.Relations,
            TalismanCharges = map.TalismanCharges, SpellCasts = map.SpellCasts, ItemCasts = map.ItemCasts,
            SpellEffects = map.SpellEffects,
            ItemTypes = map.ItemTypes, Limits = map.Limits, MapSeed = map.MapSeed,
            Subraces = map.Subraces, Destroyed = map.Destroyed, Tombs = map.Tombs, IdNext = map.IdNext,
        };

    /// <summary>The player's sight again: placement (a new city) can move it.</summary>
    public void Reveal(string playerId)
        => Reveal(Map, playerId);

    /// <summary>Walking reveals ground around the cell the stack stands on. Reports whether
    /// any new ground showed, so a dull step does not redraw the map.</summary>
    public bool RevealFrom(string stackId, int x, int y)
    {
        // Map is read once, so the stack lookup and the reveal work on the same map.
        var map = Map;
        // An unknown stack id reveals nothing and reports false.
        return map.Stacks.TryGetValue(stackId, out var stack) && RevealAround(map, stack, x, y);
    }

    /// <summary>
    /// Counts the hidden cells near the stack, reveals a circle, and counts them again on the same
    /// fog array. The result only changes if Fog.Reveal changes that array. The counted square has
    /// the circle's radius, so it covers every cell the circle can clear.
    /// </summary>
    private bool RevealAround(MapState map, MapStack stack, int x, int y)
    {
        // A stack whose owner has no player entry or no fog grid sees nothing.
        if (!map.Players.TryGetValue(stack.Owner, out var player)
            || !map.Fog.TryGetValue(player.FogId, out var fog))
            return false;
        var scout = ScoutRange(map, stack);
        var before = HiddenNear(fog, x, y, scout);
        Fog.Reveal(fog, x, y, scout, FogShape.Circle);
        return HiddenNear(fog, x, y, scout) != before;
    }

    /// <summary>
    /// A true cell counts as hidden. The square is clipped to the grid, so with radius 2 at (0, 0)
    /// only the 3 by 3 cells from (0, 0) to (2, 2) are counted.
    /// </summary>
    private static int HiddenNear(bool[,] fog, int x, int y, int radius)
    {
        var hidden = 0;
        for (var i = System.Math.Max(0, x - radius);
             i <= System.Math.Min(fog.GetLength(0) - 1, x + radius); i++)
            for (var j = System.Math.Max(0, y - radius);
                 j <= System.Math.Min(fog.GetLength(1) - 1, y + radius); j++)
                if (fog[i, j])
                    hidden++;
        return hidden;
    }

    /// <summary>
    /// Stacks reveal around themselves even when there is no Book. Capitals and villages need the
    /// Book's city table for their range.
    /// </summary>
    private void Reveal(MapState map, string playerId)
    {
        if (!map.Players.TryGetValue(playerId, out var player)
            || !map.Fog.TryGetValue(player.FogId, out var fog))
            return;
        foreach (var stack in map.Stacks.Values)
        {
            // Owner ids are compared ignoring case, the same as the dictionaries in this class.
            if (!stack.Owner.Equals(playerId, System.StringComparison.OrdinalIgnoreCase))
                continue;
            Fog.Reveal(fog, stack.X, stack.Y, ScoutRange(map, stack), FogShape.Circle);
        }

        // Capitals and cities: each sees as far as the race's city table gives for
        // its size; a size the table lacks takes the smallest range.
        if (Book == null)
            return;
        // Maps each city size to its scout range for the player's race. When one size has several
        // rows, the first row wins.
        var scouting = Book.Economy.Cities
            .Where(c => c.RaceId.Equals(player.RaceId, System.StringComparison.OrdinalIgnoreCase))
            .GroupBy(c => c.Size)
            .ToDictionary(g => g.Key, g => g.First().Scout);
        // A race with no city rows gives its sites no sight at all.
        if (scouting.Count == 0)
            return;
        var sites = map.Sites.Where(s => (s.Kind is SiteKind.Capital or SiteKind.Village)
                                        && s.Owner.Equals(playerId, System.StringComparison.OrdinalIgnoreCase));
        foreach (var s in sites)
        {
            // A capital always uses CapitalCitySize, and a village with no size counts as size 1.
            var size = s.Kind == SiteKind.Capital ? CapitalCitySize : s.Size ?? 1;
            // With ranges {1: 2, 2: 3}, a size-7 village falls back to the smallest range, 2.
            var radius = scouting.TryGetValue(size, out var r) ? r : scouting.Values.Min();
            // Every cell of the site's plan footprint reveals its own circle, so a larger site
            // sees from its whole area.
            foreach (var (x, y) in LandModel.PlanCells(map, s.Id))
                Fog.Reveal(fog, x, y, radius, FogShape.Circle);
        }
    }

    /// <summary>Clear the player's fog and reveal the player's sight again.</summary>
    public void ResetFog(string playerId)
    {
        // An unknown player leaves the fog and State unchanged.
        var map = Map;
        if (!map.Players.TryGetValue(playerId, out var player))
            return;
        // The fog dictionary is copied, and only the player's grid is replaced, so the old map and
        // the other players' fog stay as they were.
        var fog = map.Fog.ToDictionary(p => p.Key, p => p.Value, System.StringComparer.OrdinalIgnoreCase);
        fog[player.FogId] = Fog.Empty(map.Size);
        // With changes only the fog here. Reveal then fills the new grid from the player's stacks
        // and sites.
        map = With(map, fog: fog);
        Reveal(map, playerId);
        // the map restarts dark for the player — the units and plans drawn stay
        State = State with { Looks = Retold(Looks, map, Looks.Stacks) };
    }

    /// <summary>
    /// Does nothing without a Book. Otherwise it regenerates the map, pays one day's income, and
    /// refills the player's move allowance, all on the same regenerated map.
    /// </summary>
    public void BeginFirstDay(string playerId)
    {
        if (Book == null)
            return;
        // the first day: the day's income goes into the player's bank, and the
        // player's stacks get their full move allowance
        var regenerated = Regenerate(Map, playerId);
        // No TryGetValue guard here: the player must exist on the regenerated map.
        var human = regenerated.Players[playerId];
        // The income is figured on the regenerated map, not on the map before regeneration.
        var income = Economy.DailyIncome(regenerated, playerId, Book.Economy, (Difficulty)State.Info.Difficulty);
        var players = regenerated.Players.ToDictionary(p => p.Key, p => p.Value,
            System.StringComparer.OrdinalIgnoreCase);
        players[playerId] = WithBank(human, Treasury.Apply(human.Bank, income));
        // This writes State before the final assignment below, which builds on the updated State,
        // so the recorded income is kept.
        NoteIncome(playerId, income);
        // Only the player's stacks change. Copy keeps their cell and place inside and sets Move to
        // the allowance. Other owners' stacks are passed through untouched.
        var stacks = regenerated.Stacks.ToDictionary(p => p.Key,
            p => p.Value.Owner.Equals(playerId, System.StringComparison.OrdinalIgnoreCase)
                ? Copy(p.Value, p.Value.X, p.Value.Y, Allowance(regenerated, p.Value))
                : p.Value,
            System.StringComparer.OrdinalIgnoreCase);
        State = State with { Looks = Retold(Looks, With(regenerated, stacks: stacks, players: players), Looks.Stacks) };
    }

    /// <summary>The last pay day's income for the player, null before one has been
    /// paid this session.</summary>
    public Bank TurnIncome(string playerId)
        => State.TurnIncome.TryGetValue(playerId, out var income) ? income : null;

    /// <summary>
    /// Builds a new case-insensitive dictionary from the old one and overwrites only this player's
    /// entry. Other players' last incomes remain, and the old dictionary is never changed.
    /// </summary>
    private void NoteIncome(string playerId, Bank income)
    {
        var incomes = new System.Collections.Generic.Dictionary<string, Bank>(State.TurnIncome,
            System.StringComparer.OrdinalIgnoreCase)
        { [playerId] = income };
        State = State with { TurnIncome = incomes };
    }

    /// <summary>A copy of the stack at a cell with the given move allowance, and
    /// optionally another place it is inside.</summary>
    public static MapStack Copy(MapStack s, int x, int y, int move, string inside = null)
        => s with { X = x, Y = y, Move = move, Inside = inside ?? s.Inside };

    /// <summary>A looks set for another map; see <see cref="LeaderLooks"/>.</summary>
    public static MapLooks Retold(MapLooks looks, MapState map, System.Collections.Generic.IReadOnlyList<StackLook> stacks)
        => new()
        {
            Map = map, TreeImage = looks.TreeImage, TreeGroup = looks.TreeGroup, Forts = looks.Forts, Ruins = looks.Ruins,
            Sites = looks.Sites, Crystals = looks.Crystals, Bags = looks.Bags, Tombs = looks.Tombs, Rods = looks.Rods, Landmarks = looks.Landmarks,
            Mountains = looks.Mountains, Roads = looks.Roads, Banners = looks.Banners, Stacks = LeaderLooks(stacks, map),
        };

    /// <summary>
    /// The stack looks with the leaders drawn over the stacks they lead.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<StackLook> LeaderLooks(
        System.Collections.Generic.IReadOnlyList<StackLook> stacks, MapState map)
    {
        // Everything listed in the plan, plus every stack whose leader is dead, is placed first.
        // The remaining looks follow, and each part keeps its input order. Ids are matched
        // case-sensitively here.
        var drawnFirst = map.Plan.Values.SelectMany(o => o)
            .Concat(map.Stacks.Values.Where(s => !s.LeaderAlive).Select(s => s.Id))
            .ToHashSet(System.StringComparer.Ordinal);
        // Looks whose ids are not found in drawnFirst end up last.
        var followers = stacks.Where(l => drawnFirst.Contains(l.Id)).ToList();
        return followers.Concat(stacks.Where(l => !drawnFirst.Contains(l.Id))).ToList();
    }

    /// <summary>
    /// A record copy: only the bank changes.
    /// </summary>
    internal static MapPlayer WithBank(MapPlayer p, Bank bank)
        => p with { Bank = bank };

    /// <summary>
    /// With always keeps Tiles and Rods, so WithTiles and WithRods are the only ways to replace
    /// them. A field added to MapState must be listed in all three builders.
    /// </summary>
    public static MapState WithTiles(MapState map, Tile[,] tiles)
        => new()
        {
            Size = map.Size, Tiles = tiles, Stacks = map.Stacks, Units = map.Units,
            Players = map.Players, Objects = map.Objects, Plan = map.Plan, Fog = map.Fog,
            Turn = map.Turn, Rods = map.Rods, Sites = map.Sites, Relations = map.Relations,
            TalismanCharges = map.TalismanCharges, SpellCasts = map.SpellCasts, ItemCasts = map.ItemCasts,
            SpellEffects = map.SpellEffects,
            ItemTypes = map.ItemTypes, Limits = map.Limits, MapSeed = map.MapSeed,
            Subraces = map.Subraces, Destroyed = map.Destroyed, Tombs = map.Tombs, IdNext = map.IdNext,
        };

    /// <summary>The plan without one id.</summary>
    public static System.Collections.Generic.IReadOnlyDictionary<(int, int), System.Collections.Generic.IReadOnlyList<string>>
        PlanWithout(MapState map, string id)
        => map.Plan
            .Where(p => p.Value.Any(o => !o.Equals(id, System.StringComparison.OrdinalIgnoreCase))
                        || p.Value.Count == 0)
            .ToDictionary(p => p.Key, p => (System.Collections.Generic.IReadOnlyList<string>)
                p.Value.Where(o => !o.Equals(id, System.StringComparison.OrdinalIgnoreCase)).ToList());

    /// <summary>
    /// A null argument means "keep the map's value", so With cannot set a field to null. Size,
    /// Tiles, Rods, MapSeed, Subraces and Destroyed are always carried over.
    /// </summary>
    public static MapState With(
        MapState map,
        System.Collections.Generic.IReadOnlyDictionary<string, MapStack> stacks = null,
        System.Collections.Generic.IReadOnlyDictionary<string, MapUnit> units = null,
        System.Collections.Generic.IReadOnlyDictionary<string, MapPlayer> players = null,
        System.Collections.Generic.IReadOnlyDictionary<(int, int), System.Collections.Generic.IReadOnlyList<string>> plan = null,
        System.Collections.Generic.IReadOnlyDictionary<string, bool[,]> fog = null,
        int? turn = null,
        ScenarioLimits limits = null,
        System.Collections.Generic.IReadOnlyList<MapSite> sites = null,
        System.Collections.Generic.IReadOnlyDictionary<string, string> itemTypes = null,
        System.Collections.Generic.IReadOnlyList<Relation> relations = null,
        System.Collections.Generic.IReadOnlyList<CastRecord> spellCasts = null,
        System.Collections.Generic.IReadOnlyDictionary<string, int> talismanCharges = null,
        System.Collections.Generic.IReadOnlyList<MapTomb> tombs = null,
        System.Collections.Generic.IReadOnlyList<CastRecord> itemCasts = null,
        System.Collections.Generic.IReadOnlyList<SpellEffectRecord> spellEffects = null,
        System.Collections.Generic.IReadOnlyDictionary<string, MapObject> objects = null,
        System.Collections.Generic.IReadOnlyDictionary<string, int> idNext = null)
        => new()
        {
            Size = map.Size, Tiles = map.Tiles,
            Stacks = stacks ?? map.Stacks, Units = units ?? map.Units,
            Players = players ?? map.Players, Objects = objects ?? map.Objects, Plan = plan ?? map.Plan,
            Fog = fog ?? map.Fog,
            Turn = turn ?? map.Turn, Rods = map.Rods,
            Sites = sites ?? map.Sites, Relations = relations ?? map.Relations,
            TalismanCharges = talismanCharges ?? map.TalismanCharges,
            SpellCasts = spellCasts ?? map.SpellCasts, ItemCasts = itemCasts ?? map.ItemCasts,
            SpellEffects = spellEffects ?? map.SpellEffects,
            ItemTypes = itemTypes ?? map.ItemTypes, Limits = limits ?? map.Limits,
            MapSeed = map.MapSeed, Subraces = map.Subraces, Destroyed = map.Destroyed,
            Tombs = tombs ?? map.Tombs, IdNext = idNext ?? map.IdNext,
        };

    /// <summary>
    /// When set, every diplomacy decision is logged here with its inputs, its chances
    /// and the rolls it took.
    /// </summary>
    public System.Collections.Generic.List<AiDiploCheck> DiplomacyChecks { get; set; }

    /// <summary>
    /// Humans included, excludes the asking player, players without a race type and barbarians.
    /// Ordinal sorting fixes the order, so the decisions and their rolls run in the same sequence
    /// each time.
    /// </summary>
    internal System.Collections.Generic.IReadOnlyList<string> DiplomacyTargets(string playerId)
        => [.. Map.Players.Values.Where(p => p.Id != playerId
                && RaceTypeOf(p.Id).HasValue && !IsNeutral(p.Id))
            .Select(p => p.Id).OrderBy(i => i, System.StringComparer.Ordinal)];

    /// <summary>
    /// Both players need a race type, because .Value throws otherwise. Targets from
    /// DiplomacyTargets always have one. The relation pair is looked up by race, not by player id.
    /// </summary>
    internal AiDiploDecision DiplomacyDecision(string playerId, string targetId)
    {
        var book = Book;
        var map = Map;
        var own = RaceTypeOf(playerId).Value;
        var other = RaceTypeOf(targetId).Value;
        var pair = map.Relations.FirstOrDefault(r => r.Pairs(own, other));
        var forts = FortCount(map, playerId);
        var otherForts = FortCount(map, targetId);
        var share = AiDiplomacy.PlainLandShare(map, other);
        var (breakFirst, breakLast) = book.AllianceBreak;
        // Rng.Steps is read before Evaluate, so the log can record how many rolls the decision
        // used.
        var mark = Rng.Steps;
        // The gift picker is a callback, so Evaluate asks for a gift only when it chooses one. It
        // receives the current relation value.
        var decision = AiDiplomacy.Evaluate(Rng, book.Diplomacy, pair, map.Turn, forts,
            otherForts, share, breakFirst, breakLast,
            kind => PickGift(playerId, targetId, kind, pair.Current));
        // With ?. none of these arguments is evaluated while DiplomacyChecks is null. The offer
        // chance is logged only between non-allies and the break chance only between allies. The
        // gift figure is logged only above Neutral, when the action is neither Offer nor Break.
        DiplomacyChecks?.Add(new AiDiploCheck(playerId, targetId, Map.Turn, pair.Current, pair.Ally,
            forts, otherForts, share, pair.Ally ? null : AiDiplomacy.OfferChance(book.Diplomacy, pair.Current, Map.Turn, share),
            pair.Ally ? AiDiplomacy.BreakChance(pair, Map.Turn, forts, otherForts, breakFirst, breakLast) : null,
            pair.Current > book.Diplomacy.Neutral && !(decision.Action == AiDiploAction.Offer
                || decision.Action == AiDiploAction.Break) ? pair.Current * 20 / Percent : null,
            decision, Rng.Steps - mark));
        return decision;
    }

    /// <summary>Carry a computer's decision out on the map: the relation, the mail,
    /// the deal left behind. An alliance offered to a human waits for the answer;
    /// a computer answers it at once by its chance.</summary>
    internal bool ExecuteDiplomacy(string playerId, string targetId, AiDiploAction action,
        System.Collections.Generic.List<string> report)
    {
        // Returns whether the action had an effect on the map or the mail. Unknown actions return
        // false.
        switch (action)
        {
            case AiDiploAction.Hate:
                // Hate only sends mail; the relation does not change.
                Chat(playerId, targetId, AiMessage.Hate, report);
                return true;
            case AiDiploAction.Break:
            {
                // If the two are not allies, nothing is sent and false is returned.
                if (!BreakAlliance(playerId, targetId))
                    return false;
                report?.Add($"{playerId} разрывает союз с {targetId}");
                Chat(playerId, targetId, AiMessage.AiBreakAlliance, report);
                // A human target gets only the breaker's message. A computer target also sends its
                // own reply.
                if (!IsHuman(targetId))
                    Chat(targetId, playerId, AiMessage.PlayerBreakAlliance, report);
                return true;
            }
            case AiDiploAction.Offer:
            {
                Chat(playerId, targetId, AiMessage.AiOffersAlliance, report);
                report?.Add($"{playerId} предлагает союз {targetId}");
                // A human's answer comes later through AnswerAllianceOffer.
                if (IsHuman(targetId))
                {
                    OfferToHuman(new AllianceOffer(playerId, targetId, Map.Turn, null, false));
                    return true;
                }
                // The relation is read again from the current Map at the moment of answering.
                var current = Diplomacy.Current(Map.Relations, RaceTypeOf(playerId).Value,
                    RaceTypeOf(targetId).Value);
                // This land share is taken for the proposer's race, while DiplomacyDecision
                // measured the target's race.
                var accept = AiDiplomacy.AnswerAlliance(Rng, current,
                    AiDiplomacy.PlainLandShare(Map, RaceTypeOf(playerId).Value));
                SettleAlliance(playerId, targetId, accept, report);
                return true;
            }
            case AiDiploAction.Gift:
            {
                // TakeGift may give null, and then no gift is made and false is returned.
                var offer = TakeGift(playerId, targetId);
                return offer != null && ExecuteGift(playerId, targetId, offer, report);
            }
            default:
                return false;
        }
    }

    /// <summary>Another player's alliance offer to the human, accepted or refused.
    /// Returns why nothing was settled, or null.</summary>
    public string AnswerAllianceOffer(string fromAi, string humanId, bool accept,
        System.Collections.Generic.List<string> report = null)
    {
        // Only the first matching alliance offer is taken; sender and receiver are matched
        // ignoring case.
        var offer = State.Offers.FirstOrDefault(o => o.IsAlliance
            && o.From.Equals(fromAi, System.StringComparison.OrdinalIgnoreCase)
            && o.To.Equals(humanId, System.StringComparison.OrdinalIgnoreCase));
        // Returns the reason as text, and State stays unchanged.
        if (offer == null)
            return $"предложения союза от {fromAi} игроку {humanId} нет";
        // The offer is removed before the checks below, so a stale offer is dropped even when
        // nothing gets settled.
        State = State with
        {
            Offers = [.. State.Offers.Where(o => o != offer)],
        };
        // a proposer that no longer takes part in diplomacy since the offer settles nothing
        if (!DiplomacyTargets(humanId).Contains(offer.From, System.StringComparer.OrdinalIgnoreCase) || !RaceTypeOf(humanId).HasValue)
            return $"{offer.From} больше не ведёт дипломатию (столица взята) — предложение снято";
        // A null return means the answer was applied.
        SettleAlliance(fromAi, humanId, accept, report);
        return null;
    }

    /// <summary>The outcome of the answer: the relations change, and on an alliance
    /// both players spy on each other.</summary>
    private void SettleAlliance(string proposer, string target, bool accept, System.Collections.Generic.List<string> report)
    {
        // Accepting uses (proposing, answering) and refusing uses (answering, proposing); the two
        // calls take the races in different orders. The humans flag is true only when both sides
        // are human.
        var book = Book;
        var map = Map;
        var proposing = RaceTypeOf(proposer).Value;
        var answering = RaceTypeOf(target).Value;
        var races = Diplomacy.PlayerRaces(map, book.Economy);
        var humans = IsHuman(proposer) && IsHuman(target);
        var change = accept
            ? Diplomacy.MakeAlliance(map.Relations, races, book.Diplomacy, proposing, answering, map.Turn, humans)
            : Diplomacy.RefuseAlliance(map.Relations, races, book.Diplomacy, answering, proposing, humans);
        // On a refusal, players stays null, so With keeps the current players and nobody starts
        // spying.
        var players = accept ? SpyEachOther(map.Players, proposer, target, true) : null;
        State = State with
        {
            Looks = Retold(Looks, With(map, players: players, relations: change.Relations), Looks.Stacks),
        };
        report?.Add($"{target} {(accept ? "принимает" : "отклоняет")} союз с {proposer}");
        // Only a computer proposer sends the reply mail.
        if (!IsHuman(proposer))
            Chat(proposer, target, accept ? AiMessage.PlayerAcceptsAlliance : AiMessage.PlayerRefusedAlliance, report);
    }

    /// <summary>
    /// Returns false and changes nothing unless the two races are allied.
    /// </summary>
    private bool BreakAlliance(string playerId, string targetId)
    {
        var book = Book;
        var map = Map;
        var ownRace = RaceTypeOf(playerId).Value;
        var otherRace = RaceTypeOf(targetId).Value;
        if (!Diplomacy.AreAllies(map.Relations, ownRace, otherRace))
            return false;
        var player = map.Players[playerId];
        var races = Diplomacy.PlayerRaces(map, book.Economy);
        var broken = Diplomacy.BreakAlliance(map.Relations, races, book.Diplomacy,
            ownRace, otherRace, map.Turn, player.QtyBreaks);
        // Ending the alliance removes the spying in both directions.
        var players = SpyEachOther(map.Players, playerId, targetId, false);
        // SpyEachOther returns a mutable copy, so the break count can be patched before With is
        // built.
        players[playerId] = players[playerId] with { QtyBreaks = broken.QtyBreaks };
        State = State with
        {
            Looks = Retold(Looks, With(map, players: players, relations: broken.Change.Relations),
                Looks.Stacks),
        };
        return true;
    }

    /// <summary>A copy of the players in which the two spy on each other, or stop.</summary>
    private static System.Collections.Generic.Dictionary<string, MapPlayer> SpyEachOther(
        System.Collections.Generic.IReadOnlyDictionary<string, MapPlayer> current, string a,
        string b, bool spied)
    {
        // The copy is case-insensitive, and the caller's dictionary is never changed.
        var players = current.ToDictionary(p => p.Key, p => p.Value, System.StringComparer.OrdinalIgnoreCase);
        // Adding skips an id already present, so if a has Spied [c], then spying on b gives [c,
        // b], and a second call leaves it as is. Stopping removes every entry that Same matches.
        void SetSpied(string who, string against) => players[who] = players[who] with
        {
            Spied = spied
                ? players[who].Spied.Contains(against, System.StringComparer.OrdinalIgnoreCase)
                    ? players[who].Spied : [.. players[who].Spied, against]
                : [.. players[who].Spied.Where(x => !Same(x, against))],
        };
        // Both directions are set, so spying is always mutual in the result.
        SetSpied(a, b); SetSpied(b, a);
        return players;
    }
}
