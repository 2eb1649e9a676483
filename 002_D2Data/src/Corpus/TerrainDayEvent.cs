/*
 * Holds one player's map change for a turn and unpacks its cells from a compact string. ParseCells
 * splits the text into rows on ';'. Each row is 'y:' followed by comma-separated columns, where a
 * column is a single x or an inclusive range lo-hi. Every (x, y) pair goes into one set.
 */
using System;
using System.Collections.Generic;

namespace D2.Data.Corpus;

/// <summary>
/// Дельта карты игрока за ход turn: раса, местность, размер, число своих клеток и сами клетки.
/// Клетки распаковываются из строки через <see cref="ParseCells"/>.
/// </summary>
public sealed record TerrainDayEvent(
    long Seq,
    long Tid,

    string Player, long Turn, long Race, long Terrain, long Size, long Owned,

    IReadOnlySet<(int X, int Y)> Cells) : CorpusEvent(Seq, Tid)
{
    /// <summary>Распаковка ParseCells: 'y:xlo-xhi,...;y:...', колонка — одиночная или отрезком.
    /// Повторы клеток объединяются множеством; нечисловое — FormatException.</summary>
    public static IReadOnlySet<(int X, int Y)> ParseCells(string rle)
    {
        var cells = new HashSet<(int X, int Y)>();
        // Because empty entries are dropped, an empty string or stray ';' yields no rows, and
        // empty input returns an empty set.
        foreach (var row in rle.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var colon = row.IndexOf(':');
            // A result of zero or less rejects both a row with no ':' and one with nothing before
            // it.
            if (colon <= 0)
                throw new FormatException($"нет ':' в строке клеток \"{row}\" (все клетки: \"{rle}\")");
            if (!int.TryParse(row.AsSpan(0, colon), out var y))
                throw new FormatException($"нечисловая строка карты в \"{row}\"");
            foreach (var seg in row[(colon + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var dash = seg.IndexOf('-');
                if (dash < 0)
                {
                    if (!int.TryParse(seg, out var x))
                        throw new FormatException($"нечисловая колонка \"{seg}\" в строке \"{row}\"");
                    cells.Add((x, y));
                    continue;
                }
                // The text on each side of the first '-' must parse, so "2-" or "a-5" throws.
                if (!int.TryParse(seg.AsSpan(0, dash), out var lo)
                    || !int.TryParse(seg.AsSpan(dash + 1), out var hi))
                    throw new FormatException($"нечисловой отрезок \"{seg}\" в строке \"{row}\"");
                if (hi < lo)
                    throw new FormatException($"отрезок \"{seg}\" идёт назад (строка \"{row}\")");
                // The bounds are inclusive: "4:2-4" adds (2,4), (3,4) and (4,4), and "7-7" adds a
                // single cell.
                for (var x = lo; x <= hi; x++) cells.Add((x, y));
            }
        }
        return cells;
    }
}
