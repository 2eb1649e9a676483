/*
 * Immutable record holding one leader's carried-over stats, attacks, immunities, wards, abilities,
 * modifiers and equipment. Name, UnitType and Attack are required and must be set in the object
 * initializer; every other member defaults to zero, false, an empty string or an empty list.
 */
namespace D2.Data.Leaders;

/// <summary>Герой, вынесенный из предыдущего сценария кампании.</summary>
public sealed record ExportedLeader
{
    public required string Name { get; init; }

    public int Race { get; init; }

    public required string UnitType { get; init; }

    public int Level { get; init; }

    public int Leadership { get; init; }

    public int Xp { get; init; }

    public int XpNext { get; init; }

    public int BattlesWon { get; init; }

    public int HitPoints { get; init; }

    public int Armor { get; init; }

    public required LeaderAttack Attack { get; init; }

    /// <summary>
    /// Defaults to an empty string rather than null, so a leader without a second attack simply
    /// leaves Attack2 and Attack2Name empty.
    /// </summary>
    public string Attack2 { get; init; } = "";

    public string Attack2Name { get; init; } = "";

    public int Attack2Power { get; init; }

    public bool AttacksTwice { get; init; }

    public int Move { get; init; }

    public int Scout { get; init; }

    public int Negotiate { get; init; }

    public bool TerrainBonus { get; init; }

    /// <summary>
    /// The id lists default to empty collections, so readers can iterate them without null checks
    /// when a field is omitted.
    /// </summary>
    public IReadOnlyList<int> ImmuneSources { get; init; } = [];

    public IReadOnlyList<int> ImmuneClasses { get; init; } = [];

    public IReadOnlyList<int> WardSources { get; init; } = [];

    public IReadOnlyList<int> WardClasses { get; init; } = [];

    public IReadOnlyList<int> Abilities { get; init; } = [];

    public IReadOnlyList<string> Modifiers { get; init; } = [];

    public IReadOnlyList<LeaderItem> Equipment { get; init; } = [];

    public int UpgradeCount { get; init; }
}
