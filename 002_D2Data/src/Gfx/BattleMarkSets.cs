using D2.Data.Play;
using D2.Rules.Magic;

/// <summary>
/// The modifier ids that mark units in battle: those granted by
/// readings, by curses and by potions.
/// </summary>
namespace D2.Data.Gfx;

/// <param name="SpellBoost">Modifier ids a reading grants.</param>
/// <param name="SpellLower">Modifier ids a curse grants.</param>
/// <param name="Potion">Modifier ids a potion item grants.</param>
public sealed record BattleMarkSets(
    IReadOnlySet<string> SpellBoost,
    IReadOnlySet<string> SpellLower,
    IReadOnlySet<string> Potion)
{
    /// <summary>Ids are compared ignoring case; empty ids are dropped,
    /// as they would otherwise match everything.</summary>
    internal static HashSet<string> Set(IEnumerable<string> ids)
        => ids.Where(m => m.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One shared instance whose three sets are all empty, so no id matches any of them.
    /// </summary>
    public static readonly BattleMarkSets None = new(
        new HashSet<string>(), new HashSet<string>(), new HashSet<string>());

    // The book's sorted catalogue lists once, not per caster per read.
    private static (object Book, BattleMarkSets Sets)? _last;

    /// <summary>
    /// The result for the last book passed in is cached. Repeated calls with that book reuse the
    /// same sets without scanning the catalogue again.
    /// </summary>
    public static BattleMarkSets Of(GameBook book)
    {
        ArgumentNullException.ThrowIfNull(book);
        // Book is typed as object, so == compares references. Only the very same book instance
        // hits the cache; an equal but separate book rebuilds the sets.
        if (_last is { } hit && hit.Book == book) return hit.Sets;
        BattleMarkSets sets = new(
            Set(book.Spells.Values
                .Where(s => s.Category == SpellCategory.Boost)
                .Select(s => s.ModifierId)),
            Set(book.Spells.Values
                .Where(s => s.Category == SpellCategory.Lower)
                .Select(s => s.ModifierId)),
            Set(book.Items.Values
                .Where(i => i.Category == ItemCategory.PotionBoost)
                .Select(i => i.PotionModifierId)));
        _last = (book, sets);
        return sets;
    }
}
