using D2.Rules.Battle;
using D2.Rules.Map;

namespace D2.Data.Play;

internal static class GeneratedImpls
{
    /// <summary>Records the generated higher-tier type of every unit on the map whose level is
    /// above its base type's level. Only rules that carry a unit generator record any.</summary>
    public static void Observe(ISet<string> created, MapState map, GameBook book)
    {
        foreach (var unit in map.Units.Values) Add(created, unit.TypeId, unit.Level, book);
    }

    public static void Add(ISet<string> created, string typeId, int level, GameBook book)
    {
        if (book.Rules.Generator is { } generator && book.Rules.Units.TryGetValue(typeId, out var type)
            && level > type.Level && generator.GeneratedId(typeId, level) is { Length: > 0 } id) created.Add(id);
    }

    public static void AddUpTo(ISet<string> created, MapUnit before, MapUnit after, GameBook book)
    {
        // Same type: only the levels gained, e.g. 3 to 5 records 4 and 5. A changed type checks
        // every level from 1, and Add skips those at or below the base.
        var from = after.TypeId.Equals(before.TypeId, StringComparison.OrdinalIgnoreCase)
            ? before.Level + 1 : 1;
        for (var level = from; level <= after.Level; level++) Add(created, after.TypeId, level, book);
    }

    /// <summary>Whether the generated type one level above <paramref name="level"/> has already
    /// been recorded. A level at or past a positive <paramref name="maxLeader"/> cap, or rules
    /// without a generator, answer false.</summary>
    public static bool NextTierCreated(ISet<string> created, string typeId, int level, int maxLeader, GameBook book)
        => (maxLeader <= 0 || level < maxLeader)
            && book.Rules.Generator is { } generator && generator.GeneratedId(typeId, level + 1) is { Length: > 0 } id
            && created.Contains(id);
}
