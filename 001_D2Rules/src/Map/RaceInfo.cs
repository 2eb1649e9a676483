namespace D2.Rules.Map;

/// <summary>One race: its flow and the soldier/leader table of the race (var.rac).</summary>
public sealed record RaceInfo(
    string Id,
    Bank Income,
    int Scout,
    int RegenHeal,
    string ProtectionId,
    int RaceType,
    bool Playable)
{
    /// <summary>
    /// Both lists default to empty, so a race without a table yields no units.
    /// </summary>
    public IReadOnlyList<string> Soldiers { get; init; } = [];
    public IReadOnlyList<string> Leaders { get; init; } = [];
}
