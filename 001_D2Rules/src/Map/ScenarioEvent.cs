/*
 * Record holding one scenario event's flags, chance, order, per-race flags, conditions and
 * effects; Name defaults to empty and TriggerRaces to null.
 */
using System.Collections.Generic;

namespace D2.Rules.Map;

public sealed record ScenarioEvent(
    string Id,
    bool Enabled,
    bool OccurOnce,
    int Chance,
    int Order,
    IReadOnlyList<bool> Races,
    IReadOnlyList<EventCondition> Conditions,
    IReadOnlyList<EventEffect> Effects,
    string Name = "",
    IReadOnlyList<bool> TriggerRaces = null
);
