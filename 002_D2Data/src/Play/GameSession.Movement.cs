using System.Diagnostics;
using D2.Data.Map;
using D2.Rules.Battle;
using D2.Rules.Map;
using D2.Rules.Rng;

namespace D2.Data.Play;

/// <summary>
/// One game in progress: the state, the rules it runs on, and the things around it that are not
/// the rules — the rulebook numbers (which may not be there), the map drawing, the watchers,
/// and where the engine's dice stand.
/// </summary>
public sealed partial class GameSession(GameState state, MapArtData art, GameBook? book = null)
{
    /// <summary>The game's state.</summary>
    public GameState State { get; private set; } = state;
    /// <summary>The rules' data, from the original's sibling files (null if absent).</summary>
    public GameBook? Book { get; } = book;
    /// <summary>The engine's random numbers, where the save left them.</summary>
    public EngineRng Rng { get; } = state.Random is { } r
        ? EngineRng.FromSeed(r.Table, r.Index)
        : new EngineRng(47);
    /// <summary>The second random stream, where the save left it.</summary>
    public CrtRand Crt { get; } = new(state.Random?.Crt ?? 1);
    /// <summary>The game as it stands now, with its place in the engine's random numbers.</summary>
    public GameState Snapshot() => State with
    {
        Random = new RandomStreams(Rng.Index, Rng.TableSnapshot(), Crt.State),
        // The wording the turn left behind.
        Summaries = SummariesForSave?.Invoke() ?? State.Summaries,
    };
    /// <summary>The wording the turn left behind, for a save to carry.</summary>
    public Func<IReadOnlyDictionary<string, PendingSummary>>? SummariesForSave { get; set; }
    /// <summary>
    /// The explanations of today's turns, handed to the screen that shows them next (a save
    /// carries them until then — <see cref="GameState.Summaries"/>).
    /// </summary>
    public IReadOnlyDictionary<string, PendingSummary> TakeSummaries()
    {
        // Only a non-empty set is swapped for an empty one. The caller gets the old dictionary, so
        // a second call returns nothing.
        var all = State.Summaries;
        if (all.Count > 0)
            State = State with { Summaries = new Dictionary<string, PendingSummary>() };
        return all;
    }
    /// <summary>The map as it looks now.</summary>
    public MapLooks Looks => State.Looks;
    /// <summary>The rules act on this; its drawing is in <see cref="Looks"/>.</summary>
    public MapState Map => State.Looks.Map;
    /// <summary>The map's drawing — terrain, faces, cities.</summary>
    public MapArtData Art { get; } = art;
    /// <summary>
    /// The watcher that was set, plus any that were added, as one that is told about every move
    /// in the game.
    /// </summary>
    public ITurnObserver? Observer
    {
        // Each read builds a new TurnWatchers when watchers were added, so two reads never give
        // the same object. Setting replaces only the base observer, and added watchers stay.
        get => _watchers.Count == 0 ? _observer : new TurnWatchers(_observer, _watchers);
        set => _observer = value;
    }

    /// <summary>Add a watcher.</summary>
    public void Watch(ITurnObserver watcher) =>
        _watchers = [.. _watchers, watcher];

    /// <summary>Remove an added watcher.</summary>
    public void Unwatch(ITurnObserver watcher) =>
        _watchers = [.. _watchers.Where(w => !ReferenceEquals(w, watcher))];

    /// <summary>The squares a moving stack has this day, as this game's rules decide (from the
    /// rulebooks where there are any; else from the drawing's own numbers).</summary>
    public int DayAllowance(MapStack stack) => Allowance(Map, stack);

    /// <summary>How one stack may move: the grounds its leader's unit has a move bonus on.</summary>
    public MoveOptions MoveOptionsOf(MapStack stack)
    {
        ArgumentNullException.ThrowIfNull(stack);
        var type = Map.Units.TryGetValue(stack.LeaderId, out var leaderUnit) ? leaderUnit.TypeId : "";
        var bonus = Art.MoveBonuses.FirstOrDefault(b => b.Unit.Equals(type, StringComparison.OrdinalIgnoreCase));
        // A leader type with no bonus entry gets no grounds, so all three flags are false.
        var grounds = bonus?.Grounds ?? [];
        return new MoveOptions(
            stack.LeaderAlive,
            grounds.Contains(0), grounds.Contains(1), grounds.Contains(3),
            WaterOnly: WaterOnly(stack));
    }

    /// <summary>Is this stack one whose leader's unit moves on water alone?</summary>
    public bool WaterOnly(MapStack stack)
    {
        ArgumentNullException.ThrowIfNull(stack);
        return Book is not null
            && Map.Units.TryGetValue(stack.LeaderId, out var unit)
            && Book.WaterOnlyOf(unit.TypeId);
    }

    /// <summary>Is this square water?</summary>
    public bool IsWater(int x, int y) => Map.Contains(x, y) && Map.At(x, y).Ground == Ground.Water;

    /// <summary>Where <paramref name="stack"/> could walk to <paramref name="x"/>,<paramref name="y"/>,
    /// and the way to it.
    /// <paramref name="opt"/> defaults to <see cref="MoveOptionsOf"/>.</summary>
    public StackPath PathTo(MapStack stack, int x, int y, MoveOptions? opt = null)
    {
        ArgumentNullException.ThrowIfNull(stack);
        var mask = opt ?? MoveOptionsOf(stack);
        // Without a rulebook there are no hostility test and no masks.
        if (Book is null)
            return PathFinder.Find(Map, stack, x, y, mask, MovementRules.Vanilla, DayAllowance(stack), null);
        // The stack's own invisibility sets the seen value to 1.
        var masks = PathFinder.AiMasks(Map, stack, x, y,
            mode: Invisible(stack.Id) ? 1 : 0, opt: mask, MovementRules.Vanilla,
            allied: (a, b) => AiTactics.Allied(this, a, b), bags: false, allStacks: false,
            hostile: AiTactics.PathHostile(this, stack), invisible: s => Invisible(s.Id));
        return PathFinder.Find(Map, stack, x, y, mask, MovementRules.Vanilla,
            DayAllowance(stack), HumanReachHostile(stack, false), masks);
    }

    /// <summary>Where a click at <paramref name="x"/>,<paramref name="y"/> means for this stack,
    /// on the owner's own reading of the fog.</summary>
    public (int X, int Y) ClickAim(MapStack stack, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(stack);
        // With no player or no fog for it, every square reads as clear.
        bool[,]? fog = Map.Players.TryGetValue(stack.Owner, out var player)
            && Map.Fog.TryGetValue(player.FogId, out var f) ? f : null;
        return MapCursors.ClickCell(Map, stack.Owner, x, y,
            (cx, cy) => fog is not null && fog[cx, cy], Invisible);
    }

    /// <summary>Does the site at the aimed square refuse this summoning stack's leader?
    /// <paramref name="aim"/> is where the stack's clicks mean (<see cref="ClickAim"/>).</summary>
    public bool OwnFortRefuses(MapStack stack, (int X, int Y) aim)
    {
        ArgumentNullException.ThrowIfNull(stack);
        // With no rulebook, nothing planned at the aim, no leader unit, or a leader that is not a
        // summoner, nothing is refused.
        if (Book is null
            || !Map.Plan.TryGetValue(aim, out var ids)
            || !Map.Units.TryGetValue(stack.LeaderId, out var leader)
            || !UnitCategory.IsSummonImpl(Book.CategoryOf(leader.TypeId))) return false;
        // Only villages and capitals count, and the first match is used.
        var site = Map.Sites.FirstOrDefault(s => s.Kind is SiteKind.Village or SiteKind.Capital && ids.Contains(s.Id, StringComparer.OrdinalIgnoreCase));
        // A rioting village is left to its own line rather than refused.
        return site is not null && site.Subrace.Length > 0
            && site.Subrace.Equals(stack.Subrace, StringComparison.OrdinalIgnoreCase)
            && !Map.Stacks.ContainsKey(site.StackId)
            && (site.Kind != SiteKind.Village || !Fortifications.Rioting(site.RiotTurn));
    }

    /// <summary>
    /// Is the clicked square where the stack's displayed path ends, so that the click confirms
    /// it? The screen's aim (<paramref name="aim"/>) is where a click means.
    /// </summary>
    /// <param name="opt">The stack's own (<see cref="MoveOptionsOf"/>) if omitted.</param>
    public bool ClickConfirms(MapStack stack, StackPath shown, (int X, int Y) aim, int x, int y,
        MoveOptions? opt = null)
    {
        ArgumentNullException.ThrowIfNull(stack);
        ArgumentNullException.ThrowIfNull(shown);
        // An empty shown path never confirms.
        if (shown.Points.Count == 0) return false;
        var last = shown.Points[^1];
        // A click on the shown end or on the aim confirms without any pathfinding.
        if ((last.X, last.Y) == (x, y) || aim == (x, y)) return true;
        var opts = opt ?? MoveOptionsOf(stack);
        // The clicked square and the aim must lead to the same target, and the full path to the
        // click must end where the shown one does.
        if (PathFinder.Target(Map, stack, x, y, opts, MovementRules.Vanilla)
            != PathFinder.Target(Map, stack, aim.X, aim.Y, opts, MovementRules.Vanilla)) return false;
        var full = PathTo(stack, x, y, opts);
        return full.Points.Count > 0 && (full.Points[^1].X, full.Points[^1].Y) == (last.X, last.Y);
    }

    /// <summary>Is the rest of the displayed path (<paramref name="walked"/> is the points walked
    /// today) still free to walk — no other stack, rod or standing city on its squares?</summary>
    public bool ShownPathKept(MapStack stack, StackPath shown, int walked, (int X, int Y) target)
    {
        ArgumentNullException.ThrowIfNull(stack);
        ArgumentNullException.ThrowIfNull(shown);
        // A stack inside something, or already at the target, keeps no path.
        if (stack.Inside.Length > 0 || (stack.X, stack.Y) == target) return false;
        // Starts after the walked point, and negative counts are treated as 0, so the starting
        // square is never checked.
        for (int k = Math.Max(walked, 0) + 1; k < shown.Points.Count; k++)
        {
            var sq = (shown.Points[k].X, shown.Points[k].Y);
            // A square blocks when any id on it is another stack, a rod, or a city that is not
            // gone. The walking stack's own id never blocks.
            if (Map.Plan.TryGetValue(sq, out var ids)
                && ids.Any(id => (Map.Stacks.ContainsKey(id) && !Same(id, stack.Id))
                    || Map.Rods.ContainsKey(id)
                    || Map.Sites.Any(s => s.Kind == SiteKind.Village && !s.Gone && Same(s.Id, id))))
                return false;
        }
        return true;
    }

    /// <summary>The shown path from <paramref name="walked"/> on, its costs counted again from
    /// there.</summary>
    public StackPath KeptPath(MapStack stack, StackPath shown, int walked)
    {
        ArgumentNullException.ThrowIfNull(stack);
        ArgumentNullException.ThrowIfNull(shown);
        // Clamped to the last index. For example, walked 5 on three points gives 2. The empty
        // check follows, so an empty path is never indexed.
        int at = Math.Clamp(walked, 0, Math.Max(shown.Points.Count - 1, 0));
        if (shown.Points.Count == 0) return shown;
        // Costs are rebased to the kept start. Costs 2, 5, 9 kept from index 1 become 0, 4.
        int baseCost = shown.Points[at].Cost;
        var rest = new List<PathPoint>();
        rest.AddRange(shown.Points.Skip(at)
            .Select(p => p with { Cost = p.Cost - baseCost }));
        var path = new StackPath(rest, 0);
        return PathFinder.Recount(Map, stack, path, MoveOptionsOf(stack),
            DayAllowance(stack), HumanReachHostile(stack, false));
    }

    /// <summary>
    /// Where an ordered walk actually goes: the path is counted again where unseen foreign stacks
    /// stand, and what it acts on at <paramref name="goal"/> is found when the stack can still move.
    /// </summary>
    public (StackPath Path, string? ActObject) CommandPath(MapStack stack, StackPath path,
        (int X, int Y) goal, Func<MapStack, bool> reachHostile, MoveOptions? opt = null)
    {
        ArgumentNullException.ThrowIfNull(stack);
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(reachHostile);
        // An empty path, or no rulebook, returns the path unchanged with nothing to act on.
        if (path.Points.Count == 0 || Book is null) return (path, null);
        // Recounted only when the path has a step beyond its start and some other owner's stack is
        // invisible. Otherwise the given path stands.
        var masked = path.Points.Count < 2 || !Map.Stacks.Values.Any(s => Invisible(s.Id) && !Same(s.Owner, stack.Owner))
            ? path
            : PathFinder.Recount(Map, stack, path, opt ?? MoveOptionsOf(stack),
                DayAllowance(stack), reachHostile);
        // A stack with no move left acts on nothing.
        if (stack.Move <= 0) return (masked, null);
        return (masked, PathFinder.ActionObject(
            Map, stack, masked, goal, AiTactics.ObjectHostile(this, stack)));
    }

    /// <summary>Is another stack one of a side this stack's owner is not allied with (and, unless
    /// <paramref name="seeInvisible"/>, one it can see)?</summary>
    public Func<MapStack, bool> HumanReachHostile(MapStack stack, bool seeInvisible)
    {
        ArgumentNullException.ThrowIfNull(stack);
        // A stack of the same owner, or of an allied side, is never hostile.
        return other => !Same(other.Owner, stack.Owner)
            && !AiTactics.Allied(this, stack.Owner, other.Owner)
            && (seeInvisible || !Invisible(other.Id));
    }

    /// <summary>Is <paramref name="stackId"/> a stack that cannot be seen now?</summary>
    public bool IsInvisible(string stackId) => Map.Stacks.ContainsKey(stackId) && Invisible(stackId);

    /// <summary>The squares this stack's scouting reaches from where it stands.</summary>
    public int ScoutRange(MapStack stack) => ScoutRange(Map, stack);

    /// <summary>
    /// With a rulebook, the leader's grown allowance is used. Without a leader or grown numbers,
    /// the stack is counted by type with at least 1. Without a rulebook, the drawing's positive
    /// Move is used, else the stack's Move with at least 1.
    /// </summary>
    int Allowance(MapState map, MapStack stack)
    {
        if (Book is not null)
        {
            if (map.Units.TryGetValue(stack.LeaderId, out var leader)
                && Book.Grown(leader.TypeId, leader.Level) is { } grown)
                return Movement.StartMovement(leader, grown.MoveAllowance, Book.Rules.Modifiers);
            return Movement.StartMovement(stack, map, Book.MoveByType, Math.Max(1, stack.Move), Book.Rules.Modifiers);
        }
        var type = map.Units.TryGetValue(stack.LeaderId, out var unit) ? unit.TypeId : "";
        var look = Art.Unit(type);
        return look is not null && look.Move > 0 ? look.Move : Math.Max(1, stack.Move);
    }

    int ScoutRange(MapState map, MapStack stack)
    {
        if (Book is not null)
            return Fog.Radius(stack, map, Book.ScoutByType, 1, Book.Rules.Modifiers);
        var type = map.Units.TryGetValue(stack.LeaderId, out var unit) ? unit.TypeId : "";
        var look = Art.Unit(type);
        var range = look is not null && look.Scout > 0 ? look.Scout : 1;
        // Only the drawing's range is clamped. For example, 12 becomes 8 and 0 becomes 1.
        return Math.Clamp(range, 1, 8);
    }

    /// <summary>Show a stack acting where it stands and spend <paramref name="spend"/> squares
    /// of its day.</summary>
    public void ActInPlace(string stackId, bool attack, int spend = 0)
    {
        // An unknown stack id does nothing.
        if (!Map.Stacks.TryGetValue(stackId, out var stack)) return;
        // The watchers are told even when nothing is spent.
        Observer?.StackMoving(new StackMove(stack.Id, stack.Owner, [PathFinder.Start(Map, stack)], attack));
        if (spend <= 0) return;
        // A case-insensitive copy, so the map in State is not changed until it is replaced.
        var stacks = Map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        stacks[stack.Id] = stack with { Move = Movement.Spend(stack.Move, spend) };
        State = State with
        {
            Looks = Retold(Looks, With(Map, stacks: stacks), Looks.Stacks),
        };
    }

    /// <summary>Move a stack to <paramref name="x"/>,<paramref name="y"/> facing
    /// <paramref name="facing"/>, spend <paramref name="spend"/> squares of its day, reveal what it
    /// sees and fire the events met on the way (<paramref name="pathEvents"/>).</summary>
    /// <param name="today">the walk's squares from this turn's first step, each of which is
    /// revealed around.</param>
    public void MoveStack(string stackId, int x, int y, int facing, int spend,
        IReadOnlyList<EventFiring>? pathEvents = null, IReadOnlyList<PathPoint>? today = null,
        bool attack = false)
    {
        // Unlike ActInPlace, an unknown id is not skipped here.
        var stack = Map.Stacks[stackId];
        // When the events met stop the path, the stack is unhidden before the watchers are told of
        // the move.
        if (pathEvents is not null && StopsPath(stack.Owner, pathEvents))
            Unhide(stackId);
        // The watchers get the track: the square the stack stood on, then each step.
        Observer?.StackMoving(new StackMove(stack.Id, stack.Owner,
            [PathFinder.Start(Map, stack),
             ..(today?.Select(p => (p.X, p.Y)) ?? new[] { (x, y) })], attack));
        // A step off the fort's cells takes the stack out of it, so LeftFort below frees the fort.
        var inside = Map.Plan.GetValueOrDefault((x, y))?.Contains(stack.Inside, StringComparer.OrdinalIgnoreCase) == true ? null : "";
        var moved = Copy(stack, x, y, Movement.Spend(stack.Move, spend), inside);
        var stacks = Map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        stacks[moved.Id] = moved; // by id, so a merge already settled is preserved
        // The moved id is taken off every square of the plan, its old one included, and then added
        // last to the list at the target square.
        var plan = Map.Plan.ToDictionary(p => p.Key,
            p => (IReadOnlyList<string>)p.Value.Where(id => !Same(id, moved.Id)).ToList());
        var current = plan.TryGetValue((x, y), out var stands) ? stands.ToList() : [];
        current.Add(moved.Id);
        plan[(x, y)] = current;

        // The new map is built before revealing, so every reveal sees the stack at its new square.
        // Each step walked today is revealed around before the owner's whole view is.
        var next = With(Map, stacks, plan: plan);
        if (today is not null)
            foreach (var p in today)
                RevealAround(next, moved, p.X, p.Y);
        Reveal(next, moved.Owner);
        State = State with
        {
            Looks = Retold(Looks, next, [.. Looks.Stacks.Select(s => Same(s.Id, moved.Id)
                ? s with { X = x, Y = y, Facing = facing, Inside = moved.Inside }
                : s)]),
        };
        // Runs after the state holds the new position.
        LeftFort(stackId);

        // Path events fire only when there is a rulebook, and only those that take effect on the
        // moved stack while it is still on the map.
        var fired = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (pathEvents is { Count: > 0 } && Book is { } book)
        {
            var rules = new EventRules(book.Economy.Races, book.Diplomacy);
            foreach (var firing in pathEvents.Where(f => Map.Stacks.TryGetValue(stackId, out var mover) && Produces(f, mover)))
            {
                Fire(firing, rules, null);
                fired.Add(firing.Event.Id);
            }
        }

        // Move events run whether or not there is a rulebook or path events; those already fired
        // on the way do not fire again.
        RunMoveEvents(stackId, fired);
    }

    /// <summary>
    /// Ends the active human's day. The flag is cleared even when an exception leaves.
    /// </summary>
    public DayReport EndTurn()
    {
        _endTurn = true;
        try
        {
            return EndTurnOfHuman();
        }
        finally
        {
            _endTurn = false;
        }
    }

    DayReport EndTurnOfHuman()
    {
        var events = new List<string>();
        var humans = State.Info.Humans.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The computer players after the active human play, until the next human's turn.
        if (Book is not null)
        {
            var order = DayOrder(Map, State.Info.Humans, Book);
            // If the active human is not in the order, FindIndex gives -1 and the loop starts from
            // the first entry.
            var at = order.ToList().FindIndex(id => id.Equals(ActiveHuman, StringComparison.OrdinalIgnoreCase));
            for (var i = at + 1; i < order.Count; i++)
            {
                // A win stops the remaining computer turns.
                if (Over) break;
                var id = order[i];
                // The first human met after the active one takes over, and no new day begins.
                if (humans.Contains(id))
                    return BeginHumanTurn(id, events, Map.Turn > 1);
                events.Add("ход " + id);
                Observer?.PlayerTurn(id);
                var opened = Stopwatch.GetTimestamp();
                // Counters are zeroed per computer player, so the trace reports one turn each.
                _aiSteps = 0;
                _aiPicks = 0;
                BeginAiTurn(id, events);
                TacticTurn(id, events);
                OperationalAfter(id, events);
                AiTrace?.TurnEnded(id, Map.Turn, (long)Stopwatch.GetElapsedTime(opened).TotalMilliseconds, _aiSteps, _aiPicks);
            }
        }
        // Without a rulebook no computer player moves, and the day ends at once unless someone has
        // won.
        return Over ? new DayReport(Map.Turn, events) : NextDay(events);
    }

    /// <summary>The order the day's turns fall in: the first human, then the rest in turn
    /// order.</summary>
    public static IReadOnlyList<string> DayOrder(MapState map, IReadOnlyList<string> humans, GameBook book)
    {
        ArgumentNullException.ThrowIfNull(humans);
        // The first human leads and is left out of the rest, so it is not listed twice.
        return humans.Count == 0 ? TurnOrder(map, new HashSet<string>(), book)
            : [humans[0], ..TurnOrder(map, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { humans[0] }, book)];
    }

    /// <summary>Has someone won?</summary>
    public bool Over => State.Info.Winner.Length > 0;
    /// <summary>Did this player win? Null while the game goes on.</summary>
    public bool? Won(string playerId) => Over ? State.Info.Winner.Equals(playerId, StringComparison.OrdinalIgnoreCase) : null;
    /// <summary>The human whose turn it is.</summary>
    public string ActiveHuman => State.ActiveHuman.Length > 0
        ? State.ActiveHuman
        : State.Info.Humans.FirstOrDefault() ?? "";
    /// <summary>Do the game's human players take their turns one at a time?</summary>
    public bool Hotseat => State.Info.Humans.Count > 1;

}
