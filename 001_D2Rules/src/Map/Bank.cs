/*
 * Turns a treasury string into six currency amounts and adds or subtracts treasuries field by
 * field. Parse walks each colon-separated part, reads the number after the first letter, and
 * stores it under that letter's currency. For example, "g100:r5" gives Gold 100 and Infernal 5,
 * with every other currency 0.
 */
namespace D2.Rules.Map;

/// <summary>
/// Казна по валютам. В строке казны части разделены <c>:</c>; каждая часть — буква валюты
/// (<c>g</c>, <c>r</c>, <c>y</c>, <c>e</c>, <c>w</c>, <c>b</c>) и число.
/// </summary>
public sealed record Bank(long Gold, long Infernal, long Life, long Death, long Runic, long Grove)
{
    /// <summary>Пустая казна.</summary>
    public static readonly Bank Zero = new(0, 0, 0, 0, 0, 0);

    /// <summary>Разбирает строку казны; отсутствующие валюты — нули.</summary>
    public static Bank Parse(string s)
    {
        long gold = 0, infernal = 0, life = 0, death = 0, runic = 0, grove = 0;
        // Empty parts are skipped, so "g5::r2" is accepted. If a letter repeats, the later value
        // wins: "g10:g5" gives Gold 5.
        foreach (var raw in s.Split(':', StringSplitOptions.RemoveEmptyEntries))
        {
            var part = raw.Trim();
            // A part left with only its letter after trimming, such as "g", is rejected here.
            if (part.Length < 2) throw new FormatException($"пустая часть казны в \"{s}\"");
            if (!long.TryParse(part.AsSpan(1), out var value))
                throw new FormatException($"нечисловая величина в \"{part}\" (казна \"{s}\")");
            // The letter is matched case-insensitively, so "G100" still counts as gold.
            switch (char.ToLowerInvariant(part[0]))
            {
                case 'g': gold = value; break;
                case 'r': infernal = value; break;
                case 'y': life = value; break;
                case 'e': death = value; break;
                case 'w': runic = value; break;
                case 'b': grove = value; break;
                default: throw new FormatException($"неизвестная валюта '{part[0]}' в \"{s}\"");
            }
        }
        return new Bank(gold, infernal, life, death, runic, grove);
    }

    public static Bank operator +(Bank a, Bank b) => new(
        a.Gold + b.Gold, a.Infernal + b.Infernal, a.Life + b.Life, a.Death + b.Death, a.Runic + b.Runic, a.Grove + b.Grove);
    /// <summary>
    /// Each currency is subtracted separately with no clamping, so a result can go below zero.
    /// </summary>
    public static Bank operator -(Bank a, Bank b) => new(
        a.Gold - b.Gold, a.Infernal - b.Infernal, a.Life - b.Life, a.Death - b.Death, a.Runic - b.Runic, a.Grove - b.Grove);
}
