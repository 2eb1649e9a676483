using System;
using System.Collections.Generic;
using System.Linq;
using D2.Rules.Map;

namespace D2.Data.Map;

/// <summary>
/// The leaders the NEXT button cycles over: the player's stacks ordered by id,
/// those inside a rioting town left out.
/// </summary>
public static class NextLeaderRule
{
    public static IReadOnlyList<MapStack> Of(MapState map, Func<MapStack, bool> owned)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(owned);

        // Ordinal ordering of ids keeps the cycle the same under every culture; for example "S10"
        // sorts before "S2".
        return map.Stacks.Values
            .Where(s => owned(s) && !InRiot(map, s))
            .OrderBy(s => s.Id, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// An empty Inside means the stack is in the open. Only a town site counts, and its id is
    /// matched case-insensitively.
    /// </summary>
    static bool InRiot(MapState map, MapStack stack) =>
        stack.Inside.Length > 0
        && map.Sites.FirstOrDefault(s => s.Id.Equals(stack.Inside, StringComparison.OrdinalIgnoreCase)) is { Kind: SiteKind.Village } town
        && Fortifications.Rioting(town.RiotTurn);
}
