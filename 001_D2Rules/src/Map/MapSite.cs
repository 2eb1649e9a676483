using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace D2.Rules.Map;

/// <summary>A point on the overworld map: a lair, node, landmark, dungeon, tower,
/// dwelling, or ruin. X/Y are overworld grid coordinates.
/// Nodes carry the power source kind in <see cref="RawKind"/>.</summary>
public sealed record MapSite
{
    /// <summary>Stable identifier from the catalog (e.g. the lair kind id).</summary>
    public required string Id { get; init; }

    /// <summary>Coarse category used for AI and display.</summary>
    public required SiteKind Kind { get; init; }

    /// <summary>The catalog's own kind string, verbatim.</summary>
    public required string RawKind { get; init; }

    /// <summary>Overworld grid column.</summary>
    public int X { get; init; }

    /// <summary>Overworld grid row.</summary>
    public int Y { get; init; }

    /// <summary>
    /// Defaults to empty rather than null, so a site built or read from JSON without a name still
    /// yields a usable string. An empty name cannot be told apart from one that was never set.
    /// </summary>
    public string Name { get; init; } = "";

    /// <summary>
    /// Like Name, this is empty rather than null when no description is given.
    /// </summary>
    public string Description { get; init; } = "";

    /// <summary>Who holds the site; empty when nobody does.</summary>
    public string Owner { get; init; } = "";

    /// <summary>Gold in the site's treasury.</summary>
    public Bank Cash { get; init; } = Bank.Zero;

    /// <summary>The artifact within, if any; empty when there is none.</summary>
    public string ItemId { get; init; } = "";

    /// <summary>The first player to overrun this site; empty when none has.</summary>
    public string LooterId { get; init; } = "";

    /// <summary>Artifact catalog ids found in this site's remains.</summary>
    public IReadOnlyList<string> Items { get; init; } = Array.Empty<string>();

    /// <summary>Unit catalog ids left to guard this site.</summary>
    public IReadOnlyList<string> Guards { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Defaults to an empty array rather than null. Record equality compares this and the other
    /// lists by reference, not by content, so two sites holding equal slot values in separate lists
    /// are not equal.
    /// </summary>
    public IReadOnlyList<int> GuardSlots { get; init; } = Array.Empty<int>();

    /// <summary>The site's resource amount; 0 when the site has none.</summary>
    public int Resource { get; init; }

    /// <summary>The hero who holds the site; empty when unvisited.</summary>
    public string VisitorId { get; init; } = "";

    /// <summary>The site has been searched out.</summary>
    public bool Gone { get; init; }

    /// <summary>The unit stack that holds this site; empty when none does.</summary>
    public string StackId { get; init; } = "";

    /// <summary>A dwelling's race; empty until it is fixed.</summary>
    public string Subrace { get; init; } = "";

    /// <summary>The settlement's size, if it has one.</summary>
    public int? Size { get; init; }

    /// <summary>The game turn a settlement last grew on, if it has.</summary>
    public int? GrowthTurn { get; init; }

    /// <summary>The game turn of a settlement's most recent disturbance, if it has one.</summary>
    public int? RiotTurn { get; init; }

    /// <summary>The out-of-combat healing a dwelling grants; null for everyone else.</summary>
    public int? RegenBonus { get; init; }

    /// <summary>Where a dwelling's defenders may be raised; empty elsewhere.</summary>
    public string ProtectBonus { get; init; } = "";

    /// <summary>A dwelling's own morale; null for everyone else.</summary>
    public int? Morale { get; init; }

    /// <summary>The players who have had this site before.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public IReadOnlyList<int>? PreviousOwners { get; init; }

    /// <summary>The hero ids whose stacks are there at the moment.</summary>
    public IReadOnlyList<string> Visitors { get; init; } = Array.Empty<string>();

    /// <summary>A merchant's goods.</summary>
    public IReadOnlyList<MerchantStock> Stock { get; init; } = Array.Empty<MerchantStock>();

    /// <summary>What a merchant pays for, and how much.</summary>
    public MerchantBuys? Buys { get; init; }

    /// <summary>
    /// False unless set. When read from JSON, a missing field and an explicit false give the same
    /// value.
    /// </summary>
    public bool Mission { get; init; }

    /// <summary>The troops offered for hire here, and what each costs.</summary>
    public IReadOnlyList<MercenaryOffer> Roster { get; init; } = Array.Empty<MercenaryOffer>();

    /// <summary>The spells offered here.</summary>
    public IReadOnlyList<string> Spells { get; init; } = Array.Empty<string>();

    /// <summary>How the AI weighs this site against the others.</summary>
    public int AiPriority { get; init; } = 3;
}
