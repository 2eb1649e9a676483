/*
 * Plans stack walks over a square grid map and measures how far they get today. Find resolves the
 * real start and goal cells and builds a per-cell cost function, optionally overridden by allow
 * and forbid masks from AiMasks. It runs an A* search backward from the goal, trims the route and
 * accumulates running costs, then hands those to Reachable and Mark to pick today's stopping step
 * and the day counts after it. Recount repeats those last two steps on a stored path, and
 * ActionObject and HostileBeside read a finished path to find the hostile stack it acts on. Search
 * keeps its heap and per-cell state in thread-local Scratch buffers that later searches on the
 * same thread reuse.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace D2.Rules.Map;

/// <summary>
/// Finds and measures stack routes over the map.
/// </summary>
public static class PathFinder
{
    /// <summary>
    /// Search uses this twice: once when a step changes direction and again when a step is
    /// diagonal. A turning diagonal step of base cost 2 therefore costs 2.8284. Because the literal
    /// is a float, the stored double has only float precision.
    /// </summary>
    private const double DiagonalStep = 0.4142f;

    /// <summary>
    /// Plans a route for a stack to targetX, targetY and marks how far it gets on its first day.
    /// </summary>
    /// <param name="masks">Cells the search may or may not enter; null uses the plain cell costs.</param>
    /// <param name="stopShort">How many steps to drop from the end of the route, never the start.</param>
    /// <param name="trace">When set, receives every node the search expands.</param>
    public static StackPath Find(MapState map, MapStack stack, int targetX, int targetY,
        MoveOptions opt, MovementRules rules, int dayAllowance,
        System.Func<MapStack, bool>? hostile = null, PathMasks? masks = null, int stopShort = 0,
        List<ExpandedNode>? trace = null)
    {
        System.ArgumentNullException.ThrowIfNull(map);
        System.ArgumentNullException.ThrowIfNull(stack);

        // By default any stack whose owner differs, compared case-insensitively, is hostile.
        // Reachable uses this to find blocking and surrounding hostiles.
        hostile ??= other => !other.Owner.Equals(stack.Owner, System.StringComparison.OrdinalIgnoreCase);

        // The route runs from the building entrance when the stack is inside one, and to the
        // adjusted target, which may be a stack's cell or an entrance rather than the given cell.
        var start = Start(map, stack);
        var (targetCol, targetRow) = Target(map, stack, targetX, targetY, opt, rules);

        // This check runs before any search, so Search's index arithmetic only sees an on-map
        // target. A walk to the stack's own cell gives an empty path.
        if (targetCol == start.X && targetRow == start.Y || !map.Contains(targetCol, targetRow))
        {
            return StackPath.Empty;
        }

        // An open goal is one the stack may stand on. A blocked goal is still searched to and then
        // dropped from the end, so the walk halts beside it. An allow mask entry makes the goal
        // open even where CellCost blocks it.
        bool goalOpen = CellCost(map, stack, targetCol, targetRow, opt, rules) != 0
            || masks != null && (masks.Allow.Contains((targetCol, targetRow)));

        // With masks, a goal whose masked cost is 0 but which is allowed, or has a nonzero plain
        // cost, must be forbidden or be allowed but impassable terrain. Such a goal yields no
        // path.
        if (masks != null && Cost(targetCol, targetRow) == 0 && (masks.Allow.Contains((targetCol, targetRow))
            || CellCost(map, stack, targetCol, targetRow, opt, rules) != 0))
        {
            return StackPath.Empty;
        }

        // Forbidden cells are walls. Allowed cells pay terrain cost only and ignore stacks and
        // bags. All other cells use CellCost. Search caches the result per cell.
        int Cost(int x, int y) => masks == null
            ? CellCost(map, stack, x, y, opt, rules)
            : masks.Forbid.Contains((x, y)) ? 0 : masks.Allow.Contains((x, y)) ? Movement.Cost(map, x, y, opt, rules) : CellCost(map, stack, x, y, opt, rules);

        // The list runs from start to goal. The goal is always included because the search begins
        // on it without a cost check.
        var cells = Search(map, start, (targetCol, targetRow), Cost, trace);

        if (cells.Count == 0)
        {
            return StackPath.Empty;
        }
        if (!goalOpen)
        {
            cells.RemoveAt(cells.Count - 1);
        }
        if (stopShort > 0)
        {
            // Trims stopShort cells from the end but never the start. With 5 cells and stopShort 2
            // it removes two cells from index 3, leaving 3. With stopShort 10 it removes 4 cells
            // from index 1, leaving only the start.
            cells.RemoveRange(System.Math.Max(1, cells.Count - stopShort), System.Math.Min(stopShort, cells.Count - 1));
        }
        if (cells.Count == 0)
        {
            return StackPath.Empty;
        }
        List<PathPoint> points;

        // A lone start cell means no movement: cost 0 and reachable step 0.
        if (cells.Count == 1)
        {
            points = [new PathPoint(cells[0].X, cells[0].Y, 0, 0)];
            return new StackPath(points, 0);
        }

        // A stack inside a building does not pay for stepping out onto its entrance cell.
        var costs = new int[cells.Count];
        // Steps with an index below extra are free. Normally that is only index 0; for a stack
        // inside a building it is also index 1.
        int extra = stack.Inside.Length > 0 ? 2 : 1;

        for (int i = 1; i < cells.Count; i++)
        {
            // Running cost per step. Negative cell costs are clamped to 0, so the total never
            // falls. Example: step costs 3 then 2 give costs 0, 3, 5.
            costs[i] = costs[i - 1] + (i < extra ? 0 : System.Math.Max(0, Cost(cells[i].X, cells[i].Y)));
        }

        // reachable is the last index the stack gets to today. cut is set only when a bag or a
        // surrounding hostile stopped the walk.
        int reachable = Reachable(map, stack, cells, costs, opt, hostile, out int cut);

        var now = Mark(cells, costs, reachable, cut, stack, dayAllowance);

        return now;
    }

    /// <summary>
    /// Turns cells and their running costs into path points, counting days past the reachable step.
    /// </summary>
    private static StackPath Mark(List<(int X, int Y)> cells, int[] costs, int reachable, int cut,
        MapStack stack, int dayAllowance)
    {
        var points = new List<PathPoint>(cells.Count);
        int spent = 0;
        // Days stay 0 up to the reachable step. A stack with no movement left counts days from the
        // start.
        bool counting = stack.Move <= 0;

        for (int i = 0; i < cells.Count; i++)
        {
            // Days are computed before the reachable check, so the reachable point itself still
            // gets 0. Example: reachable 2, costs 0, 3, 5, 9, 14 and allowance 5 give 0, 0, 0,
            // then spent is 5, so 9 gives 4/5+1 = 1 and 14 gives 9/5+1 = 2. A non-positive
            // allowance puts every counted point on day 1.
            int days = counting ? dayAllowance <= 0 ? 1 : (costs[i] - spent) / dayAllowance + 1 : 0;

            if (i == reachable)
            {
                counting = true;
                spent = costs[i];
            }

            points.Add(new PathPoint(cells[i].X, cells[i].Y, costs[i], days));
        }

        // CutAt is the cell where the walk was stopped, or null when nothing cut it.
        return new StackPath(points, reachable) { CutAt = cut >= 0 ? cells[cut] : null };
    }

    /// <summary>
    /// Measures an existing path again against the current map, charging the movement spent
    /// when the stack now gets less far than before.
    /// </summary>
    public static StackPath Recount(MapState map, MapStack stack, StackPath path,
        MoveOptions opt, int dayAllowance, System.Func<MapStack, bool> hostile)
    {
        System.ArgumentNullException.ThrowIfNull(map);
        System.ArgumentNullException.ThrowIfNull(stack);
        System.ArgumentNullException.ThrowIfNull(path);
        System.ArgumentNullException.ThrowIfNull(hostile);

        // Reachable reads cells[1], so a path needs at least two points to be measured.
        if (path.Points.Count < 2)
        {
            return path;
        }

        // Stored costs are reused, not recomputed; only stack positions, bags and hostility are
        // checked against the current map.
        var cells = path.Points.Select(p => (p.X, p.Y)).ToList();
        var costs = path.Points.Select(p => p.Cost).ToArray();
        int reachable = Reachable(map, stack, cells, costs, opt, hostile, out int cut);
        // An existing charge carries over unless the stack now reaches fewer steps.
        int? charge = path.Charge;

        if (reachable < path.Reachable)
        {
            int owed = 0;

            // Sums step costs up to the old reachable index, skipping steps onto cells where
            // another stack stands. Example: old reachable 3, costs 0, 2, 5, 6 and a stack on cell
            // 2 give 2 + 1 = 3.
            for (int i = 1; i <= path.Reachable && i < cells.Count; i++)
            {
                if (!OtherStackAt(map, stack, cells[i].X, cells[i].Y))
                {
                    owed += costs[i] - costs[i - 1];
                }
            }

            charge = owed;
        }

        // The with expression copies Mark's result, replacing only Charge.
        return Mark(cells, costs, reachable, cut, stack, dayAllowance) with { Charge = charge };
    }

    /// <summary>
    /// Whether another existing stack stands at x, y.
    /// </summary>
    private static bool OtherStackAt(MapState map, MapStack stack, int x, int y)
    {
        // Unlike CellCost, a KC id counts here only if it still exists in map.Stacks. The own id
        // is ignored case-insensitively.
        return map.Plan.TryGetValue((x, y), out var ids) && ids.Any(id => Kind(id) == "KC"
            && !id.Equals(stack.Id, System.StringComparison.OrdinalIgnoreCase) && map.Stacks.ContainsKey(id));
    }

    /// <summary>
    /// The object a walk ends up acting on: a hostile stack at the goal or beside the last
    /// reachable cell. Null when there is none.
    /// </summary>
    public static string? ActionObject(MapState map, MapStack stack, StackPath path,
        (int X, int Y) goal, System.Func<MapStack, bool, bool> hostile)
    {
        System.ArgumentNullException.ThrowIfNull(map);
        System.ArgumentNullException.ThrowIfNull(stack);
        System.ArgumentNullException.ThrowIfNull(path);
        System.ArgumentNullException.ThrowIfNull(hostile);

        if (path.Points.Count == 0)
        {
            return null;
        }

        // walked is the point reached today. Reachable is clamped so an out-of-range index still
        // picks a real point.
        var walked = path.Points[Math.Clamp(path.Reachable, 0, path.Points.Count - 1)];
        var end = path.Points[^1];
        // The path's last point may lie beside goal when Find dropped a blocked goal cell.
        bool goalReached = walked.X == end.X && walked.Y == end.Y;

        // A hostile on the goal itself takes priority, and the hostility callback gets true for
        // the goal cell.
        if (goalReached && HostileStackAt(map, stack, goal.X, goal.Y,
                other => hostile(other, true)) is { } subject)
        {
            return subject;
        }

        if (BagAt(map, walked.X, walked.Y))
        {
            return null;
        }

        // After reaching a goal that holds an FT object there is no action. Otherwise the first
        // hostile next to, or on, the walked cell is returned.
        return goalReached && map.Plan.TryGetValue(goal, out var goalContents)
            && goalContents.Any(id => Kind(id) == "FT")
                ? null
                : HostileBeside(map, stack, walked.X, walked.Y, (end.X, end.Y), hostile);
    }

    /// <summary>
    /// Id of a hostile stack on a cell next to x, y, else on x, y itself.
    /// </summary>
    public static string? HostileBeside(MapState map, MapStack stack,
        int x, int y, (int X, int Y) end, System.Func<MapStack, bool, bool> hostile)
    {
        System.ArgumentNullException.ThrowIfNull(map);
        System.ArgumentNullException.ThrowIfNull(stack);
        System.ArgumentNullException.ThrowIfNull(hostile);

        // The ObjectNeighbours order decides which of several hostile neighbours is returned. The
        // second callback argument says whether the examined cell is the path end.
        foreach (var (dx, dy) in ObjectNeighbours)
        {
            int nx = x + dx, ny = y + dy;
            bool onEnd = nx == end.X && ny == end.Y;

            if (HostileStackAt(map, stack, nx, ny, other => hostile(other, onEnd)) is { } found)
            {
                return found;
            }
        }

        // The cell itself is checked only after all eight neighbours.
        return HostileStackAt(map, stack, x, y, other => hostile(other, x == end.X && y == end.Y));
    }

    /// <summary>
    /// Direction index of the step from one point to the next, 4 when they are not neighbours.
    /// </summary>
    public static int Facing(PathPoint from, PathPoint to)
        => Array.IndexOf(Neighbours, ((to.X - from.X, to.Y - from.Y))) is var f && f >= 0 ? f : 4;

    /// <summary>
    /// A stack inside a building starts at that building's entrance. It falls back to its own
    /// coordinates when the building has no cells.
    /// </summary>
    public static (int X, int Y) Start(MapState map, MapStack stack) =>
        stack.Inside.Length != 0 && EntranceOf(map, stack.Inside) is { } building ? building : (stack.X, stack.Y);

    /// <summary>
    /// The cell a walk to x, y really aims at: a stack's own cell or a building's entrance
    /// when x, y itself is impassable.
    /// </summary>
    public static (int X, int Y) Target(MapState map, MapStack stack, int x, int y,
        MoveOptions opt, MovementRules rules)
    {
        // Only impassable cells with plan contents are redirected; a passable or empty cell is
        // aimed at directly.
        if (Movement.Cost(map, x, y, opt, rules) != 0 || !map.Plan.TryGetValue((x, y), out var ids))
        {
            return (x, y);
        }

        // The first matching id in the cell's list decides. A stack redirects to the position
        // stored for it; an FT, RU or SI object redirects to its entrance.
        foreach (string id in ids)
        {
            if (Kind(id) == "KC" && map.Stacks.TryGetValue(id, out var there))
            {
                return (there.X, there.Y);
            }
            if (Kind(id) is "FT" or "RU" or "SI"
                && EntranceOf(map, id) is { } entrance)
            {
                return entrance;
            }
        }

        return (x, y);
    }

    /// <summary>
    /// Movement cost of x, y for this stack, or 0 where a bag or another stack blocks it.
    /// </summary>
    public static int CellCost(MapState map, MapStack stack,
        int x, int y, MoveOptions opt, MovementRules rules)
    {
        int cost = Movement.Cost(map, x, y, opt, rules);

        if (cost == 0)
        {
            return 0;
        }
        if (!map.Plan.TryGetValue((x, y), out var ids))
        {
            return cost;
        }

        foreach (string id in ids)
        {
            // A bag blocks regardless of terrain.
            if (Kind(id) is "BG")
            {
                return 0;
            }
            // Any KC id other than the stack's own blocks the cell, without checking that the
            // stack exists in map.Stacks.
            if (Kind(id) == "KC" && !id.Equals(stack.Id, System.StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }
        }

        return cost;
    }

    /// <summary>
    /// A* search from the target back to the start; the result runs from start to target,
    /// empty when no route exists. Turns and diagonal steps cost extra.
    /// </summary>
    private static List<(int X, int Y)> Search(MapState map, (int X, int Y) start, (int X, int Y) target,
        System.Func<int, int, int> cost, List<ExpandedNode>? trace)
    {
        // Buffers are per thread, so a cost callback must not start another Search on the same
        // thread. That search would clear this heap and advance the epoch.
        var scratch = Scratch.For(map.Size);
        int size = map.Size;
        var heap = scratch.Heap;

        heap.Clear();

        // Searching from the target lets Collect follow parent links from the start node and yield
        // the cells in start-to-target order.
        var first = new FNode(target.X, target.Y, 0f, HeuristicF(target.X, target.Y, start), null);

        HeapPush(heap, first);
        scratch.Open(target.Y * size + target.X, first);

        while (heap.Count > 0)
        {
            var node = HeapPop(heap);

            // A node is closed when popped. If the same cell is popped again, its state points to
            // the newer node.
            scratch.Close(node.Y * size + node.X, node);

            // The goal test is on the start cell, so the start is reached even when its own cost
            // is 0.
            if (node.X == start.X && node.Y == start.Y)
            {
                var found = Collect(node);

                scratch.Release();

                return found;
            }

            trace?.Add(new ExpandedNode(node.X, node.Y, node.G, node.F));

            foreach (var (dx, dy) in Neighbours)
            {
                int nx = node.X + dx, ny = node.Y + dy;

                if (!map.Contains(nx, ny))
                {
                    continue;
                }
                // Skipping the parent cell prevents an immediate step back.
                if (node.Parent is { } parent && parent.X == nx && parent.Y == ny)
                {
                    continue;
                }

                int index = ny * size + nx;
                int step = scratch.Cost(index, nx, ny, cost);

                // A cached cost of 0 marks a wall, except at the start cell, which may be a
                // blocked building entrance.
                if (step == 0 && (nx != start.X || ny != start.Y))
                {
                    continue;
                }

                // Continuing in the same direction pays no turn. Any change of direction,
                // including the first step out of the target, pays DiagonalStep. Diagonal moves
                // pay it once more.
                double turn = node.Parent is { } prev && node.X - prev.X == dx && node.Y - prev.Y == dy
                    ? 0d
                    : DiagonalStep;
                // Example: from G 4, a turning diagonal step of cost 2 gives 4 + 2 + 0.4142 +
                // 0.4142 = 6.8284.
                float g = (float)((double)node.G + step + turn + (dx != 0 && dy != 0 ? DiagonalStep : 0d));
                byte state = scratch.State(index);

                // A closed cell is reopened only when this route is strictly cheaper.
                if (state == Scratch.Closed && scratch.Node[index].G <= g)
                {
                    continue;
                }
                // Cells already open are never improved: the first route that reached them stays,
                // as the heap has no decrease-key.
                if (state == Scratch.InOpen)
                {
                    continue;
                }

                // F adds the straight-line distance to the start to g, and the heap orders by F
                // alone.
                var next = new FNode(nx, ny, g, (float)(HeuristicF(nx, ny, start) + (double)g), node);

                HeapPush(heap, next);
                scratch.Open(index, next);
            }
        }

        scratch.Release();

        return [];
    }

    /// <summary>
    /// Euclidean distance through FastSqrtF. For example, an offset of 3, 4 passes 25.
    /// </summary>
    private static float HeuristicF(int x, int y, (int X, int Y) start) =>
        AiTacticScore.FastSqrtF((x - start.X) * (x - start.X) + (y - start.Y) * (y - start.Y));

    private static void HeapPush(List<FNode> heap, FNode node)
    {
        // This is a binary min-heap on F in a List, where the children of i are at 2i+1 and 2i+2.
        heap.Add(node);
        HeapUp(heap, heap.Count - 1, 0, node);
    }

    private static void HeapUp(List<FNode> heap, int hole, int top, FNode node)
    {
        // Parents with a larger F move down into the hole. Equal F stops the climb, so the earlier
        // entry stays above.
        for (int parent = (hole - 1) / 2; hole > top && node.F < heap[parent].F; hole = parent, parent = (hole - 1) / 2)
        {
            heap[hole] = heap[parent];
        }

        heap[hole] = node;
    }

    private static FNode HeapPop(List<FNode> heap)
    {
        var top = heap[0];
        // The last element is removed now and reinserted later at the leaf hole left by the
        // descent.
        var last = heap[^1];

        heap.RemoveAt(heap.Count - 1);

        int count = heap.Count;

        if (count == 0)
        {
            return top;
        }

        int hole = 0;
        int child = 2;

        // Moves the hole from the root to a leaf, always lifting the smaller child. child starts
        // at 2, the root's right child, and child-1 is its left sibling. On equal F the right
        // child is lifted.
        for (; child < count; child = 2 * child + 2)
        {
            if (heap[child - 1].F < heap[child].F)
            {
                child--;
            }

            heap[hole] = heap[child];
            hole = child;
        }
        // When the last hole has only a left child, at count-1, that child is lifted as well.
        if (child == count)
        {
            heap[hole] = heap[count - 1];
            hole = count - 1;
        }

        HeapUp(heap, hole, 0, last);

        return top;
    }

    private static List<(int X, int Y)> Collect(FNode node)
    {
        var cells = new List<(int X, int Y)>();

        // Follows parents from the start node back to the search origin, the target.
        for (var current = node; current != null; current = current.Parent)
        {
            cells.Add((current.X, current.Y));
        }

        return cells;
    }

    /// <summary>
    /// Ids of the hostile stacks on the eight cells around x, y.
    /// </summary>
    private static HashSet<string> HostilesAround(MapState map, MapStack stack,
        int x, int y, System.Func<MapStack, bool> hostile)
    {
        // Case-insensitive set, so Reachable can compare hostiles around different cells with
        // Overlaps.
        var around = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        foreach (var (dx, dy) in Neighbours)
        {
            if (HostileStackAt(map, stack, x + dx, y + dy, hostile) is { } id)
            {
                around.Add(id);
            }
        }

        return around;
    }

    /// <summary>
    /// Allow and forbid cell sets for an AI tactic's walk toward targetX, targetY.
    /// </summary>
    /// <param name="mode">2 is an attack; 1 and 2 let the walk approach hostile stacks.</param>
    /// <param name="allied">Whether two owners are allies.</param>
    /// <param name="bags">Forbids cells holding bags.</param>
    /// <param name="allStacks">Forbids the cells of every counted stack.</param>
    public static PathMasks AiMasks(MapState map, MapStack stack,
        int targetX, int targetY, int mode, MoveOptions opt, MovementRules rules,
        System.Func<string, string, bool> allied,
        bool bags = true, bool allStacks = false, System.Func<MapStack, bool, bool>? hostile = null,
        System.Func<MapStack, bool>? invisible = null, bool seeInvisible = false)
    {
        System.ArgumentNullException.ThrowIfNull(map);
        System.ArgumentNullException.ThrowIfNull(stack);
        System.ArgumentNullException.ThrowIfNull(allied);

        // Masks are built around the same adjusted target that Find uses.
        var target = Target(map, stack, targetX, targetY, opt, rules);

        bool attack = mode == 2;

        bool realizable = mode is 1 or 2;

        var forbid = new HashSet<(int X, int Y)>();
        var allow = new HashSet<(int X, int Y)>();

        if (bags)
        {
            foreach (var bag in map.Plan.Where(p => p.Value.Any(id => Kind(id) == "BG")))
            {
                forbid.Add(bag.Key);
            }
        }
        // True when a hostile stack stands on the target. It keeps cells near the goal from being
        // opened below.
        bool anyoneAtGoal = map.Stacks.Values.Any(s => s.X == target.Item1 && s.Y == target.Item2
            && (hostile?.Invoke(s, true) ?? !s.Owner.Equals(stack.Owner, System.StringComparison.OrdinalIgnoreCase)));

        foreach (var s in map.Stacks.Values)
        {
            bool atTarget = s.X == target.Item1 && s.Y == target.Item2;

            // Only hostile stacks count, and only those in the open or at the target.
            if (!((hostile?.Invoke(s, atTarget) ?? !s.Owner.Equals(stack.Owner, System.StringComparison.OrdinalIgnoreCase))
                && (s.Inside.Length == 0 || atTarget)))
            {
                continue;
            }
            if (allStacks)
            {
                forbid.Add((s.X, s.Y));

                continue;
            }
            bool unseen = invisible != null && invisible(s);

            // A stack hidden by invisible becomes a wall unless seeInvisible is set.
            if (unseen && !seeInvisible)
            {
                forbid.Add((s.X, s.Y));

                continue;
            }
            // Outside an attack, a counted stack on the target makes the target a wall when bags
            // is set, and the final check below then removes any allow entry for it.
            if (bags && !attack && atTarget)
            {
                forbid.Add(target);
            }
            else if (s.Inside.Length == 0)
            {
                // In modes 1 and 2, a visible non-allied stack in the open is made walkable
                // together with its eight neighbours, except a stack on the target when not
                // attacking. Allowed cells pay only terrain cost in Find, so the route may reach
                // the stack.
                if (!allied(stack.Owner, s.Owner) && (!atTarget || attack) && realizable && !unseen)
                {
                    allow.Add((s.X, s.Y));

                    foreach (var (dx, dy) in Neighbours)
                    {
                        int ax = s.X + dx, ay = s.Y + dy;
                        var next = (ax, ay);

                        // With a hostile on the goal, cells within one step of the goal stay
                        // closed. Example: target (5, 5) skips (4, 6) but opens (3, 6).
                        if (anyoneAtGoal
                            && Math.Abs(next.Item1 - target.Item1) < 2 && Math.Abs(next.Item2 - target.Item2) < 2)
                        {
                            continue;
                        }

                        allow.Add(next);
                    }
                }

                continue;
            }
            else if (attack)
            {
                // When attacking a stack inside a building at the target, the target opens only if
                // it is that building's entrance.
                if (EntranceOf(map, s.Inside) is { } opening
                    && opening == target)
                {
                    allow.Add(target);
                }
            }
        }

        if (attack && map.Plan.TryGetValue(target, out var goalContents)
            && goalContents.Any(id => Kind(id) is "FT" or "RU"))
        {
            allow.Add(target);
        }

        // A forbidden target always overrides an allowed one.
        if (forbid.Contains(target))
        {
            allow.Remove(target);
        }

        return new PathMasks(allow, forbid);
    }

    /// <summary>
    /// Entrance cell of a map object: the largest column and row among its cells. Null when
    /// the object has no cells.
    /// </summary>
    public static (int X, int Y)? EntranceOf(MapState map, string objectId)
    {
        var cells = PlanIndex.CellsOf(map, objectId);

        // Column and row maxima are taken separately, so the result need not be one of the
        // object's cells. Cells (3, 4) and (4, 3) give (4, 4).
        return cells.Count == 0
            ? null
            : (cells.Max(c => c.X), cells.Max(c => c.Y));
    }

    /// <summary>
    /// How many leading steps of the walk the stack covers today; cut is the step where a bag
    /// or a hostile stack stopped it, else -1.
    /// </summary>
    private static int Reachable(MapState map, MapStack stack,
        IReadOnlyList<(int X, int Y)> cells, IReadOnlyList<int> costs,
        MoveOptions opt, System.Func<MapStack, bool> hostile, out int cut)
    {
        cut = -1;

        if (stack.Move <= 0)
        {
            return 0;
        }

        // These are the hostiles next to the start. A stack inside a building has none, so they
        // never hold it.
        var around = stack.Inside.Length == 0 ? HostilesAround(map, stack, cells[0].X, cells[0].Y, hostile) : [];

        // Both callers pass at least two cells. A hostile on the first step stops the walk before
        // it starts.
        if (HostileAt(map, stack, cells[1].X, cells[1].Y, hostile))
        {
            return 0;
        }

        int reachable = 0;

        for (int i = 1; i < cells.Count; i++)
        {
            var (x, y) = cells[i];

            // A bag ends the walk before the bag cell; cut points at the bag.
            if (BagAt(map, x, y))
            {
                cut = i;

                return reachable;
            }

            var cellHostiles = HostilesAround(map, stack, x, y, hostile);
            bool hostileHere = HostileAt(map, stack, x, y, hostile) || cellHostiles.Count > 0;

            // A step onto a cell next to any hostile already beside the start is refused and
            // recorded in cut. Overlaps is true only when cellHostiles is non-empty.
            if (hostileHere && around.Count > 0 && cellHostiles.Overlaps(around))
            {
                cut = i;

                return reachable;
            }

            // In water-only mode the walk ends before the first cell that is not deep water,
            // without setting cut.
            if (opt.WaterOnly && !Movement.IsDeepWater(map, x, y))
            {
                return i - 1;
            }

            reachable = i;

            // The stack stops on the first cell holding or touching a hostile, or once the running
            // cost reaches its movement, even if that step overshoots. Example: Move 5 with costs
            // 0, 3, 6 gives reachable 2.
            if (hostileHere || costs[i] >= stack.Move)
            {
                break;
            }
        }

        return reachable;
    }

    private static bool HostileAt(MapState map, MapStack stack, int x, int y, System.Func<MapStack, bool> hostile)
        => HostileStackAt(map, stack, x, y, hostile) is not null;

    /// <summary>
    /// Id of a hostile stack standing in the open at x, y, or <see langword="null"/>.
    /// </summary>
    private static string? HostileStackAt(MapState map, MapStack stack, int x, int y, System.Func<MapStack, bool> hostile)
    {
        // HostileBeside and HostilesAround probe past the map edge, so off-map cells are rejected
        // first.
        if (!map.Contains(x, y) || !map.Plan.TryGetValue((x, y), out var ids))
        {
            return null;
        }

        foreach (string id in ids)
        {
            // Only existing stacks other than the own one, standing outside any building and
            // passing hostile, count. The first one in the cell's list is returned.
            if (Kind(id) == "KC" && map.Stacks.TryGetValue(id, out var there)
                && !there.Id.Equals(stack.Id, System.StringComparison.OrdinalIgnoreCase)
                && there.Inside.Length == 0 && hostile(there))
            {
                return there.Id;
            }
        }

        return null;
    }

    private static bool BagAt(MapState map, int x, int y) =>
        map.Plan.TryGetValue((x, y), out var ids) && ids.Any(id => Kind(id) == "BG");

    /// <summary>
    /// The kind is the two characters at index 4 and 5, upper-cased. Shorter ids give an empty kind
    /// that matches none of the kinds tested here.
    /// </summary>
    private static string Kind(string id) => id.Length >= 6 ? id.Substring(4, 2).ToUpperInvariant() : "";

    /// <summary>
    /// Order matters: Facing returns indexes into this array.
    /// </summary>
    private static readonly (int X, int Y)[] Neighbours =
    [
        (0, 1), (-1, 1), (-1, 0), (-1, -1), (0, -1), (1, -1), (1, 0), (1, 1),
    ];

    /// <summary>
    /// The same eight offsets in a different order, which decides which hostile HostileBeside finds
    /// first.
    /// </summary>
    private static readonly (int X, int Y)[] ObjectNeighbours =
    [
        (-1, -1), (0, -1), (1, -1), (-1, 0), (1, 0), (-1, 1), (0, 1), (1, 1),
    ];

    /// <summary>
    /// Per-thread search buffers, reused between searches by stamping cells with an epoch.
    /// </summary>
    private sealed class Scratch
    {
        /// <summary>
        /// A cell whose stamp is not the current epoch reads as None.
        /// </summary>
        public const byte None = 0;
        public const byte InOpen = 1;
        public const byte Closed = 2;

        /// <summary>
        /// Each thread gets its own buffers, which its later searches reuse.
        /// </summary>
        [ThreadStatic]
        private static Scratch? _current;

        /// <summary>
        /// Stamps equal to the epoch mark data written in the current search, so the arrays need no
        /// clearing between searches.
        /// </summary>
        private int _epoch;

        public readonly List<FNode> Heap = new();
        public FNode[] Node = [];
        private int[] _stamp = [];
        private int[] _costStamp = [];
        private int[] _cost = [];
        private byte[] _state = [];

        public static Scratch For(int size)
        {
            // Arrays only grow. After a reallocation the zeroed stamps cannot match the new epoch
            // of 1.
            var scratch = _current ??= new Scratch();
            int cells = size * size;

            if (scratch._stamp.Length < cells)
            {
                scratch.Node = new FNode[cells];
                scratch._stamp = new int[cells];
                scratch._costStamp = new int[cells];
                scratch._cost = new int[cells];
                scratch._state = new byte[cells];
                scratch._epoch = 0;
            }
            // Before the epoch can wrap, stamps are cleared and counting restarts at 1, so old
            // stamps never match.
            if (++scratch._epoch == int.MaxValue)
            {
                Array.Clear(scratch._stamp);
                Array.Clear(scratch._costStamp);
                scratch._epoch = 1;
            }

            return scratch;
        }

        public void Release()
        {
            // Drops node references so parent chains from the finished search are not kept alive.
            // Search calls this on both of its exits.
            Heap.Clear();
            Array.Clear(Node);
        }

        public byte State(int index) => _stamp[index] == _epoch ? _state[index] : None;

        public void Open(int index, FNode node) => Set(index, InOpen, node);

        public void Close(int index, FNode node) => Set(index, Closed, node);

        private void Set(int index, byte state, FNode node)
        {
            _stamp[index] = _epoch;
            _state[index] = state;
            Node[index] = node;
        }

        public int Cost(int index, int x, int y, System.Func<int, int, int> cost)
        {
            // The cost callback runs at most once per cell per search; later calls return the
            // stored value.
            if (_costStamp[index] == _epoch)
            {
                return _cost[index];
            }

            _costStamp[index] = _epoch;

            return _cost[index] = cost(x, y);
        }
    }

    /// <summary>
    /// G is the cost accumulated from the target, and F adds the heuristic to it. Parent points one
    /// step nearer the target.
    /// </summary>
    private sealed record FNode(int X, int Y, float G, float F, FNode? Parent);
}
