/*
 * Immutable records hold a scenario's events, named zones, integer-keyed variables, stack
 * templates and subrace owners. Stack templates describe a leader, its units, slots and cell
 * modifiers.
 */
using System;
using System.Collections.Generic;

namespace D2.Rules.Map;

public sealed record ScenarioEventSet(IReadOnlyList<ScenarioEvent> Events,
    IReadOnlyDictionary<string, EventZone> Zones,
    IReadOnlyDictionary<int, int> Variables)
{
    /// <summary>
    /// One shared blank set; its zone lookup ignores letter case.
    /// </summary>
    public static readonly ScenarioEventSet Empty = new(Array.Empty<ScenarioEvent>(),
        new Dictionary<string, EventZone>(StringComparer.OrdinalIgnoreCase), new Dictionary<int, int>());
    /// <summary>
    /// Defaults to a case-insensitive lookup, but a dictionary supplied through init keeps its own
    /// comparer.
    /// </summary>
    public IReadOnlyDictionary<string, StackTemplate> Templates { get; init; } = new Dictionary<string, StackTemplate>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, string> SubraceOwners { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

public sealed record TemplateUnit(string TypeId, int Level);
public sealed record TemplateModifier(int Cell, string ModifierId);
public sealed record StackTemplate(string Id, string Owner, string Subrace, string LeaderType, int LeaderLevel,
    string Name, int Order, string OrderTarget, IReadOnlyList<TemplateUnit> Units, IReadOnlyList<int> Slots,
    bool UseFacing, int Facing, IReadOnlyList<TemplateModifier> Modifiers, int AiPriority);
