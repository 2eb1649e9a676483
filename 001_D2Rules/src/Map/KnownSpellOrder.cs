/*
 * Sorts spell ids by a key taken from fixed positions in a ten-character id, then by the id itself
 * ignoring case. Ids that are null, not ten characters long, start with an unknown family letter
 * or hold non-hex digits all get the same key, which sorts after every valid id.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace D2.Rules.Map;

public static class KnownSpellOrder
{
    /// <summary>
    /// Порядок заклинаний: семейство (G, C, S, E), школа, буквы, уровень, затем id без
    /// учёта регистра. Некорректные id идут в конец.
    /// </summary>
    public static IReadOnlyList<string> Sort(IReadOnlyList<string> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        var list = new List<string>();
        // Ties on the key, including all bad ids, fall back to a case-insensitive ordinal
        // comparison of the id.
        list.AddRange(ids.OrderBy(Key).ThenBy(id => id, System.StringComparer.OrdinalIgnoreCase));
        return list.AsReadOnly();
    }

    private static (int Bad, int Family, int School, int Level, int Name) Key(string id)
    {
        if (id is null || id.Length != 10) return (1, 0, 0, 0, 0);
        // The family is the letter's index in "GCSE", so G sorts first and E last; lower-case
        // letters are accepted.
        var family = "GCSE".IndexOf(char.ToUpperInvariant(id[0]), System.StringComparison.Ordinal);
        // Characters 1-3 and 6-9 must parse as hex, or the id is treated as bad.
        if (family < 0 || !int.TryParse(id.AsSpan(1, 3), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var school)
            || !int.TryParse(id.AsSpan(6, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var level))
        {
            return (1, 0, 0, 0, 0);
        }
        // Characters 4 and 5 combine into one number, with the first weighted by 256, so "AB"
        // gives 65*256+66 = 16706. The hex number in characters 6-9 decides order only after that.
        return (0, family, school, char.ToUpperInvariant(id[4]) * 256 + char.ToUpperInvariant(id[5]), level);
    }

}
