/*
 * Holds the map facts that a thief action's site rejections read, as an immutable record whose
 * only required value is Kind. Every other property is init-only and stays false or zero unless an
 * object initializer sets it, so omitted facts read as absent.
 */
namespace D2.Rules.Map;

/// <summary>
/// The facts a thief action's site rejections need, gathered from the map.
/// </summary>
public sealed record ThiefTargetState( ThiefTargetKind Kind )
{
    public bool OwnerPlayable { get; init; }

    public bool OwnerSpied { get; init; }
    public bool OwnerAllied { get; init; }

    public bool HasUnitAboveOneHp { get; init; }

    public bool HasLeader { get; init; }

    public int UnitCount { get; init; }
    public int ItemCount { get; init; }

    public bool RiotPossible { get; init; }

    public bool Rioting { get; init; }

    public bool HasVisitor { get; init; }
    public bool IsVillage { get; init; }
    public bool HasSpellToSteal { get; init; }

    public int BribeCost { get; init; }

    public bool RuinVisited { get; init; }
    public bool Stocked { get; init; }
}
