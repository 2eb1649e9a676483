namespace D2.Rules.Map;

/// <summary>
/// Diplomacy Condition - Triggered in key/trigger word event
/// </summary>
/// <param name="Player1">First player</param>
/// <param name="Player2">Second player</param>
/// <param name="Relation">Diplomacy relation level</param>
public sealed record class DiplomacyCondition(
    string Player1,
    string Player2,
    int    Relation
  ) : EventCondition(8, "L_DIPLOMACY");
