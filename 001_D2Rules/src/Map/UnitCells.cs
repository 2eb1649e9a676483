using System.Collections.Generic;
using System.Linq;

namespace D2.Rules.Map;

/// <summary>
/// Клетки отряда (стека или стражи места): состав по порядку и шесть клеток, в каждой — id юнита
/// или "". Большой юнит стоит в паре клеток одной колонки (0-1, 2-3, 4-5) под одним id.
/// </summary>
public sealed record UnitCells(IReadOnlyList<string> Units, IReadOnlyList<string> Cells)
{
    /// <summary>Число клеток отряда.</summary>
    public const int Count = 6;

    /// <summary>
    /// Клетки по раскладке <paramref name="slots"/>: в каждой клетке — номер юнита в
    /// <paramref name="unitIds"/>, -1 — пусто. Недостающая клетка или номер вне состава — пусто.
    /// </summary>
    public static UnitCells Of(IReadOnlyList<string> unitIds, IReadOnlyList<int> slots)
    {
        ArgumentNullException.ThrowIfNull(unitIds);
        ArgumentNullException.ThrowIfNull(slots);
        var cells = new string[Count];
        for (var c = 0; c < Count; c++)
            cells[c] = c < slots.Count && slots[c] >= 0 && slots[c] < unitIds.Count ? unitIds[slots[c]] : "";
        return new UnitCells(unitIds, cells);
    }

    /// <summary>Занятые клетки; большой юнит считается дважды.</summary>
    public int Occupied => Cells.Count(c => c.Length > 0);

    /// <summary>Первая клетка с этим юнитом (без учёта регистра); -1 — юнита нет.</summary>
    public int PositionOf(string id)
    {
        for (var c = 0; c < Cells.Count; c++)
            if (Cells[c].Length > 0 && string.Equals(Cells[c], id, StringComparison.OrdinalIgnoreCase)) return c;
        return -1;
    }

    /// <summary>
    /// Раскладка, обратная <see cref="Of"/>: по клетке — номер её юнита в <see cref="Units"/>,
    /// -1 — пусто (или юнита нет в составе). Массив новый, его можно менять.
    /// </summary>
    public int[] Slots()
    {
        var slots = new int[Cells.Count];
        for (var c = 0; c < Cells.Count; c++)
        {
            slots[c] = -1;
            if (Cells[c].Length == 0) continue;
            for (var i = 0; i < Units.Count; i++)
                if (string.Equals(Units[i], Cells[c], StringComparison.OrdinalIgnoreCase)) { slots[c] = i; break; }
        }
        return slots;
    }
}
