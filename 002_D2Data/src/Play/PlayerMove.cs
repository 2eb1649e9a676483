using D2.Rules.Map;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace D2.Data.Play;

/// <summary>Участь игрока в ходе: шаг пути, события, остановка перед боем.</summary>
public sealed record PlayerMove(
    IReadOnlyList<PathPoint> Today,
    IReadOnlyList<EventFiring> Fired,
    bool Cut)
{
    /// <summary>Авто-атака, которую сервер проведёт с последнего шага.</summary>
    public string? Attack { get; init; }

    /// <summary>Заряд крылатого хода после маршрута; срабатывания в <see cref="Fired"/>.</summary>
    public int? Charge { get; init; }

    /// <summary>План стека с учётом команды: маршрут заданной точке и атака.</summary>
    public static PlayerMove Plan(GameSession session, string stackId, StackPath path,
        (int X, int Y)? target = null, MoveOptions? opt = null)
    {
        // A missing stack or an empty path skips command planning, and the path given is used
        // unchanged.
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(path);
        string? attack = null;
        if (session.Map.Stacks.TryGetValue(stackId, out var mover) && path.Points.Count > 0)
        {
            var o = opt ?? session.MoveOptionsOf(mover);
            // Without an explicit target, the command aims at the last point of the given path.
            var (tx, ty) = target ?? (path.Points[^1].X, path.Points[^1].Y);
            var dest = PathFinder.Target(session.Map, mover, tx, ty, o, MovementRules.Vanilla);
            (path, attack) = session.CommandPath(mover, path, dest,
                session.HumanReachHostile(mover, seeInvisible: true), o);
        }
        var today = path.Today;
        // Nothing moves today, so no events are checked. The stop flag is false and the charge
        // passes through.
        if (today.Count == 0) return new PlayerMove(today, Array.Empty<EventFiring>(), false) { Attack = attack, Charge = path.Charge };
        var (cut, fired, hostile) = session.PathEvents(stackId, today);
        // The cut is the number of today's points that are kept. For example, with 5 points and a
        // cut of 3, the first 3 remain. When the cut reaches the count, the same list is reused.
        IReadOnlyList<PathPoint> after = cut >= today.Count ? today : new List<PathPoint>(today.Take(cut));
        // Meeting a hostile drops the attack. The charge survives only with no hostile and the
        // whole route kept.
        return new PlayerMove(after, fired, hostile) { Attack = hostile ? null : attack, Charge = !hostile && cut == today.Count ? path.Charge : null };
    }
}
