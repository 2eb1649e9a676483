namespace D2.Rules.Map;

/// <summary>
/// Pairs one event with one player; an UnfogEffect keeps a list of these in its Entries.
/// </summary>
public sealed record UnfogEntry(string EventId, string PlayerId);

/// <summary>
/// Effect that reduces fog of war level by a specified value at a location
/// for a specified player.
/// </summary>
/// <param name="LocationId">The identifier of the target location.</param>
/// <param name="Enable">Enable unfog.</param>
/// <param name="Value">The value to decrease the fog level by.</param>
/// <param name="Entries">The event and player entries of the effect.</param>
public sealed record UnfogEffect(string LocationId, bool Enable, int Value, IReadOnlyList<UnfogEntry> Entries)
    : EventEffect(13, "L_UNFOG");
