using D2.Rules.Map;

namespace D2.Data.Play;

// One game played in memory, step by step.

public sealed partial class GameSession
{
    // The whole day that ends here. If a human has the move, its own turn then runs — the
    // next command must be this human's, so it is not the caller's to fold in.
    internal DayReport NextDay(List<string>? report = null)
    {
        report ??= [];   // the day's turn messages, made here
        var map = With(Map, turn: Map.Turn + 1);
        if (Book is not null)
            map = RegenerateRuins(map);   // ruin holdings regrow daily (MGGGST0 GRWRTLD)

        if (Book is not null && State.Info.Humans.Count > 0)
        {
            State = State with { Looks = Retold(Looks, map, Looks.Stacks) };
            return BeginHumanTurn(State.Info.Humans[0], report, true);
        }

        // Each stack is copied with its Allowance, so the lairs' monsters stay on the map.
        if (Book is null)   // no books, nothing to step — the lairs keep their resident monsters
            map = With(map, stacks: map.Stacks.ToDictionary(p => p.Key, p => Copy(p.Value, p.Value.X, p.Value.Y, Allowance(map, p.Value)), StringComparer.OrdinalIgnoreCase));

        foreach (var p in map.Players.Keys) Reveal(map, p);
        State = State with { Looks = Retold(Looks, map, Looks.Stacks) };
        return new DayReport(Map.Turn, report);
    }

    // One human's turn in full: the turn's start, the sight of what its land shows, the events
    // the books open now, and the stop for its command.
    private DayReport BeginHumanTurn(string human, List<string> report, bool grow)
    {
        var map = BeginTurn(Map, human, grow: grow, ai: false, report, spies: true, purseIncome: true);
        foreach (var p in map.Players.Keys) Reveal(map, p);
        State = State with
        {
            Looks = Retold(Looks, map, [.. Looks.Stacks.Where(s => map.Stacks.ContainsKey(s.Id))]),
            ActiveHuman = human
        };

        RunEvents(human, "", report);
        Observer?.HumanTurn(human);
        return new DayReport(Map.Turn, report);
    }

    // The order the AI races' turns play in, by race type of its own race (MGMGGO 74000).
    // Ordinals break the ties.

    public static IReadOnlyList<string> TurnOrder(MapState map, IReadOnlySet<string> humans, GameBook book)
    {
        // Sides whose race is missing from the books get -1, which TurnKey puts last; the ordinal
        // id breaks ties so the order never depends on dictionary order.
        return map.Players.Values
            .Where(p => !humans.Contains(p.Id))
            .OrderBy(p => TurnKey(book.Economy.Races.TryGetValue(p.RaceId, out var r) ? r.RaceType : -1))
            .ThenBy(p => p.Id, StringComparer.Ordinal)
            .Select(p => p.Id).ToArray();
    }

    // The race types in turn order; any other race type comes last.
    private static int TurnKey(int raceType) => raceType switch
    {
        0 => 0,   // the dragon
        2 => 1,   // giant
        3 => 2,   // shadow
        1 => 3,   // human
        5 => 4,   // dark elf
        4 => 5,   // orc
        _ => int.MaxValue,
    };

    // One of the computers' turns in full: the events the books opened the turn with, the
    // superior's marches and the end-of-day strategic file the books hold, and its armies'
    // separate file, where its armies, heroes and fortresses make their own moves.

    // With hireLeaders off, the leaders are hired from the journal's hire log, when one is given.
    public void BeginAiTurn(string playerId, List<string>? report = null, bool hireLeaders = true, bool growLand = true, bool hireUnits = true, bool spies = true, Func<GameState, GameState>? journalHires = null, bool purseIncome = true, IReadOnlyList<JournalLeaderHire>? journalLeaders = null, uint? strategyCrt = null)
    {
        report ??= [];   // the day's own turn messages, made here
        LastOperationalDraws = 0;
        // Land never grows on the first day, even when growLand is on.
        var map = BeginTurn(Map, playerId, grow: growLand && Map.Turn > 1, ai: true, report, spies: spies, purseIncome: purseIncome);
        State = State with { Looks = Retold(Looks, map, [.. Looks.Stacks.Where(s => map.Stacks.ContainsKey(s.Id))]) };

        RunEvents(playerId, "", report);
        // Reseeding after the events means the seed fixes the strategic draws, whatever the events
        // drew before.
        if (strategyCrt is uint seed)
            Crt.Reset(seed);
        // This return comes before any raising switch is set, so the switches keep their values
        // from the last turn.
        if (Over)
            return;   // the events' deaths may have broken the game off

        _forces = AiSpells.Forces(this, playerId);
        _forcesOf = playerId;
        _hireLeaders = hireLeaders;
        _hireUnits = hireUnits;
        _journalHires = journalHires;
        _journalLeaders = journalLeaders?.ToList();
        try
        {
            AiTurn(Map, playerId, report);
        }
        finally
        {
            // Restored in finally so a throwing turn cannot carry this turn's hire switches or
            // journal into the next player's turn.
            _hireLeaders = true;
            _hireUnits = true;
            _journalHires = null;
            _journalLeaders = null;
        }
    }

    // The turn's decision trace, when someone is recording it. Traces never feed the turn.
    public IAiTrace? AiTrace { get; set; }

    internal void TracePick(string playerId, AiScored<AiTacticOption> pick, int candidates)
    {
        if (AiTrace is not { } trace) return;
        _aiPicks++;
        // A ready cast-for-target prep is traced with the prep's cast target and cell, not the
        // action's own.
        var action = pick.Action is { } a && a.Prep is { Kind: AiPrepKind.Spell } p && a.Ready == true
            ? a with { Target = p.CastTarget, X = p.X, Y = p.Y }
            : pick.Action;
        trace.Picked(playerId, Map.Turn, action, pick.Score, candidates);
    }

    // The hire log, if the race plays from one.
    internal IReadOnlyList<JournalLeaderHire>? JournalLeaders => _hireLeaders ? null : _journalLeaders;

    // The next step of a journal's hire log, taken off the log when it belongs to this fortress.
    internal bool ExecuteJournalLeader(AiStepAction action)
    {
        var journal = _journalLeaders;
        // Only the head of the log is matched; a step for another fortress stays queued and blocks
        // the log until that fortress acts.
        if (journal is not { Count: > 0 } || !journal[0].Fort.Equals(action.Id, StringComparison.OrdinalIgnoreCase)) return false;

        var step = journal[0];
        // The step leaves the log before it is applied, so a step whose Apply yields null is
        // dropped, not retried.
        journal.RemoveAt(0);
        var apply = step.Apply(State);
        if (apply is null) return false;
        State = apply;
        return true;
    }

    // The raising stage's switches.
    internal bool HireUnitsEnabled => _hireUnits;
    internal bool HireLeadersEnabled => _hireLeaders;

    private MapState AiTurn(MapState map, string playerId, List<string> report)
    {
        var book = Book;
        var player = map.Players[playerId];
        // Unplayable or captured sides skip the whole turn, memory included.
        if (!(book.Economy.Races.TryGetValue(player.RaceId, out var race) && race.Playable) || player.CapturedBy.Length > 0)
            return map;   // a swallowed race's turn is its swallower's turn

        State = State with { Looks = Retold(Looks, map, Looks.Stacks) };
        StrategicOrders(playerId, report);   // the superior's marches, before the production
        // The race's fortresses with no stack of their own are arranged before anything steps.
        foreach (var fort in Map.Sites.Where(s => s.Kind <= SiteKind.Village && s.StackId.Length == 0 && s.Owner.Equals(playerId, StringComparison.OrdinalIgnoreCase)).ToList())
            AiStackUnits.Arrange(this, fort.Id, true);
        // Re-read, since the strategic orders and Arrange have replaced Map since the turn began.
        map = Map;

        var memory = State.Ai.GetValueOrDefault(playerId) ?? AiMemory.Empty;
        var day = map.Turn;
        var last = AiStrategic.ListOrder.ToDictionary(t => t, memory.LastSpendOf);
        var rules = AiEconomy.BudgetRules(this, playerId);
        var reserve = AiStrategicRules.ResearchReserve(player.KnownSpells.Count, (LordCategory)book.LordCategory(player.LordId));
        var budget = new AiBudget(AiStrategic.ListOrder.ToDictionary(t => t, t => AiBudget.StartOf(t, day, last[t], player.Bank, player.SpellBank, rules, reserve && t == AiStepType.SpellResearch)), player.Bank)
        {
            SpellStart = player.SpellBank,
            // SpellResearch is reserved only when the research reserve applies, matching the start
            // computed for it just above.
            Reserved = reserve ? new HashSet<AiStepType> { AiStepType.SpellResearch } : new HashSet<AiStepType>(),
        };
        var start = budget;
        var recorded = memory.MemoKeys();
        try
        {
            // A step the host could not execute is reported once, the first time it fails.
            var failed = new HashSet<AiStepAction>();
            var turn = AiStrategic.RunTurn(day, (type, b) => AiEconomy.Lists(this, playerId, type, b), a =>
            {
                var ok = AiEconomy.Execute(this, playerId, a, report);
                // Each failing action is reported once per turn, however often the strategy
                // retries it.
                if (!ok && failed.Add(a))
                    report.Add($"{playerId} не исполнено {a.Type} {a.Id} {a.Target}");
                return ok;
            }, () => Map.Players[playerId].Bank, start, recorded, Percent);
            foreach (var done in turn.Steps.Where(s => s.Ok))
            {
                if (AiTrace is { } trace) trace.Stepped(playerId, day, done, ++_aiSteps);
                // Only successful steps stamp their type's last day; that day feeds the next
                // turn's starting budget through memory.
                last[done.Action.Type] = day;
                report.Add(done.Action.Type is AiStepType.Capital or AiStepType.SpellResearch or AiStepType.UpgradeLeader ? $"{playerId} {done.Action.Type} {done.Action.Target} {done.Action.Id}" : $"{playerId} {done.Action.Type} {done.Action.Target}");
            }
            recorded = turn.Memo;
        }
        catch (InvalidOperationException f)
        {
            // On an abort the last days and memo keys stay as they were before the turn, and are
            // saved that way below.
            report.Add(playerId + " стратегия прервана: " + f.Message);
        }

        // A fresh dictionary, so the previous state's AI memory is not edited in place.
        var ai = State.Ai.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        ai[playerId] = AiMemory.From(last, recorded);
        State = State with { Ai = ai };
        if (_journalHires is { } journalHires) State = journalHires(State);
        OperationalBefore(playerId, _forces, report);

        return Map;
    }

    // The end-of-turn spy engagement: a spy on a race that is no ally may be found (a percent
    // die against the books' discovery chance) and is then lost, and both sides see it; allies
    // come to spy on each other, both ways.
    private MapState Spies(MapState map, string playerId)
    {
        var book = Book;
        var player = map.Players[playerId];
        var edits = map.Players.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        bool changed = false;

        // Ordinal order keeps the sequence of Rng draws, and so the spy outcomes, repeatable.
        foreach (var other in map.Players.Values.OrderBy(p => p.Id, StringComparer.Ordinal))
        {
            if (Same(other.Id, playerId)) continue;
            // Same-realm sides never count as allies here.
            var allied = RaceTypeOf(map, player.Id) is int mine && RaceTypeOf(map, other.Id) is int them && mine != them && Diplomacy.AreAllies(map.Relations, mine, them);
            if (edits[playerId].Spied.Contains(other.Id, StringComparer.OrdinalIgnoreCase))
            {
                if (allied || other.CapturedBy.Length > 0) continue;   // allies' spies are never found; a race the target swallowed has no spy left to hit
                // Found when the draw is below SpyDiscovery: with Percent 100 and SpyDiscovery 20,
                // draws 0–19 find the spy, one time in five.
                if (Rng.Next(Percent) >= book.SpyDiscovery) continue;
                edits[playerId] = edits[playerId] with { Spied = [.. edits[playerId].Spied.Where(x => !Same(x, other.Id))] };
                changed = true;
                Observer?.Happened(new TurnSight(TurnSightKind.SpyCaught, other.Id, -1, -1, playerId, false));
                Observer?.Happened(new TurnSight(TurnSightKind.SpyLost, playerId, -1, -1, other.Id, false));
            }
            else if (allied)
            {
                // This branch runs only when the spy is not yet listed, so this side's list gains
                // no duplicate; the check below does the same for the ally.
                edits[playerId] = edits[playerId] with { Spied = [.. edits[playerId].Spied, other.Id] };
                if (!edits[other.Id].Spied.Contains(playerId, StringComparer.OrdinalIgnoreCase))
                    edits[other.Id] = edits[other.Id] with { Spied = [.. edits[other.Id].Spied, playerId] };
                changed = true;
            }
        }
        // The map is returned unchanged when no spy moved.
        return changed ? With(map, players: edits) : map;
    }

    /// <summary>The cell still lies in neutral land.</summary>
    private static bool BareAt(MapState map, int x, int y) => map.Tiles[x, y].Terrain == NeutralTerrain;

    // MGEGCLA's UpdateLandSpreading credit, diffed: every land cell that was bare before and is
    // not after, row by row. One sight for the whole raise even though the scan runs once per
    // barrier.
    private static TurnSight? LandSpread(MapState before, MapState after, string playerId, IReadOnlySet<(int X, int Y)> land, LandModel model)
    {
        // Row first, then column: cells (3,2) and (1,4) come out as (3,2), (1,4).
        var cells = land.Where(c => BareAt(before, c.X, c.Y) && !BareAt(after, c.X, c.Y))
            .OrderBy(c => c.Y).ThenBy(c => c.X).ToList();
        var groups = model.Walks(2)
            .Select(w => (Source: w.Item1, Cells: (IReadOnlyList<(int X, int Y)>)w.Item2.Where(c => BareAt(before, c.Item1, c.Item2) && !BareAt(after, c.Item1, c.Item2)).ToList()))
            .Where(g => g.Cells.Count > 0).ToList();

        // A single walk anchors the sight at its centre (two cells up and left of it when it is
        // no rod); otherwise the sight stands on the race's fortress, or on the first cell.
        (int X, int Y) anchor;
        if (groups.Count != 1)
        {
            var fort = before.Sites.FirstOrDefault(s => s.Kind == SiteKind.Capital && s.Owner.Equals(playerId, StringComparison.OrdinalIgnoreCase));
            anchor = fort is not null ? (fort.X, fort.Y) : cells[0];
        }
        else
        {
            var source = groups[0].Source;
            // A centre at (10,7) that is no rod anchors the sight at (8,5).
            anchor = source.IsRod ? source.Centre : (source.Centre.Item1 - 2, source.Centre.Item2 - 2);
        }
        return new TurnSight(TurnSightKind.LandSpread, playerId, anchor.X, anchor.Y, "", false) { Cells = cells, Groups = [.. groups.Select(g => g.Cells)] };
    }
}
