namespace D2.Rules.Map;

/// <summary>
/// Обход клеток карты от центра источника: захват ближайших клеток и расширение по кристаллам.
/// </summary>
public static class LandWalk
{
    /// <summary>
    /// Берёт клетки в порядке расстояния от центра (по четырём соседям), пропуская отвергнутые
    /// и собственные, пока не наберёт квоту.
    /// </summary>
    public static IReadOnlyList<(int Col, int Row)> Walk(
        int size, (int Col, int Row) centre, int quota,
        Func<(int Col, int Row), bool> own,
        Func<(int Col, int Row), bool> rejected)
    {
        ArgumentNullException.ThrowIfNull(own);
        ArgumentNullException.ThrowIfNull(rejected);
        var queue = new List<Entry>();
        // The centre is marked seen up front, so it is never captured.
        var seen = new HashSet<(int Col, int Row)> { centre };
        var captured = new List<(int Col, int Row)>();
        Expand(queue, size, centre, 1);
        while (queue.Count > 0 && captured.Count < quota)
        {
            var (dist, cell) = Pop(queue);
            // A cell may be queued several times. Its first pop carries the smallest distance, and
            // later copies are dropped. Rejected cells are never expanded, so the walk does not
            // pass through them.
            if (!seen.Add(cell) || rejected(cell)) continue;
            // Own cells are walked through without counting toward the quota.
            if (!own(cell))
            {
                captured.Add(cell);
                // The cell that fills the quota is not expanded.
                if (captured.Count == quota) break;
            }
            Expand(queue, size, cell, dist);
        }
        return captured;
    }

    /// <summary>Элемент очереди: расстояние и клетка.</summary>
    private readonly record struct Entry(int Dist, (int Col, int Row) Cell);

    private static readonly (int DCol, int Dr)[] Four = [(0, 1), (0, -1), (1, 0), (-1, 0)];
    private static readonly (int DCol, int Dr)[] Around =
        [(-1,-1), (0,-1), (1,-1), (-1,0), (1,0), (-1,1), (0,1), (1,1)];

    /// <summary>
    /// Добавляет к клеткам окрестности кристаллов: клетки перебираются по порядку строки и столбца,
    /// для каждой берётся первый кристалл среди её соседей и её самой, а соседи кристалла в пределах
    /// карты попадают в результат и в дальнейший перебор.
    /// </summary>
    public static IReadOnlyList<(int Col, int Row)> WithCrystalSquares(
        IReadOnlyList<(int Col, int Row)> cells,
        IReadOnlySet<(int Col, int Row)> crystals, int size)
    {
        ArgumentNullException.ThrowIfNull(cells);
        ArgumentNullException.ThrowIfNull(crystals);
        var result = new List<(int Col, int Row)>(cells);
        var seen = new HashSet<(int Col, int Row)>(cells);
        if (crystals.Count == 0 || cells.Count == 0) return result;
        var scan = new SortedSet<(int Row, int Col)>(cells.Select(c => (c.Row, c.Col)));
        var cell = scan.Min;
        while (true)
        {
            foreach (var (dcol, dr) in CrystalProbe)
            {
                var crystal = (cell.Col + dcol, cell.Row + dr);
                if (!crystals.Contains(crystal)) continue;
                foreach (var (ecol, er) in CrystalProbe)
                {
                    var next = (crystal.Item1 + ecol, crystal.Item2 + er);
                    if (next.Item1 < 0 || next.Item2 < 0 || next.Item1 >= size || next.Item2 >= size) continue;
                    // Cells added behind the current one reach the result but are never scanned,
                    // because the scan only moves forward.
                    scan.Add((next.Item2, next.Item1));
                    if (seen.Add(next)) result.Add(next);
                }
                // Only the first crystal in probe order counts, and the cell itself is probed
                // last.
                break;
            }
            var most = scan.Max;
            // Stop when the current cell is the largest. Cells added ahead of it extend the scan.
            if (cell.Row > most.Row || (cell.Row == most.Row && !(cell.Col < most.Col))) break;
            cell = scan.GetViewBetween((cell.Row, cell.Col + 1), most).Min;
        }
        return result;
    }

    /// <summary>
    /// Проверяет первый кристалл среди восьми соседей клетки: если рядом с ним есть кольцо,
    /// результат — принадлежит ли первое найденное кольцо другому источнику; иначе false.
    /// </summary>
    public static bool NearForeignRodCrystal(
        (int Col, int Row) cell, IReadOnlySet<(int Col, int Row)> crystals,
        IReadOnlyDictionary<(int Col, int Row), string> rods, string sourceId)
    {
        foreach (var (dcol, dr) in Around)
        {
            var crystal = (cell.Col + dcol, cell.Row + dr);
            if (!crystals.Contains(crystal)) continue;
            foreach (var (ecol, er) in Around)
                if (rods.TryGetValue((crystal.Item1 + ecol, crystal.Item2 + er), out var control))
                    return !control.Equals(sourceId, StringComparison.OrdinalIgnoreCase);
            // A first crystal with no rod beside it gives false, whatever later crystals hold.
            break;
        }
        return false;
    }

    /// <summary>Восемь соседей и сама клетка.</summary>
    private static readonly (int DCol, int Dr)[] CrystalProbe =
        [(-1,-1), (-1,0), (-1,1), (0,-1), (0,1), (1,-1), (1,0), (1,1), (0,0)];

    private static void Expand(List<Entry> heap, int size, (int Col, int Row) cell, int dist)
    {
        foreach (var (dcol, dr) in Four)
        {
            var (col, row) = (cell.Col + dcol, cell.Row + dr);
            if (col >= 0 && row >= 0 && col < size && row < size) Push(heap, new(dist + 1, (col, row)));
        }
    }

    /// <summary>Двоичная куча с минимумом по расстоянию.</summary>
    private static void Push(List<Entry> heap, Entry value)
    {
        heap.Add(value);
        var i = heap.Count - 1;
        while (i > 0)
        {
            var parent = (i - 1) / 2;
            if (value.Dist >= heap[parent].Dist) break;
            heap[i] = heap[parent];
            i = parent;
        }
        heap[i] = value;
    }

    private static Entry Pop(List<Entry> heap)
    {
        var min = heap[0];
        var last = heap[^1];
        var count = heap.Count - 1;
        var hole = 0;
        var child = 2;
        // The last element is left out here. It refills the hole once the hole reaches a leaf.
        while (child < count)
        {
            // Take the smaller child. On a tie, take the right one.
            if (heap[child - 1].Dist < heap[child].Dist) child--;
            heap[hole] = heap[child];
            hole = child;
            child = 2 * child + 2;
        }
        if (child == count) { heap[hole] = heap[child - 1]; hole = child - 1; }
        while (hole > 0)
        {
            var parent = (hole - 1) / 2;
            if (last.Dist >= heap[parent].Dist) break;
            heap[hole] = heap[parent];
            hole = parent;
        }
        heap[hole] = last;
        heap.RemoveAt(count);
        return min;
    }
}
