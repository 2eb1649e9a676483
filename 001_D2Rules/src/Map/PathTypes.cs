namespace D2.Rules.Map;

/// <summary>One tile on a path, with its cumulative cost and day.</summary>
public sealed record PathPoint(int X, int Y, int Cost, int Day);

/// <summary>A path from the origin. Points[0] is the origin. Reachable is how many steps past the origin
/// can be walked.</summary>
public sealed record StackPath(IReadOnlyList<PathPoint> Points, int Reachable) {
    /// <summary>
    /// Has no origin point, so Today is empty and Spend and ChargeFor return 0.
    /// </summary>
    public static readonly StackPath Empty = new([], 0);

    /// <summary>The reachable part of Points. Points[0] is excluded.</summary>
    public IReadOnlyList<PathPoint> Today {
        // Builds a new list on every read.
        get {
            var r = new List<PathPoint>();
            // Skips the origin at Points[0]. A negative Reachable yields an empty list, and a
            // Reachable past the end yields every point after the origin. For example, with 5
            // points and Reachable 2, this returns Points[1] and Points[2].
            r.AddRange(Points.Skip(1).Take(int.Max(0, Reachable)));
            return r.AsReadOnly();
        }
    }

    /// <summary>Cost at the last reachable step.</summary>
    public int Spend => Points.Count == 0 ? 0 : Points[int.Clamp(Reachable, 0, Points.Count - 1)].Cost;

    /// <summary>Where the stack is cut. Null when the path is free.</summary>
    public (int X, int Y)? CutAt { get; init; }

    /// <summary>Cost charged instead of the step's own cost at the last reachable step, when set.</summary>
    public int? Charge { get; init; }

    /// <summary>The cost for the given step: Charge at Reachable unless cut, otherwise the step's own cost.</summary>
    public int ChargeFor(int walked, bool cut = false)
        => Points.Count == 0 ? 0 : (Charge is int charge && !cut && walked == Reachable ? charge : Points[int.Clamp(walked, 0, Points.Count - 1)].Cost);
}

/// <summary>Sets of forbidden and allowed tiles.</summary>
public sealed record PathMasks(IReadOnlySet<(int X, int Y)> Forbid, IReadOnlySet<(int X, int Y)> Allow);

/// <summary>One expanded node of a path search: G from the start to this node, F = G + h.</summary>
public sealed record ExpandedNode(int X, int Y, float G, float F);
