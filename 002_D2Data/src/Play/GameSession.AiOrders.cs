using D2.Data.Map;
using D2.Rules.Battle;
using D2.Rules.Map;
using D2.Rules.Rng;

namespace D2.Data.Play;

/// <summary>Shared mutable session for one GOLD scale run. Orchestrates Rules + loader-parsed tables.</summary>
public sealed partial class GameSession
{
    /// <summary>
    /// Walks a thief toward its target and makes the visit once it stands adjacent. A target that
    /// is a stack already within one tile counts as reached without moving.
    /// </summary>
    private int ExecuteThief(AiTacticOption a, AiTacticTurn turn)
    {
        var stack = Map.Stacks[a.Stack];
        var enemyStack = Map.Stacks.ContainsKey(a.Target);
        var target = (a.X, a.Y);
        var start = PathFinder.Start(Map, stack);
        var arrived = enemyStack && Near(start, target, 1);
        var moved = false;
        if (!arrived)
        {
            var (route, stale) = AiCommand(stack, AiTactics.Route(this, stack, a), a);
            // Complete only when today's path already ends on the target tile itself.
            var complete = route.Today.Count > 0 && route.Today[^1].X == target.Item1 && route.Today[^1].Y == target.Item2;
            // The target tile is dropped so the thief stops beside it instead of stepping onto it.
            var planned = complete ? (IReadOnlyList<PathPoint>)route.Today.Take(route.Today.Count - 1).ToList() : route.Today;
            var (plan, fired, blocked) = AiToday(a.Stack, planned);
            // A blocked route cannot count as complete, even if it was planned to reach the
            // target.
            if (blocked) complete = false;
            var steps = plan.Count;
            if (steps > 0)
            {
                var facing = steps > 1 ? plan[^2] : route.Points[0];
                // The attack target is passed on only when it differs from the thief's own target.
                var strike = stale is not null && !stale.Equals(a.Target, StringComparison.OrdinalIgnoreCase) ? stale : null;
                if (AiMove(a.Stack, plan.Take(steps), facing, route.ChargeFor(steps, blocked), fired, blocked, route, false, strike, turn))
                    return 5;
                moved = true;
            }
            else if (TakeBagAtFirstStep(a.Stack, route))
                return 5;
            var reached = steps > 0 ? (plan[^1].X, plan[^1].Y) : start;
            // The route stopped short of the target, but every planned step was walked, it was the
            // whole route, and the stack ended within one tile of the target.
            var stopOnSite = !blocked && !complete && steps == planned.Count && steps == route.Points.Count - 1 && Near(reached, target, 1);
            // Against a stack, arrival needs the route to have exactly one point left beyond the
            // walked steps, with the stack standing next to the target.
            arrived = enemyStack ? !blocked && Near(reached, target, 1) && route.Points.Count - 1 == steps + 1 : complete || stopOnSite;
            // Returns 1 only when the stack neither moved nor arrived; a stack that walked but
            // fell short returns 5.
            if (!arrived && !moved) return 1;
            if (!arrived) return 5;
        }
        {
            // The turn's own generator is used when there is one, so the visit follows that turn's
            // sequence.
            var rng = (IRng?)turn?.Rng ?? Rng;
            AiTactics.ThiefVisit(this, rng, a.Stack, a.Target);
        }
        return 5;
    }

    private int ExecuteGive(AiTacticOption a, AiTacticTurn? turn = null)
    {
        var stack = Map.Stacks[a.Stack];
        var route = AiTactics.Route(this, stack, a);
        var step = AiToday(a.Stack, route, a);
        var (plan, fired, blocked) = step;
        var start = AiTactics.Position(Map, stack);
        if (plan.Count > 0)
        {
            var facing = plan.Count > 1 ? plan[^2] : route.Points[0];
            if (AiMove(a.Stack, plan, facing, step.Path.ChargeFor(plan.Count, blocked), fired, blocked, step.Path, false, step.Attack, turn))
                return 5;
        }
        var after = AiTactics.Position(Map, Map.Stacks[a.Stack]);
        // Items are handed over only at distance exactly 1. Standing on the target tile (distance
        // 0) does not count.
        if (Math.Max(Math.Abs(after.Item1 - a.X), Math.Abs(after.Item2 - a.Y)) == 1)
        {
            GiveItems(a.Stack, a.Target);
            return 1;
        }
        // Returns 1 when nothing was planned and the stack did not move, otherwise 5.
        return plan.Count <= 0 && after == start ? 1 : 5;
    }

    /// <summary>Enter on your own site now that you stand on its door.</summary>
    private bool IntoOwnFort(AiTacticOption a)
    {
        var site = Map.Sites.FirstOrDefault(f => f.Id.Equals(a.Target, StringComparison.OrdinalIgnoreCase));
        // SecureCity, DefendCity, MoveToLocation, Guard and GiveItems need the site's owner to match the
        // stack's owner. EnterCityRoam instead needs the subrace to match.
        return site is not null && ((a.Type is AiActionType.SecureCity or AiActionType.DefendCity or AiActionType.MoveToLocation
            or AiActionType.Guard or AiActionType.GiveItems) && site.Owner.Equals(Map.Stacks[a.Stack].Owner, StringComparison.OrdinalIgnoreCase)
            || a.Type == AiActionType.EnterCityRoam && site.Subrace.Equals(Map.Stacks[a.Stack].Subrace, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Scenario control point for fort scaling; null for a lair or plain site.</summary>
    private MapSite? ScenarioFort(AiTacticOption a) =>
        a.Type is AiActionType.AttackCity or AiActionType.AttackCityBezerk or AiActionType.AttackCityRoam
            ? AiTactics.Forts(Map).FirstOrDefault(f => f.Id.Equals(a.Target, StringComparison.OrdinalIgnoreCase))
            : null;

    /// <summary>
    /// The turn a tactic completes on arrival, verdict 2 finished or 1 undone. Rod
    /// lays out the land chosen after marching
    /// (<c>MGIC.40B</c> 7E93); breaking it is the thief's whole trip
    /// (<c>TNTRUPIT</c> 3FD9); Hide, Hide in Town and Take Refuge enter their site the way
    /// 77E8/43FA do.
    /// </summary>
    private int Arrive(AiTacticOption a) => a.Type switch
    {
        AiActionType.PlantRod => PlaceRod(a.Stack, a.X, a.Y) is null ? 2 : 1,
        AiActionType.AttackRod => BreakRod(a.Stack, a.Target) is null ? 2 : 1,
        AiActionType.HealRevive or AiActionType.Retreat
            => Enter(a.Stack, a.Target).Refused is null ? 2 : 1,
        AiActionType.AttackStack
            => Strike(a.Stack, a.Target) ? 2 : 1, // landed, or spent, one way or the other
        AiActionType.EnterCityRoam
            => Enter(a.Stack, a.Target).Refused is null ? 2 : 1,
        AiActionType.SecureCity or AiActionType.DefendCity or AiActionType.MoveToLocation or AiActionType.Guard
            => Map.Sites.FirstOrDefault(f => f.Id.Equals(a.Target, StringComparison.OrdinalIgnoreCase))
               is { } site && site.Owner.Equals(Map.Stacks[a.Stack].Owner, StringComparison.OrdinalIgnoreCase)
                ? Enter(a.Stack, a.Target).Refused is null ? 2 : 1
                : 1,
        _ => 2,
    };

    /// <summary>
    /// Whether the stack is already standing within <paramref name="reach"/> of the
    /// object. AG script's <c>AtTarget</c> (MGAG.30A 8CC1) is Chebyshev distance.
    /// </summary>
    private static bool Near((int, int) a, (int, int) b, int reach) =>
        Math.Max(Math.Abs(a.Item1 - b.Item1), Math.Abs(a.Item2 - b.Item2)) <= reach;
    /// <summary>How many helpers an assist leader takes: its leadership.</summary>
    private int MountCapacity(MapStack leader) => Leadership(leader);

    /// <summary>Hands the player's unassigned harassing stacks to the assist leaders,
    /// spreading them over the leaders' mount capacity; with no leaders, harassers
    /// go back to normal orders.</summary>
    private void AssignHelpers(string playerId, List<string> report)
    {
        var book = RequireBook();
        var player = Map.Players[playerId];
        // Players whose race is missing from the tables or not playable get no helpers.
        if (!book.Economy.Races.TryGetValue(player.RaceId, out var race) || !race.Playable)
            return;
        var leaders = AiTactics.AssistLeaders(this, playerId);
        // The player's own stacks whose leader is alive, other than the assist leaders, may take
        // helper orders.
        var own = Map.Stacks.Values.Where(s => Same(s.Owner, playerId) && s.LeaderAlive
            && !leaders.Any(l => Same(l.Id, s.Id))).ToList();
        var helpers = new Dictionary<string, MapStack>(StringComparer.OrdinalIgnoreCase);
        if (leaders.Count == 0)
        {
            foreach (var stack in own.Where(s => AiTactics.OrderOf(s).Item1 == StackOrder.Assist))
                helpers[stack.Id] = stack with { AiOrder = (int)StackOrder.Normal, AiOrderTarget = "" };
            Apply(helpers, report);
            return;
        }
        var capacities = leaders.Select(MountCapacity).ToArray();
        var planned = new int[leaders.Count];
        var plannedOthers = new int[leaders.Count];
        // Only harassers still without a target are dealt out. The case-insensitive id order keeps
        // the assignment repeatable between runs.
        foreach (var stack in own.Where(s => s.AiOrder == (int)StackOrder.Assist && s.AiOrderTarget.Length == 0)
            .OrderBy(s => s.Id, StringComparer.OrdinalIgnoreCase))
        {
            var typeId = Map.Units.TryGetValue(stack.LeaderId, out var unit) ? unit.TypeId : "";
            // Summoned leaders are never handed to a leader.
            if (UnitCategory.IsSummonImpl(book.CategoryOf(typeId))) continue;
            var noble = book.CategoryOf(typeId) == UnitCategory.Noble;
            // Nobles and other helpers are counted apart, each against the leaders' capacity.
            var n = noble ? planned : plannedOthers;
            // Takes the first leader with spare capacity, or -1 when none has any. For example,
            // capacities [2,1] with counts [2,0] pick index 1.
            var fewest = Enumerable.Range(0, leaders.Count).FirstOrDefault(i => n[i] + 1 <= capacities[i], -1);
            // When every leader is full, the lowest count takes the stack.
            if (fewest < 0) fewest = Array.IndexOf(n, Enumerable.Min(n));
            n[fewest]++;
            helpers[stack.Id] = stack with { AiOrderTarget = leaders[fewest].Id };
        }
        Apply(helpers, report);
    }

    /// <summary>
    /// Turn one only: sorts the player's normal stacks by their leader's role and
    /// lets the strategic rules hand out orders from the player's leader flags,
    /// writing the changed stacks into the session state.
    /// </summary>
    private void StrategicOrders(string playerId, List<string> report)
    {
        // Runs on turn one only, and never for the neutral owner.
        if (Map.Turn != 1 || AiTactics.NeutralOwner(this, playerId)) return;
        var book = Book;
        var map = Map;
        var stacks = AiSpells.NormalStacks(this, playerId).Select(s => (s.Id, role: map.Units.TryGetValue(s.LeaderId, out var unit)
            ? AiStrategicRules.RoleOf(book.LeaderCategoryOf(unit.TypeId)) : AiLeaderRole.Fighter)).ToList();
        var wanted = AiEconomy.LeaderFlags(this, playerId, AiEconomy.LeaderCounts(this, playerId));
        IReadOnlyList<string> thieves = [.. stacks.Where(r => r.role == AiLeaderRole.Thief).Select(r => r.Id)];
        IReadOnlyList<string> searchers = [.. stacks.Where(r => r.role == AiLeaderRole.Fighter).Select(r => r.Id)];
        var changes = AiTacticOrders.Strategic(thieves, searchers, wanted.Assist, wanted.DefendCity, wanted.Steal);
        if (changes.Count == 0) return;
        // The case-insensitive copy lets change ids match the map's keys regardless of case. A
        // change for an unknown stack throws.
        var stacksIn = map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        foreach (var c in changes)
        {
            stacksIn[c.Stack] = stacksIn[c.Stack] with { AiOrder = (int)c.Order, AiOrderTarget = c.Target };
            report.Add($"раздача {c.Stack} {c.Order}");
        }
        // All changes are written back in one state swap.
        State = State with { Looks = Retold(Looks, With(map, stacksIn), Looks.Stacks) };
    }

    /// <summary>
    /// Operational orders: the player's forts other than the capital, ranked by
    /// distance from the capital's entrance, and every stack of the player with its
    /// standing order, re-dealt by the operational rules.
    /// </summary>
    private void OperationalOrders(string playerId, List<string> report)
    {
        var map = Map;
        var capital = map.Sites.FirstOrDefault(s => s.Kind == SiteKind.Capital && s.Owner.Equals(playerId, StringComparison.OrdinalIgnoreCase));
        // Without a capital there is no reference point, so no orders are dealt.
        if (capital is null) return;
        var home = AiTactics.Entrance(capital);
        var gates = AiTacticOrders.CityOrder(AiTactics.Forts(map)
            .Where(f => f.Owner.Equals(playerId, StringComparison.OrdinalIgnoreCase) && !f.Id.Equals(capital.Id, StringComparison.OrdinalIgnoreCase))
            .Select(f => (f.Id, distance: Math.Max(Math.Abs(AiTactics.Entrance(f).Item1 - home.Item1),
                                                           Math.Abs(AiTactics.Entrance(f).Item2 - home.Item2)))));
        var defenders = map.Stacks.Values.Where(s => s.Owner.Equals(playerId, StringComparison.OrdinalIgnoreCase))
            .OrderBy(s => IdKey(s.Id))
            .Select(s =>
            {
                var (order, target) = AiTactics.OrderOf(s);
                return new AiDefender(s.Id, order, target,
                    map.Sites.Any(f => f.Id.Equals(target, StringComparison.OrdinalIgnoreCase)
                                       && f.Owner.Equals(playerId, StringComparison.OrdinalIgnoreCase)));
            });
        var stacksIn = map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        var changes = AiTacticOrders.Operational(gates, defenders);
        foreach (var c in changes)
        {
            stacksIn[c.Stack] = stacksIn[c.Stack] with { AiOrder = (int)c.Order, AiOrderTarget = c.Target };
            report.Add($"приказ {c.Stack} {c.Order} {c.Target}");
        }
        if (changes.Count > 0)
            State = State with { Looks = Retold(Looks, With(map, stacksIn), Looks.Stacks) };
    }

    /// <summary>Writes the changed stacks into the session state and reports each
    /// helper's new target.</summary>
    private void Apply(Dictionary<string, MapStack> changes, List<string> report)
    {
        if (changes.Count == 0) return;
        // Changed stacks replace the current ones. Ids in the changes that are not on the map are
        // not added.
        var stacksIn = Map.Stacks.ToDictionary(p => p.Key, p => changes.GetValueOrDefault(p.Key) ?? p.Value, StringComparer.OrdinalIgnoreCase);
        State = State with { Looks = Retold(Looks, With(Map, stacksIn), Looks.Stacks) };
        // An empty target is shown as L_NORMAL.
        foreach (var s in changes.Values) report.Add($"помощник {s.Id} → {(s.AiOrderTarget.Length > 0 ? s.AiOrderTarget : "L_NORMAL")}");
    }

    private ThiefRules ThiefRules => RequireBook().Thieves;

    /// <summary>What kind of target a thief sees in an object: a stack is a hero,
    /// a site goes by its kind, anything else is null.</summary>
    public ThiefTargetKind? ThiefKindOf(string targetId)
    {
        var map = Map;
        // Stacks are checked first, so an id that names both a stack and a site is treated as a
        // hero.
        if (map.Stacks.ContainsKey(targetId)) return ThiefTargetKind.Stack;
        return map.Sites.FirstOrDefault(s => Same(s.Id, targetId))?.Kind switch
        {
            SiteKind.Capital or SiteKind.Village => ThiefTargetKind.Fortification,
            SiteKind.Ruin => ThiefTargetKind.Ruin,
            SiteKind.Merchant => ThiefTargetKind.Merchant,
            SiteKind.Mage => ThiefTargetKind.MageTower,
            _ => null,
        };
    }

    /// <summary>
    /// Unit ids missing from the map count as dead, as do units with Hp of 0 or less.
    /// </summary>
    private int AliveCount(IEnumerable<string> unitIds) =>
        unitIds.Count(u => Map.Units.TryGetValue(u, out var unit) && unit.Hp > 0);
}
