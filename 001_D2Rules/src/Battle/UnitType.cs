namespace D2.Rules.Battle;

/// <summary>
/// A unit's static archetype. Pure descriptive data; no behavior.
/// </summary>
/// <param name="Id">The unit type identifier.</param>
/// <param name="Level">The unit's level.</param>
/// <param name="HitPoints">Base hit points.</param>
/// <param name="Armor">Base armor.</param>
/// <param name="ImmunitiesBySource">Source-channel immunity grants; empty when none.</param>
/// <param name="ImmunitiesByClass">Class-channel immunity grants; empty when none.</param>
public sealed record UnitType(
    string Id,
    int Level,
    int HitPoints,
    int Armor,
    string AttackId,
    string Attack2Id,
    bool AttackTwice,
    bool SizeSmall,
    int XpKilled,
    int XpNext,
    System.Collections.Generic.IReadOnlyList<D2.Rules.Units.ImmunityGrant>? ImmunitiesBySource = null,
    System.Collections.Generic.IReadOnlyList<D2.Rules.Units.ImmunityGrant>? ImmunitiesByClass = null,
    string PrevId = "")
{
    /// <summary>
    /// Re-declared so each positional value gets an init accessor. GlobalId reads Id whenever no
    /// GlobalId was set, so a `with { Id = ... }` copy also changes its GlobalId in that case.
    /// Record equality compares the immunity lists by reference, so equal contents in separate list
    /// instances make two types unequal.
    /// </summary>
    public string Id { get; init; } = Id;
    public int Level { get; init; } = Level;
    public int HitPoints { get; init; } = HitPoints;
    public int Armor { get; init; } = Armor;
    // Attack ids resolve through the attack registry. Empty when the source
    // row has no attack in that slot.
    public string AttackId { get; init; } = AttackId;
    public string Attack2Id { get; init; } = Attack2Id;

    /// <summary>Whether the unit attacks twice.</summary>
    public bool AttackTwice { get; init; } = AttackTwice;

    /// <summary>Whether the unit is small.</summary>
    public bool SizeSmall { get; init; } = SizeSmall;

    /// <summary>Per-kill XP award.</summary>
    public int XpKilled { get; init; } = XpKilled;

    /// <summary>The next-level (promotion) cost.</summary>
    public int XpNext { get; init; } = XpNext;

    /// <summary>Source-channel immunity grants. Empty when none are given.</summary>
    public System.Collections.Generic.IReadOnlyList<D2.Rules.Units.ImmunityGrant> ImmunitiesBySource { get; init; }
        = ImmunitiesBySource ?? System.Array.Empty<D2.Rules.Units.ImmunityGrant>();

    /// <summary>Class-channel immunity grants. Empty when none are given.</summary>
    public System.Collections.Generic.IReadOnlyList<D2.Rules.Units.ImmunityGrant> ImmunitiesByClass { get; init; }
        = ImmunitiesByClass ?? System.Array.Empty<D2.Rules.Units.ImmunityGrant>();

    /// <summary>The upgrade target in the obsolescence chain; "" for none.</summary>
    public string PrevId { get; init; } = PrevId;

    // Falls back to the typed Id when no explicit GlobalId is supplied.
    private readonly string _globalId = "";

    /// <summary>Globally unique alias for a unit, used to address all variants
    /// of a unit as one stable item.</summary>
    public string GlobalId { get => _globalId.Length > 0 ? _globalId : Id; init => _globalId = value; }

    /// <summary>Unit category (see <see cref="UnitCategory"/>).</summary>
    public int Category { get; init; }

    /// <summary>Branch / type-within-category.</summary>
    public int Branch { get; init; }

    /// <summary>True for leader entries.</summary>
    public bool IsLeader { get; init; }
}

/// <summary>
/// Unit category values.
///
///   Soldier          = 0  (regular combat unit)
///   Noble            = 1
///   Leader           = 2
///   Summon           = 4
///   Illusion         = 5
///   Guardian         = 8
/// </summary>
public static class UnitCategory
{
    /// <summary>
    /// Category defaults to 0, so a UnitType built without a Category counts as a Soldier.
    /// </summary>
    public const int Soldier  = 0;
    public const int Noble    = 1;
    public const int Leader   = 2;
    /// <summary>
    /// IsSummonImpl tests exactly this value and Illusion, so renumbering either changes which
    /// units count as summons. Values 3, 6 and 7 have no name here.
    /// </summary>
    public const int Summon   = 4;
    public const int Illusion = 5;
    /// <summary>
    /// Guardian is not in the summon set, so IsSummonImpl(8) is false.
    /// </summary>
    public const int Guardian = 8;

    /// <summary>True for Category in {Summon = 4, Illusion = 5}.</summary>
    public static bool IsSummonImpl(int? category)
        => category is not null && category.Value is Summon or Illusion;
}

public sealed record BattleSide()
{
    public bool Known { get; init; }
    public bool IsHuman { get; init; }
    public bool PlayableRace { get; init; }
    public bool IsStack { get; init; }
    /// <summary>
    /// An unset side gets Order = Attack, while AiOrder defaults to None and OrderTarget to "".
    /// </summary>
    public StackOrder Order { get; init; } = StackOrder.AttackStack;
    public string OrderTarget { get; init; } = "";
    public StackOrder AiOrder { get; init; } = StackOrder.None;
    public int Movement { get; init; }
}
