/*
 * Builds, filters and picks the tactical action for one AI stack. Candidates asks Build for the
 * options of each action type that Types yields for the stack. It keeps those that AiTactic.Admits
 * allows for the stack's order and that today's memo does not block. Adjusted then refreshes
 * target priorities. Choose hands the list to AiTactic.Pick with Rescore, which checks routes and
 * adds path exclusions to turn.Excluded when a route fails. State carried across calls lives in
 * AiTacticTurn: the exclusion set, the filter origin, the radius flags and WeakAttacks. A
 * RouteCache shared within one choice lets repeated route queries be reused. MoveMode, Route,
 * SearchGoal and CommandGoal supply the movement mode, path and goal cell that these checks and
 * the issued command use.
 */
using D2.Rules.Battle;
using D2.Rules.Map;

namespace D2.Data.Play;

public static partial class AiTactics
{
    // Every candidate of the stack that its order admits and today's memo does not block.
    public static IReadOnlyList<AiScored<AiTacticOption>> Candidates(
        GameSession session, AiTacticTurn turn, MapStack stack)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(turn);
        ArgumentNullException.ThrowIfNull(stack);
        // Starts empty; each surviving candidate goes through AiTactic.Insert, which returns the
        // list that is carried to the next iteration.
        IReadOnlyList<AiScored<AiTacticOption>> all = [];
        var (order, orderTarget) = OrderOf(stack);
        var position = Position(session.Map, stack);
        // Path exclusions belong to one stack at one cell, so they are dropped as soon as the
        // stack or its position differs from the last call.
        if (turn.ExcludedFor != (stack.Id, position.X, position.Y))
        {
            turn.Excluded.Clear();
            turn.ExcludedFor = (stack.Id, position.X, position.Y);
        }
        // Runs on every call so that Radius and ForeignCapitals always describe the stack being
        // evaluated before Build uses them.
        SetRadius(session, turn, stack);
        // The origin is updated only when a different stack is evaluated. Repeated calls for the
        // same stack keep measuring from the cell recorded first, even if the stack has moved
        // since.
        if (!Same(turn.FilterFor.Item1, stack.Id))
            turn.FilterFor = (stack.Id, position.X, position.Y);
        // Under a DefendLocation order whose target names a known zone, distances are measured from that
        // zone instead of from the stack.
        var here = order == StackOrder.DefendLocation
                && session.State.Events.Zones.GetValueOrDefault(orderTarget)
                    is { } zone
            ? (zone.X, zone.Y)
            : (turn.FilterFor.Item2, turn.FilterFor.Item3);
        // Candidates are produced type by type in the order Types yields them.
        foreach (var type in Types(session, stack))
        foreach (var (action, score) in Build(session, turn, stack, type))
        {
            // An Eval target, when present, replaces the action's own target and cell for the
            // order and distance checks.
            var evaluated = action.Eval ?? new AiEvalTarget(action.Target, action.X, action.Y);
            // An empty order target never marks a candidate as the order's own target.
            bool isOrder = orderTarget.Length > 0 && Same(evaluated.Target, orderTarget);
            // Measures the distance with Cheb from the zone or recorded origin chosen above to the
            // evaluated cell.
            int distance = Cheb(here, (evaluated.X, evaluated.Y));
            // The order, the action type, whether the target is the order's own, and the distance
            // are checked against the book's LocationRange; anything not admitted is skipped.
            if (!AiTactic.Admits(order, type, isOrder, distance, session.Book.LocationRange)) continue;
            // Memo status is looked up by acting stack, target and cell for the current day.
            int memo = turn.Memo.Status(
                action.KeyStack, action.Target, action.X, action.Y, turn.Day);
            // Statuses 1 and 3 drop the candidate. Any other status is passed to Insert along with
            // the status for the previous day (Day - 1).
            if (memo is 1 or 3) continue;
            all = AiTactic.Insert(all, action, score,
                memo,
                turn.Memo.Status(
                    action.KeyStack, action.Target, action.X, action.Y, turn.Day - 1));
        }
        return all;
    }

    // Picks the best adjusted candidate whose route checks out; while a failed
    // pick only added path exclusions, the candidates are evaluated again.
    public static AiScored<AiTacticOption>? Choose(
        GameSession session, AiTacticTurn turn, MapStack stack,
        Func<MapStack>? reselect = null)
    {
        ArgumentNullException.ThrowIfNull(turn);
        ArgumentNullException.ThrowIfNull(stack);
        // One cache serves every attempt of this choice, so a route searched in one pass is not
        // searched again in the next.
        var routes = new AiTactics.RouteCache();
        // The loop ends only through the return at the bottom. The radius retry also uses up an
        // attempt number.
        for (int attempt = 0; ; attempt++)
        {
            // After the first pass the caller can supply a fresh stack, for instance when the
            // previous one changed.
            if (attempt > 0 && reselect != null) stack = reselect();
            var candidates = Adjusted(session.Map, turn, stack, Candidates(session, turn, stack));
            // Rescore adds to turn.Excluded whenever a route fails, so growth of the set during
            // Pick shows that at least one candidate was rejected for its path.
            int before = turn.Excluded.Count;
            var picked = AiTactic.Pick(candidates, (action, score) => Rescore(
                session, turn, stack, action, score, routes));
            bool rejected = turn.Excluded.Count != before;
            if (!picked.HasValue)
            {
                // An empty pick under the chase radius is retried once. With RadiusSpent set, the
                // next SetRadius clears RadiusFlag and sets Radius to 0, so the retry runs without
                // the radius.
                if (turn.RadiusFlag)
                {
                    turn.RadiusSpent = true;
                    continue;
                }
                // The spent mark is cleared so that a later turn can use the radius again.
                // WeakAttacks is set only when this empty pick involved route rejections.
                turn.RadiusSpent = false;
                if (rejected) turn.WeakAttacks = true;
            }
            // Readiness is recomputed for the trace only when a trace sink exists and the pick
            // depends on a spell or helper preparation.
            if (picked is { } trace)
                session.TracePick(
                    turn.Player, session.AiTrace == null || trace.Action.Prep is not
                        { Kind: AiPrepKind.Spell or AiPrepKind.Assist }
                        ? trace
                        : trace with { Action = trace.Action with {
                            Ready = AttackReady(session, stack, trace.Action, routes),
                        }}, candidates.Count);
            // Stops on a pick, or when no new exclusions appeared, since a rerun would yield the
            // same result. It also stops once attempt reaches MaxReevaluations. Otherwise the next
            // pass runs with the enlarged exclusion set in turn.
            if (picked.HasValue || !rejected || attempt >= MaxReevaluations) return picked;
        }
    }

    // Assisted stacks of the player that are led by a fighter, strongest first.
    public static IReadOnlyList<MapStack> AssistLeaders(GameSession session, string playerId)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Ties in strength are ordered by stack id, ignoring case, so the result is deterministic.
        return [.. session.Map.Stacks.Values
            .Where(s => Same(s.Owner, playerId)
                        && OrderOf(s).order == StackOrder.Assist
                        && KindOf(session, s) == AiStackKind.Fighter)
            .OrderByDescending(s => Strength(session, s), Comparer<double>.Default)
            .ThenBy(s => s.Id, StringComparer.OrdinalIgnoreCase)];
    }

    // Sum of the strengths of the stack's usable fighters.
    public static double Strength(GameSession session, MapStack stack)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(stack);
        var c = session.Book.Rules.Constants;
        // Sums AiStrength.Unit over the fighters found among the stack's unit ids; a stack with no
        // fighters scores 0.
        return Fighters(session, stack.UnitIds)
            .Sum(u => AiStrength.Unit(u, false, 1, c));
    }

    // Per-turn chase radius, set for the first own stack early in the game,
    // together with the entrances of foreign playable capitals.
    private static void SetRadius(GameSession session, AiTacticTurn turn, MapStack stack)
    {
        var map = session.Map;
        // Only the first entry of the player's own forces gets the flag, and only while the radius
        // has not been spent in a failed pick.
        bool flag = !turn.RadiusSpent
                    && turn.Forces.Own.Count > 0
                    && Same(turn.Forces.Own[0], stack.Id);
        turn.RadiusFlag = flag;
        // The turn limit grows in steps of 10 per 24 cells of map size beyond 48. Size 72 gives
        // (24/24)*10+11 = 21, so a radius of 36 applies before turn 21. Size 48 gives 11 and
        // radius 24. A size below 48 also gives 11, because integer division truncates toward
        // zero.
        turn.Radius = flag && map.Turn < (map.Size - 48) / 24 * 10 + 11
            ? map.Size / 2
            : 0;
        var races = session.Book.Economy.Races;
        // Capitals are collected only while a radius is in effect. They must be capitals of another
        // owner whose race is playable.
        turn.ForeignCapitals = turn.Radius == 0 ? [] : [.. Forts(map)
            .Where(f => f.Kind == SiteKind.Capital && !Same(f.Owner, stack.Owner)
                        && map.Players.TryGetValue(f.Owner, out var p)
                        && races.TryGetValue(p.RaceId, out var race) && race.Playable)
            .Select(Entrance)];
    }

    // The candidates with their targets' live priorities.
    public static IReadOnlyList<AiScored<AiTacticOption>> Adjusted(
        MapState map, AiTacticTurn turn, MapStack stack,
        IReadOnlyList<AiScored<AiTacticOption>> list)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(turn);
        ArgumentNullException.ThrowIfNull(stack);
        ArgumentNullException.ThrowIfNull(list);
        // Returns new records through with; the entries of the input list are not modified.
        return [.. list.Select(scored =>
        {
            var action = scored.Action;
            // A fort action whose target stack stands on the action cell is labelled "cover" with
            // a fixed priority of 400, bypassing the live lookup.
            if (action.Fort is not null && map.Stacks.TryGetValue(action.Target, out var target))
            {
                var (x, y) = Position(map, target);
                if (x == action.X && y == action.Y)
                    return scored with { Action = action with { Reason = "cover", Priority = 400 } };
            }
            // The live priority falls back to the action's stored one when the target is unknown.
            // A result of 3 or 4 relabels the reason as "nobleFriend", and this holds for the
            // fallback value too.
            int live = TargetPriority(map, action.Target) ?? action.Priority;
            return scored with { Action = action with { Priority = live, Reason = live is 3 or 4 ? "nobleFriend" : action.Reason } };
        })];
    }

    // The live priority of a target stack or site; null when it is unknown or gone.
    public static int? TargetPriority(MapState map, string target)
    {
        ArgumentNullException.ThrowIfNull(map);
        if (string.IsNullOrEmpty(target)) return null;
        // Stack ids are checked before sites, so a stack wins over a site with the same id.
        if (map.Stacks.TryGetValue(target, out var stack)) return stack.AiPriority;
        foreach (var site in map.Sites)
            if (Same(site.Id, target))
                return site.Gone || site.Kind == SiteKind.Other ? null : site.AiPriority;
        return null;
    }

    /// <summary>
    /// Runs one Pick over the adjusted candidates just as Choose does, without retries or trace
    /// output. It then puts turn.Excluded back to its contents before the call, so a preview leaves
    /// no path exclusions behind.
    /// </summary>
    public static AiScored<AiTacticOption>? PickPreview(
        GameSession session, AiTacticTurn turn, MapStack stack,
        IReadOnlyList<AiScored<AiTacticOption>> candidates)
    {
        ArgumentNullException.ThrowIfNull(turn);
        // Copied with ToList because Rescore adds to the same set during Pick.
        var saved = turn.Excluded.ToList();
        var routes = new AiTactics.RouteCache();
        var picked = AiTactic.Pick(Adjusted(session.Map, turn, stack, candidates),
                (action, score) => Rescore(session, turn, stack, action, score, routes));
        // Restoring by Clear and UnionWith keeps the same set instance that turn holds.
        turn.Excluded.Clear();
        turn.Excluded.UnionWith(saved);
        return picked;
    }

    // Re-checks the route of a candidate; an unreachable target is rejected and
    // the path exclusions at its cell are recorded.
    private static double Rescore(GameSession session, AiTacticTurn turn, MapStack stack,
        AiTacticOption action, double score, AiTactics.RouteCache routes)
    {
        // A single sentinel is returned for every rejection, so the equality test against it
        // further down is exact.
        const double Rejected = -2.000666666e+06;
        if (action.Fort == AiFortStep.KickOut)
        {
            // A kick-out is judged by the neighbouring guest stack, which must be able to leave the
            // cell and route to it.
            if (!session.Map.Stacks.TryGetValue(action.Guest, out var neighbor)
                || !CanExit(session, neighbor, action.X, action.Y)) return Rejected;
            // The route is searched as if the neighbour were the acting stack; on failure the
            // exclusions at the action cell are recorded.
            if (HasRoute(session, neighbor, action with { Stack = neighbor.Id }, routes)) return score;
            turn.Excluded.UnionWith(PathExclusions(session.Map, action.X, action.Y));
            return Rejected;
        }
        // An order change never needs a route.
        if (action.Type == AiActionType.ChangeOrder) return score;
        // Only these five types count as fights; any other type, including the roaming attacks,
        // goes through the route check below.
        bool fight = action.Type is
            AiActionType.AttackCity or AiActionType.AttackStackBezerk or AiActionType.AttackStack
            or AiActionType.AttackCityBezerk or AiActionType.AttackParty;
        // A direct fight skips the route check; every other action must have a route.
        if (!fight || !action.Direct)
        {
            // A stack that may move only on water is rejected for a land cell, and no exclusions
            // are recorded for it.
            if (session.WaterOnly(stack) && !session.IsWater(action.X, action.Y))
                return Rejected;
            bool route = HasRoute(session, stack, action, routes);
            if (!route) turn.Excluded.UnionWith(PathExclusions(session.Map, action.X, action.Y));
            if (!route) score = Rejected;
            // Non-fights are finished here. Routed fights still face the helper check.
            if (!fight || score == Rejected) return score;
        }
        // Only a ready helper preparation adds a requirement: the preparing stack must itself
        // reach the cell today. Direct is cleared and Reach is set to 0 so its route aims at the
        // exact cell.
        if (action.Prep is not { Kind: AiPrepKind.Assist }
            || !AttackReady(session, stack, action, routes)) return score;
        // A helper id that names no stack on the map rejects the candidate. The helper must arrive
        // today at the exact cell.
        return session.Map.Stacks.TryGetValue(action.Prep.Id, out var helper)
               && ArrivesToday(session, helper, action with { Stack = helper.Id, Direct = false, Reach = 0 }, routes)
            ? score : Rejected;
    }

    /// <summary>
    /// Public form without a route cache; each call that is not Direct searches its route afresh.
    /// </summary>
    public static bool AttackReady(GameSession session, MapStack stack, AiTacticOption action)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(stack);
        ArgumentNullException.ThrowIfNull(action);
        return AttackReady(session, stack, action, null);
    }

    /// <summary>
    /// A Direct action is ready with no route search; otherwise the stack must get close enough
    /// today.
    /// </summary>
    private static bool AttackReady(GameSession session, MapStack stack,
        AiTacticOption action, AiTactics.RouteCache? routes)
        => action.Direct || ArrivesToday(session, stack, action, routes);
    /// <summary>
    /// Returns the ids planned at the cell whose Kind is one of the six listed codes, and an empty
    /// sequence for a cell with no plan. The filter is deferred and runs when the caller enumerates
    /// it.
    /// </summary>
    public static IEnumerable<string> PathExclusions(MapState map, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(map);
        return map.Plan.TryGetValue((x, y), out var ids)
            ? ids.Where(id => Kind(id) is "FT" or "KC" or "BG" or "SI" or "RU" or "CR")
            : [];
    }

    private static bool ArrivesToday(GameSession session, MapStack stack,
        AiTacticOption action, AiTactics.RouteCache? routes)
    {
        var origin = PathFinder.Start(session.Map, stack);
        // The stack's own cell or a neighbouring cell counts as arrival, with no route needed.
        if (Cheb(origin, (action.X, action.Y)) <= 1) return true;
        // Uses the shared cache when one is given; otherwise it calls Route directly.
        var path = routes?.Get(session, stack, action) ?? Route(session, stack, action);
        if (path.Points.Count == 0) return false;
        var today = path.Today;
        // With no steps today the stack stays at its start, so the origin is compared instead.
        var last = today.Count > 0 ? (today[^1].X, today[^1].Y) : origin;
        // Today's end must lie within one cell of the path's cut point, or of the goal from
        // SearchGoal when there is no cut.
        return Cheb(last, path.CutAt ?? SearchGoal(session, stack, action, path)) <= 1;
    }

    private static (int X, int Y) SearchGoal(GameSession session,
        MapStack stack, AiTacticOption action, StackPath path)
    {
        // With reach 1 or less, or an empty path, the goal is the action cell itself.
        int reach = MoveMode(session, action).Reach;
        if (reach <= 1 || path.Points.Count == 0) return (action.X, action.Y);
        var options = session.MoveOptionsOf(stack) with { ForbidWaterOnLand = true };
        var search = PathFinder.Target(session.Map, stack, action.X, action.Y, options, MovementRules.Vanilla);
        // When the search reaches the action cell, the goal is the path's last point. With reach
        // 2, Route stops one cell short, so that point lies next to the target. Otherwise the
        // action cell is kept.
        return (search.X != action.X || search.Y != action.Y)
            ? (action.X, action.Y)
            : (path.Points[^1].X, path.Points[^1].Y);
    }

    private static bool HasRoute(GameSession session, MapStack stack,
        AiTacticOption action, AiTactics.RouteCache routes)
    {
        // Unlike ArrivesToday, this only requires that some path exists, however many days it
        // takes.
        var origin = PathFinder.Start(session.Map, stack);
        // Standing on the target, or staying in a fort, counts as having a route without a search.
        return (origin.X == action.X && origin.Y == action.Y)
               || action.Fort == AiFortStep.Stay
               || routes.Get(session, stack, action).Points.Count > 0;
    }

    // Move mode and reach per action type.
    public static (int Mode, int Reach) MoveMode(GameSession session, AiTacticOption action)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Match order matters. A kick-out overrides the type. Assist gets reach 2 only when the partner
        // stands on the action cell. A bag act is checked before the zone test.
        if (action.Fort == AiFortStep.KickOut) return (1, 0);
        // Unmatched types get mode 1 with the action's own reach. For example, PlantRod always
        // gets (1, 2), while a bag act under DefendLocation or MoveToLocation gets (0, 0) before
        // the zone test is reached.
        return action.Type switch
        {
            AiActionType.TakeBag or AiActionType.SecureCity or AiActionType.TakeBagRoam or AiActionType.Retreat
                => (2, 0),
            AiActionType.PlantRod => (1, 2),
            AiActionType.AssistMove when session.Map.Stacks.TryGetValue(action.Target, out var partner)
                                     && Position(session.Map, partner) == (action.X, action.Y)
                => (1, 2),
            AiActionType.DefendLocation or AiActionType.MoveToLocation when action.Act == AiMoveAct.Bag
                => (0, 0),
            AiActionType.DefendLocation or AiActionType.MoveToLocation when
                    session.State.Events.Zones.ContainsKey(action.Target)
                => (2, 0),
            _ => (1, action.Reach)
        };
    }

    // The acting stack's route to the candidate; an exactly reachable target
    // gets a reserve of one less than the action's reach.
    public static StackPath Route(GameSession session, MapStack stack, AiTacticOption action)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(stack);
        // The mode shapes the masks below; the reach only controls how far short the path stops.
        var (mode, reach) = MoveMode(session, action);
        var map = session.Map;
        var options = session.MoveOptionsOf(stack) with { ForbidWaterOnLand = true };
        var masks = PathFinder.AiMasks(map, stack, action.X, action.Y, mode, options, MovementRules.Vanilla,
            allied: (x, y) => Allied(session, x, y), bags: true, hostile: PathHostile(session, stack),
            invisible: MaskInvisible(session));
        // True only when the target search returns exactly the action cell.
        bool exact = PathFinder.Target(map, stack, action.X, action.Y, options, MovementRules.Vanilla) is var goal
            && goal.X == action.X && goal.Y == action.Y;
        // Reach 2 on an exactly reachable cell makes the path stop 1 short. A reach of 1 or less,
        // or an inexact target, gives 0 and the path runs to its end.
        return PathFinder.Find(map, stack, action.X, action.Y, options, MovementRules.Vanilla,
            dayAllowance: session.DayAllowance(stack), hostile: ReachHostile(session, stack),
            masks: masks,
            stopShort: exact && reach > 1 ? reach - 1 : 0, trace: null);
    }
    /// <summary>
    /// Gives the cell a move command aims at. It is the end of the path when the target search
    /// returns the action cell, the reach is at least 1 and the path has points. In every other
    /// case it is the search result.
    /// </summary>
    public static (int X, int Y) CommandGoal(
        GameSession session, MapStack stack, AiTacticOption action, StackPath path)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(stack);
        ArgumentNullException.ThrowIfNull(action);
        ArgumentNullException.ThrowIfNull(path);
        int reach = MoveMode(session, action).Reach;
        var options = session.MoveOptionsOf(stack) with { ForbidWaterOnLand = true };
        var search = PathFinder.Target(session.Map, stack, action.X, action.Y, options, MovementRules.Vanilla);
        return search == (action.X, action.Y) && reach >= 1 && path.Points.Count > 0
            ? (path.Points[^1].X, path.Points[^1].Y) : search;
    }

    /// <summary>
    /// Roaming attack and bag types yield nothing while the stack is inside something. ChangeOrder
    /// and any type not listed produce no candidates.
    /// </summary>
    private static IEnumerable<(AiTacticOption, double)> Build(
        GameSession session, AiTacticTurn turn, MapStack stack, AiActionType type)
        => type is AiActionType.AttackStackRoam or AiActionType.AttackCityRoam or AiActionType.TakeBagRoam
           && stack.Inside.Length > 0
            ? []
            : type switch
            {
                AiActionType.AssistMove => AssistMove(session, stack),
                AiActionType.GiveItems => GiveItems(session, stack),
                AiActionType.HealRevive => HealRevive(session, turn, stack),
                AiActionType.SecureCity => SecureCity(session, stack),
                AiActionType.DefendCity => DefendCity(session, stack),
                AiActionType.PlantRod => RodPlan(session, turn, stack),
                AiActionType.AttackRod => AttackAnyRod(session, turn, stack),
                AiActionType.TakeBag => TakeBag(session, turn, stack, false),
                AiActionType.TakeBagRoam => TakeBag(session, turn, stack, true),
                AiActionType.AttackStackBezerk
                or AiActionType.AttackStack
                or AiActionType.AttackParty
                or AiActionType.AttackStackRoam => AttackStacks(session, turn, stack, type),
                AiActionType.AttackCity
                or AiActionType.AttackCityBezerk
                or AiActionType.AttackCityRoam => AttackCities(session, turn, stack, type),
                AiActionType.VisitRuin => VisitRuins(session, turn, stack),
                AiActionType.Guard => Guard(session, stack),
                AiActionType.VisitTrainer => VisitTrainers(session, turn, stack),
                AiActionType.VisitMerchant => VisitMerchants(session, turn, stack),
                AiActionType.VisitMage => VisitMages(session, turn, stack),
                AiActionType.NobleStack => NobleStacks(session, turn, stack),
                AiActionType.NobleCity => NobleCities(session, turn, stack),
                AiActionType.NobleMerchant => NobleMerchants(session, turn, stack),
                AiActionType.HireMercs => HireMercs(session, turn, stack),
                AiActionType.HireUnit => HireUnit(session, turn, stack),
                AiActionType.Retreat => Retreat(session, turn, stack),
                AiActionType.VisitTemple => VisitTemples(session, turn, stack),
                AiActionType.StayInside => StayInside(session, turn, stack),
                AiActionType.DefendParty => DefendParty(session, turn, stack),
                AiActionType.DefendLocation => DefendLocation(session, turn, stack),
                AiActionType.MoveToLocation => MoveToLocation(session, turn, stack),
                AiActionType.EnterCityRoam => EnterCityRoam(session, stack),
                AiActionType.SummonAttack => SummonAttack(session, turn, stack),
                AiActionType.ChangeOrder
                    => System.Array.Empty<(AiTacticOption, double)>(),
                _ => System.Array.Empty<(AiTacticOption, double)>()
            };

    private static IEnumerable<(AiTacticOption, double)> StayInside(
        GameSession session, AiTacticTurn turn, MapStack stack)
    {
        // Only a stack that is inside something can stay there.
        if (stack.Inside.Length == 0) yield break;
        var map = session.Map;
        int max = 0, hp = 0, dead = 0;
        foreach (var id in stack.UnitIds)
        {
            // Unit ids missing from the map are skipped and count toward neither health total.
            if (!map.Units.TryGetValue(id, out var u)) continue;
            if (u.Hp <= 0) dead++;
            max += session.HpMax(u);
            // Negative health is clamped to 0. For example, units with max 100 and 80 at 60 and -5
            // hp give missing 120 and dead 1.
            hp += Math.Max(0, u.Hp);
        }
        var score = AiTacticEval.StayInside(turn.Weights,
            session.FreeCells(stack), max - hp, dead, stack.LeaderAlive);
        // A null score from AiTacticEval.StayInside means no candidate is offered.
        if (score is not { } value) yield break;
        // The option targets the stack's Inside value at its current cell, so no movement is
        // involved.
        var position = Position(map, stack);
        yield return (new AiTacticOption(
            AiActionType.StayInside,
            stack.Id,
            stack.Inside,
            position.X,
            position.Y,
            null,
            false,
            null,
            0,
            ""), value);
    }
}
