using System.Runtime.CompilerServices;

namespace D2.Rules.Map;

/// <summary>Координаты объекта на плане [MAP] — индекс не для горячего MOVE, а для AI стратегии:
/// горизонт подхода должен брать территорию в окрестности цели, а не весь план за горизонт.
/// Для расчёта пути используется стоимость соседа (ClearPath.CompassStep), эти ключи задают только КУДА идти.</summary>
internal static class PlanIndex
{
    /// <summary>
    /// Cache keyed by the plan instance, so each plan's index is built once and dropped when that
    /// plan is collected.
    /// </summary>
    static readonly ConditionalWeakTable<IReadOnlyDictionary<(int X, int Y), IReadOnlyList<string>>, Dictionary<string, (int X, int Y)[]>> Built = new();

    /// <summary>Все ячейки плана со строкой objectId, в порядке (X, потом Y) — детерминированно.</summary>
    public static IReadOnlyList<(int X, int Y)> CellsOf(MapState map, string? objectId)
    {
        // Build skips null ids, and null cannot be a dictionary key, so null is answered by a full
        // scan of the plan.
        if (objectId is null)
        {
            var cells = new List<(int, int)>();
            cells.AddRange(map.Plan.Where(p => p.Value.Contains(objectId, StringComparer.OrdinalIgnoreCase)).Select(p => p.Key).Order());
            return cells.AsReadOnly();
        }
        return Built.GetValue(map.Plan, Build).TryGetValue(objectId, out var cells_) ? cells_ : [];
    }

    private static Dictionary<string, (int X, int Y)[]> Build(IReadOnlyDictionary<(int X, int Y), IReadOnlyList<string>> plan)
    {
        var cells = new Dictionary<string, List<(int X, int Y)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var ((x, y), here) in plan)
            foreach (var id in here)
            {
                if (id is null) continue;
                if (!cells.TryGetValue(id, out var list)) cells[id] = list = [];
                // All ids of one cell are added before the next cell starts, so checking only the
                // last entry drops an id repeated within a cell.
                if (list.Count == 0 || list[^1] != (x, y)) list.Add((x, y));
            }
        return cells.ToDictionary(p => p.Key, p => p.Value.Order().ToArray(), StringComparer.OrdinalIgnoreCase);
    }
}
