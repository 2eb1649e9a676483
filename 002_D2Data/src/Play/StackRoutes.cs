using D2.Rules.Map;

namespace D2.Data.Play;

/// <summary>
/// The waypoint paths an order may leave in flight — the HUD's arrow over a stack
/// still walking its route, and the session's own memory of it. Each route keeps
/// how many of its points were already stepped over; it rests at zero when the
/// stored path's first tile is the stack's own.
/// </summary>
public sealed class StackRoutes
{
    /// <summary>The routes known right now.</summary>
    public int Count => _routes.Count;

    /// <summary>Whether the named stack has a route to show.</summary>
    public bool Has(string stackId) => _routes.ContainsKey(stackId);

    /// <summary>Drop every route — a loaded save, or an emptied batch.</summary>
    public void Clear() => _routes.Clear();

    /// <summary>
    /// Remember a path the session told the viewer of — a rebuild or an auto-path
    /// rechoose; a path with no points leaves the memory instead.
    /// </summary>
    public void Remember(string stackId, StackPath path, (int X, int Y) target)
    {
        ArgumentNullException.ThrowIfNull(path);
        // A pointless path has no first tile to match in Show, so it is forgotten rather than
        // stored.
        if (path.Points.Count == 0) { _routes.Remove(stackId); return; }
        _routes[stackId] = new Route(path, 0, target);
    }

    /// <summary>
    /// Remember a path together with how many of its points the stack has already
    /// walked (<paramref name="walked"/>). Without a target, or with a path of no
    /// points, the stack's route leaves the memory instead.
    /// </summary>
    public void Walked(
        string stackId, StackPath path, int walked, (int X, int Y)? target)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (target is { } goal && path.Points.Count > 0)
            _routes[stackId] = new Route(path, walked, goal);
        else _routes.Remove(stackId);
    }

    /// <summary>Drop the named stack's path.</summary>
    public void Forget(string stackId) => _routes.Remove(stackId);

    /// <summary>Drop every path whose stack the game has since lost.</summary>
    public void Prune(Func<string, bool> exists)
    {
        ArgumentNullException.ThrowIfNull(exists);
        // ToList copies the stale keys first, because removing from the dictionary while
        // enumerating its keys would throw.
        foreach (string id in _routes.Keys.Where(id => !exists(id)).ToList())
            _routes.Remove(id);
    }

    /// <summary>
    /// The path still due for the stack plus the point it ends on.
    /// <see langword="null"/> when no route is remembered for it. When the path is
    /// already walked out, the stack no longer stands on the route's next point, or
    /// the session no longer keeps the path, the path is done and the arrow goes
    /// with it: the route is dropped and <see langword="null"/> returned.
    /// </summary>
    public (StackPath Path, (int X, int Y) Target)? Show(
        GameSession session, MapStack stack)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(stack);
        if (!_routes.TryGetValue(stack.Id, out Route route)) return null;
        if (route.Walked < route.Path.Points.Count)
        {
            // Walked indexes the next point still due, so the stack must stand on it; with five
            // points and two walked, it must be on Points[2].
            var first = route.Path.Points[route.Walked];
            if (stack.X == first.X && stack.Y == first.Y
                && session.ShownPathKept(stack, route.Path, route.Walked,
                    route.Target))
                return (session.KeptPath(stack, route.Path, route.Walked),
                    route.Target);
        }
        // Reached when the path is walked out, the stack is off the due point, or the session no
        // longer keeps the path; the route is dropped so later calls return null without checking
        // again.
        _routes.Remove(stack.Id);
        return null;
    }

    /// <summary>
    /// Whether the stack still walks the route it has: a route is remembered, the
    /// stack has not yet reached its target, and it has moves left.
    /// </summary>
    public bool CanContinue(MapStack stack)
    {
        ArgumentNullException.ThrowIfNull(stack);
        // This only reads; a route at its target or out of moves stays remembered.
        return _routes.TryGetValue(stack.Id, out Route route)
            && (stack.X != route.Target.X || stack.Y != route.Target.Y)
            && stack.Move > 0;
    }

    /// <summary>
    /// Stack ids compare ignoring case, so "A1" and "a1" share one route.
    /// </summary>
    private readonly Dictionary<string, Route> _routes
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A stored path, how far it stood walked, and the order it led to.</summary>
    public sealed record Route(StackPath Path, int Walked, (int X, int Y) Target);
}
