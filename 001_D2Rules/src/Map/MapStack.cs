/*
 * Immutable record of one overworld stack's state: ownership, leader, position, movement points,
 * roster, inventory and standing orders. Its properties are init-only, so updates are made as
 * copies with `with` expressions, and required members must be set at construction.
 */
using System.Collections.Generic;

namespace D2.Rules.Map;

/// <summary>
/// A player's stack on the overworld.
/// </summary>
public sealed record MapStack
{
    public required string Id { get; init; }
    public required string Owner { get; init; }
    public required string Subrace { get; init; }
    public required string LeaderId { get; init; }
    public bool LeaderAlive { get; init; } = true;
    public int X { get; init; }
    public int Y { get; init; }
    public int Move { get; init; }
    /// <summary>Site id when inside a reinforcement site; null out.</summary>
    public required string Inside { get; init; }
    /// <summary>Non-leaders in battle order.</summary>
    public required IReadOnlyList<string> UnitIds { get; init; }
    public required IReadOnlyList<int> Slots { get; init; }
    /// <summary>
    /// When omitted, the collections and strings below default to empty rather than null.
    /// </summary>
    public IReadOnlyList<string> Items { get; init; } = [];
    public string TemplateId { get; init; } = "";
    public IReadOnlyList<string> Equipment { get; init; } = [];
    public int Order { get; init; }
    public string OrderTarget { get; init; } = "";
    public int AiOrder { get; init; }
    public string AiOrderTarget { get; init; } = "";
    public bool AiIgnore { get; init; }
    public int UpgradeCount { get; init; }
    public int BattlesWon { get; init; }
    public int CreationLevel { get; init; } = 1;
    public int AiPriority { get; init; } = 3;
}
