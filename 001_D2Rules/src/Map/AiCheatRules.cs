namespace D2.Rules.Map;

/// <summary>
/// AI cheat table: the resource and unit experience percentages, one per difficulty level.
/// </summary>
public sealed record AiCheatRules(
    IReadOnlyList<int> ResourcePercent,
    IReadOnlyList<int> UnitXpPercent)
{
    /// <summary>
    /// Indexed by the enum's integer value. Each list needs an entry for every level, or the lookup
    /// throws.
    /// </summary>
    public int Resource(Difficulty difficulty) => ResourcePercent[(int)difficulty];
    public int UnitXp(Difficulty difficulty) => UnitXpPercent[(int)difficulty];
}
