using System.Collections.Generic;
using System.Linq;

namespace D2.Rules.Map;

public static class GroupArrange
{
    /// <summary>Парная ячейка той же колонки — вторая половина места большого юнита.</summary>
    public static int Pair(int cell) => cell % 2 == 0 ? cell + 1 : cell - 1;

    public static bool IsFront(int cell) => cell is 0 or 2 or 4;

    /// <summary>Фронтовая ячейка той же колонки.</summary>
    public static int ColumnFront(int cell) => IsFront(cell) ? cell : cell - 1;

    /// <summary>
    /// Сортировка вставкой по убыванию очков; при равных очках пришедший позже встаёт раньше.
    /// </summary>
    public static List<ArrangeUnit> Sorted(IEnumerable<ArrangeUnit> inGroupOrder)
    {
        ArgumentNullException.ThrowIfNull(inGroupOrder);
        var list = new List<ArrangeUnit>();
        foreach (var u in inGroupOrder)
        {
            // Inserting before the first element whose score is not greater than the newcomer's
            // keeps the list descending. For example, 5a, 3, 5b becomes 5b, 5a, 3.
            var at = list.FindIndex(e => !(e.Score > u.Score));
            list.Insert(at < 0 ? list.Count : at, u);
        }
        return list;
    }

    /// <summary>
    /// Поднимает первый после головы очереди юнит, подходящий под match, в начало:
    /// его очки становятся на единицу больше очков головы. Если такого нет — false.
    /// </summary>
    public static bool ToFront(List<ArrangeUnit> list, Func<ArrangeUnit, bool> match)
    {
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(match);
        // The head is skipped, so a matching head does not count and a later match is raised
        // instead. A list of fewer than two is never changed.
        int index = list.Count < 2 ? -1 : list.FindIndex(1, u => match(u));
        if (index < 0) return false;
        // Head score plus one beats every score only if the list is already sorted descending, and
        // then the raised unit becomes the new head. The stable sort keeps the others in their
        // order.
        list[index] = list[index] with { Score = list[0].Score + 1 };
        var bySkill = list.OrderByDescending(u => u.Score).ToList();
        list.Clear();
        list.AddRange(bySkill);
        return true;
    }

    /// <summary>
    /// Очередь юнитов: вперёд поднимается боец ближнего боя, если его нет — большой юнит;
    /// затем лучник; затем, в зависимости от assistOrDefend, юнит ближнего радиуса или маг.
    /// </summary>
    public static List<ArrangeUnit> Queue(IEnumerable<ArrangeUnit> inGroupOrder, bool assistOrDefend)
    {
        var list = Sorted(inGroupOrder);
        // Each raise puts its unit ahead of the one raised before it. When all are found, the
        // final order begins with the short-ranged or caster unit, then the archer, then the melee
        // or big unit.
        if (!ToFront(list, u => u.Line is ArrangeLine.Melee)) ToFront(list, u => u.Line is ArrangeLine.Big);
        ToFront(list, u => u.Role is ArrangeRole.Archer);
        ToFront(list, u => u.Role == (assistOrDefend ? ArrangeRole.ShortRanged : ArrangeRole.Caster));
        return list;
    }

    public static readonly IReadOnlyList<int> Front = [0, 2, 4];
    public static readonly IReadOnlyList<int> Back = [1, 3, 5];

    /// <summary>
    /// Расстановка отряда. Возвращает массив из шести позиций: id юнита или "".
    /// Большие юниты занимают пару ячеек, бойцы ближнего боя — передний ряд,
    /// остальные — задний, при нехватке места — передний.
    /// </summary>
    public static string[] Layout(IEnumerable<ArrangeUnit> inGroupOrder, bool center)
    {
        var ordered = Sorted(inGroupOrder);
        var cells = Enumerable.Repeat("", 6).ToArray();
        // Big units are placed first, while every column is still free. A big unit that finds no
        // free column is dropped from the layout.
        foreach (var u in ordered.Where(u => u.Line is ArrangeLine.Big).ToList())
        {
            var c = First(cells, u, Front);
            if (c >= 0) Place(cells, u, c);
            ordered.Remove(u);
        }
        foreach (var u in ordered.Where(u => u.Line is ArrangeLine.Melee).ToList())
        {
            var c = First(cells, u, Front);
            // A melee unit with no free front cell stays in the list and is tried in the back row
            // below.
            if (c < 0) continue;
            Place(cells, u, c);
            ordered.Remove(u);
        }
        // The remaining units prefer the back row. A unit that fits nowhere is left out, so the
        // result can hold fewer units than were given.
        foreach (var u in ordered)
        {
            var c = First(cells, u, Back);
            if (c < 0) c = First(cells, u, Front);
            if (c >= 0) Place(cells, u, c);
        }
        if (center) Center(cells);
        return cells;
    }

    /// <summary>
    /// Помещается ли юнит в ячейку: большой — только во фронтовую ячейку со свободной парой.
    /// </summary>
    public static bool Fits(IReadOnlyList<string> cells, bool big, int cell)
    {
        ArgumentNullException.ThrowIfNull(cells);
        return big ? cells[Pair(cell)].Length == 0 && IsFront(cell) && cells[cell].Length == 0 : cells[cell].Length == 0;
    }

    /// <summary>
    /// Центрирует юнитов в каждом ряду: один — в середину, два — по краям.
    /// </summary>
    public static void Center(string[] cells)
    {
        ArgumentNullException.ThrowIfNull(cells);
        Row(cells, Front, 2);
        Row(cells, Back, 3);
    }

    private static void Row(string[] cells, IReadOnlyList<int> row, int middle)
    {
        // A big front unit also occupies its back cell, so it counts in both rows. Move carries
        // both halves.
        var occupied = row.Where(c => cells[c].Length > 0).ToList();
        if (occupied.Count == 1) { if (occupied[0] != middle) Move(cells, occupied[0], middle); return; }
        if (occupied.Count != 2) return;
        // Two units are sent to the row's edges, row[0] and row[0]+4: cells 0 and 4 in front, 1
        // and 5 behind. With zero or three units the row is left as is.
        int target = row[0];
        foreach (var from in row)
        {
            if (cells[from].Length == 0) continue;
            if (from != target) Move(cells, from, target);
            target += 4;
            if (target >= 6) break;
        }
    }

    private static void Move(string[] cells, int from, int to)
    {
        // A unit whose paired cell holds the same id is big, so its other half is swapped too and
        // the column stays whole.
        var big = cells[from].Length > 0 && cells[Pair(from)] == cells[from];
        (cells[from], cells[to]) = (cells[to], cells[from]);
        if (!big) return;
        (cells[Pair(from)], cells[Pair(to)]) = (cells[Pair(to)], cells[Pair(from)]);
    }

    private static int First(string[] cells, ArrangeUnit u, IReadOnlyList<int> row)
    {
        foreach (var cell in row) if (Fits(cells, u.Big, cell)) return cell;
        return -1;
    }

    private static void Place(string[] cells, ArrangeUnit u, int cell)
    {
        cells[cell] = u.Id;
        if (u.Big) cells[Pair(cell)] = u.Id;
    }

    /// <summary>
    /// Обмен содержимым ячеек двух отрядов; большой юнит переносится вместе со своей парой.
    /// Возвращает новые отряды и списки ушедших и пришедших юнитов; null — если исходная ячейка пуста.
    /// </summary>
    public static (UnitCells From, UnitCells To, IReadOnlyList<string> LeftMy, IReadOnlyList<string> CameMine)? Swap(
        UnitCells from, int fromPos, UnitCells to, int toPos)
    {
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(to);
        var moved = from.Cells[fromPos];
        var occupant = to.Cells[toPos];
        if (moved.Length == 0) return null;
        bool big = IsBig(from, moved) || (occupant.Length > 0 && IsBig(to, occupant));
        // If either unit is big, both positions snap to their column's front cell and the whole
        // column is exchanged, so a small unit sharing that column moves too.
        if (big) { fromPos = ColumnFront(fromPos); toPos = ColumnFront(toPos); }
        var fromCellsUsed = big ? new[] { fromPos, Pair(fromPos) } : new[] { fromPos };
        var toCellsUsed = big ? new[] { toPos, Pair(toPos) } : new[] { toPos };
        // These are copies, so the input groups are not modified.
        var fromCells = from.Cells.ToArray();
        var toCells = to.Cells.ToArray();
        // Ids are deduplicated ignoring case, so a big unit appears once in each list.
        var left = fromCellsUsed.Select(c => fromCells[c]).Where(id => id.Length > 0).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
        var came = toCellsUsed.Select(c => toCells[c]).Where(id => id.Length > 0).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
        for (int i = 0; i < fromCellsUsed.Length; i++)
        {
            (fromCells[fromCellsUsed[i]], toCells[toCellsUsed[i]]) = (toCells[toCellsUsed[i]], fromCells[fromCellsUsed[i]]);
        }
        // Units that stay keep their order, and arrivals are appended after them.
        var belowOld = from.Units.Where(id => !left.Contains(id, System.StringComparer.OrdinalIgnoreCase)).ToList();
        var belowNew = to.Units.Where(id => !came.Contains(id, System.StringComparer.OrdinalIgnoreCase)).ToList();
        return (new UnitCells(belowOld.Concat(came).ToList(), fromCells), new UnitCells(belowNew.Concat(left).ToList(), toCells), left, came);
    }

    private static bool IsBig(UnitCells g, string id)
    {
        var pos = g.PositionOf(id);
        return pos >= 0 && string.Equals(g.Cells[Pair(pos)], id, System.StringComparison.OrdinalIgnoreCase);
    }
}
