namespace D2.Rules.Map;

/// <summary>
/// Alliance Condition - Triggered in key/trigger word event
/// </summary>
/// <param name="Player1">First player</param>
/// <param name="Player2">Second player</param>
public sealed record class AllianceCondition(
    string Player1,
    string Player2
  ) : EventCondition(9, "L_ALLIANCE");
