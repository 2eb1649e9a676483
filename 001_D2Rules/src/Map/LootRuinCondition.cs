namespace D2.Rules.Map;

/// <summary>
/// Loot Ruin Condition - Triggered in key/trigger word event
/// </summary>
/// <param name="RuinId">Ruin ID that has been looted</param>
public sealed record class LootRuinCondition(
    string RuinId
  ) : EventCondition(10, "L_LOOT_RUIN");
