namespace D2.Rules.Map;

/// <summary>Walk options, the sheet's lock flags, respective passability with them.</summary>
public sealed record MoveOptions(
    bool LeaderAlive = true,
    bool PlainsBonus = false,
    bool ForestBonus = false,
    bool WaterBonus = false,
    bool WaterOnly = false,
    bool ForbidWaterOnLand = true);

public sealed record GroundCost(int Default, int WithBonus, int DeadLeader);

/// <summary>Ground costs (leader alive, bonus/dead leader alternatives). 0 = impassable,
/// <see cref="Movement.WholeTurnSpent"/>.</summary>
public sealed record MovementRules(GroundCost Plain, GroundCost Forest, GroundCost Water, int Road, int DeepWaterForWaterOnly, int LandForWaterOnly)
{
    /// <summary>Overland/water costs.</summary>
    public static readonly MovementRules Vanilla = new(new(2, 2, 4), new(4, 2, 8), new(6, 2, 12), 1, 2, 1000);
}

/// <summary>Movement rules.</summary>
public static class Movement
{
    /// <summary>
    /// Both constants are 0, so a zero cost always reads as impassable, including in Walk.
    /// </summary>
    public const int Forbidden = 0;
    public const int WholeTurnSpent = 0;

    /// <summary>
    /// Matched against characters 4 and 5 of an object id, ignoring case; shorter ids never block.
    /// </summary>
    private static readonly string[] BlockingKinds = { "FT", "MM", "SI", "RU", "RD", "CR" };

    /// <summary>
    /// All eight neighbours, diagonals included.
    /// </summary>
    private static readonly (int, int)[] Neighbours = { (-1, -1), (0, -1), (1, -1), (1, 0), (1, 1), (0, 1), (-1, 1), (-1, 0) };

    /// <summary>Blocking object kinds.</summary>
    private static bool IsBlocking(string id) => id.Length >= 6 && BlockingKinds.Contains(id.Substring(4, 2), StringComparer.OrdinalIgnoreCase);

    /// <summary>Water with only water around it.</summary>
    public static bool IsDeepWater(MapState map, int x, int y)
    {
        if (!map.Contains(x, y) || map.At(x, y).Ground != Ground.Water)
        {
            return false;
        }
        foreach (var (dx, dy) in Neighbours)
        {
            var nx = x + dx;
            var ny = y + dy;
            // Off-map neighbours are skipped, so water on the map edge can still be deep.
            if (map.Contains(nx, ny) && map.At(nx, ny).Ground != Ground.Water)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>The cost of entering a square.</summary>
    public static int Cost(MapState map, int x, int y, MoveOptions opt, MovementRules rules)
    {
        // At is only read for squares on the map.
        if (!map.Contains(x, y) || BlockedByObject(map, x, y))
        {
            return Forbidden;
        }
        var ground = map.At(x, y).Ground;
        // For water-only stacks, the first arm catches deep water. Water touching land falls to
        // the land arm, so with ForbidWaterOnLand that shore water is forbidden. Under Vanilla,
        // deep water costs 2 and land 1000.
        return opt.WaterOnly
            ? ground switch
            {
                Ground.Water when IsDeepWater(map, x, y) => rules.DeepWaterForWaterOnly,
                Ground.Plain or Ground.Forest or Ground.Water => opt.ForbidWaterOnLand ? Forbidden : rules.LandForWaterOnly,
                _ => Forbidden,
            }
            : ground switch
            {
                Ground.Water => Pick(rules.Water, opt.LeaderAlive, opt.WaterBonus),
                Ground.Forest => Pick(rules.Forest, opt.LeaderAlive, opt.ForestBonus),
                Ground.Plain => !opt.LeaderAlive ? rules.Plain.DeadLeader : map.IsRoad(x, y) ? rules.Road : opt.PlainsBonus ? rules.Plain.WithBonus : rules.Plain.Default,
                _ => Forbidden,
            };
    }

    /// <summary>
    /// A dead leader overrides any bonus. Vanilla forest costs 4, or 2 with the bonus, and 8 with a
    /// dead leader even when the bonus is set.
    /// </summary>
    private static int Pick(GroundCost cost, bool leaderAlive, bool bonus) => !leaderAlive ? cost.DeadLeader : bonus ? cost.WithBonus : cost.Default;

    /// <summary>A blocking object stops a square.</summary>
    public static bool BlockedByObject(MapState map, int x, int y) => map.Plan.TryGetValue((x, y), out var objects) && objects.Any(IsBlocking);

    /// <summary>A square with a cost under the vanilla rules.</summary>
    public static bool Passable(MapState map, int x, int y, MoveOptions opt) => Cost(map, x, y, opt, MovementRules.Vanilla) != Forbidden;

    /// <summary>A square that is not the moving stack's own and holds no other
    /// stack; positions map a stackId onto its x/y. Stack ids compare ignoring
    /// case: two ids differing in case name one stack.</summary>
    public static bool CanMoveTo(
        IReadOnlyDictionary<string, (int X, int Y)> positions,
        string stackId,
        int x,
        int y)
    {
        // The own square is never a target. The All check ignores case because the dictionary's
        // comparer is unknown.
        return (!positions.TryGetValue(stackId, out var own) || own.X != x || own.Y != y)
            && positions.All(pair => pair.Value.X != x || pair.Value.Y != y || pair.Key.Equals(stackId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>moveTo against a loaded map.</summary>
    public static bool CanMoveTo(MapState map, MapStack stack, int x, int y) => CanMoveTo(Positions(map), stack.Id, x, y);

    /// <summary>stackId to square: a stack inside sits at its entrance, else
    /// (or when the entrance is missing) at its own square.</summary>
    public static Dictionary<string, (int X, int Y)> Positions(MapState map) => map.Stacks.Values
        .ToDictionary(
            stack => stack.Id,
            stack => stack.Inside.Length != 0 ? Entrance(map, stack.Inside) ?? (stack.X, stack.Y) : (stack.X, stack.Y),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>The maximum x/y over the object's squares. A missing square
    /// yields none.</summary>
    private static (int X, int Y)? Entrance(MapState map, string objectId)
    {
        int? x = null;
        int? y = null;
        foreach (var ((cx, cy), objects) in map.Plan)
        {
            if (objects.Contains(objectId, StringComparer.OrdinalIgnoreCase))
            {
                // Largest x and largest y are taken on their own, so the result need not be one of
                // the object's squares. Squares (3,5) and (4,2) give (4,5).
                x = Math.Max(x ?? cx, cx);
                y = Math.Max(y ?? cy, cy);
            }
        }
        // y is set whenever x is. The result is null when no square holds the object.
        return x.HasValue ? (x.Value, y!.Value) : null;
    }

    /// <summary>The stack's starting move from (fallback until) its leader's movement figure
    /// (sheet/stack move).</summary>
    public static int StartMovement(MapStack stack, MapState map, IReadOnlyDictionary<string, int> moveByType, int fallback = 0, IReadOnlyDictionary<string, Units.Modifier>? modifiers = null) =>
        map.Units.TryGetValue(stack.LeaderId, out var leader) && moveByType.TryGetValue(leader.TypeId, out var baseMove)
            ? StartMovement(leader, baseMove, modifiers)
            : fallback;

    public static int StartMovement(MapUnit leader, int baseMove, IReadOnlyDictionary<string, Units.Modifier>? modifiers = null)
    {
        ArgumentNullException.ThrowIfNull(leader);
        // Only MoveAllowance is read from the result.
        return Units.EffectiveStats.OfStack(Chain(leader, modifiers), baseMove, 0, 0).MoveAllowance;
    }

    /// <summary>
    /// Unknown modifier ids are dropped, and the unit's order is kept. A null dictionary gives an
    /// empty chain.
    /// </summary>
    internal static IReadOnlyList<Units.Modifier> Chain(MapUnit unit, IReadOnlyDictionary<string, Units.Modifier>? modifiers) =>
        modifiers == null ? new List<Units.Modifier>() : unit.Modifiers.Select(id => modifiers.GetValueOrDefault(id)).OfType<Units.Modifier>().ToList();

    /// <summary>movementLeft/2, round up: the sheet's withdrawal cap (sheet/attack):
    /// floor((x+1)/2) exactly, never negative.</summary>
    public static int HalfAllowance(int moveAllowance) => moveAllowance <= 0 ? 0 : (moveAllowance + 1) / 2;

    /// <summary>movementLeft-cost, not below 0 (sheet/move).</summary>
    public static int Spend(int moveLeft, int cost) => Math.Max(moveLeft - cost, 0);

    /// <summary>The side effect of an attack: movementLeft-moveAllowance/2,
    /// not below 0.</summary>
    public static int AfterAttack(int moveAllowance, int moveLeft) => Spend(moveLeft, HalfAllowance(moveAllowance));

    /// <summary>A drag is walking: squares from the front while moving remains,
    /// each a clear square paying by the ground, a blocked one stopping it.</summary>
    public static IReadOnlyList<(int X, int Y)> Walk(MapState map, MapStack stack, IReadOnlyList<(int X, int Y)> path, MoveOptions opt, MovementRules rules, out int spent)
    {
        spent = 0;
        var walked = new List<(int X, int Y)>();
        var left = stack.Move;
        foreach (var (x, y) in path)
        {
            // Checked before paying, so a stack with no move left takes no step.
            if (left <= 0) break;
            var cost = Cost(map, x, y, opt, rules);
            // The first forbidden square ends the walk, and later squares are not tried.
            if (cost == Forbidden) break;
            // Spend clamps at 0, so a step costing more than what is left is still taken. Spent
            // counts the full cost and can pass stack.Move. With Move 3 and vanilla forest 4, the
            // step is made, left is 0 and spent is 4.
            left = Spend(left, cost);
            spent += cost;
            walked.Add((x, y));
        }
        return walked;
    }
}
