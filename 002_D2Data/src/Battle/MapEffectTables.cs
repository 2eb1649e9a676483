using D2.Rules.Magic;
using D2.Data.Magic;

namespace D2.Data.Battle;

/// The spell and item tables used for map effects, keyed by name.
public sealed record MapEffectTables(
    IReadOnlyDictionary<string, Spell> Spells,
    IReadOnlyDictionary<string, Item> Items)
{
    /// <summary>
    /// Both tables are read from the same globals directory.
    /// </summary>
    public static MapEffectTables Load(string globalsDir) =>
        new(SpellLoader.Load(globalsDir), ItemLoader.Load(globalsDir));
}
