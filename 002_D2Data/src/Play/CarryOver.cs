using D2.Rules.Map;

namespace D2.Data.Play;

/// <summary>
/// Record equality compares ItemTypes by reference, not by content.
/// </summary>
public sealed record CarryOver
{
    public MapUnit? Hero { get; init; }

    /// <summary>
    /// Starts empty rather than null when not set.
    /// </summary>
    public string HeroName { get; init; } = "";

    public int UpgradeCount { get; init; }

    public int BattlesWon { get; init; }

    /// <summary>The largest item line the original carry-over supports (<c>D2-PRE11.ASM:1551</c>).</summary>
    public const int MaxItems = 5;

    /// <summary>Item-type letters, order preserved; <c>SAVHERO.ASM</c> caps them at five.</summary>
    public IReadOnlyList<string> ItemTypes { get; init; } = [];
}
