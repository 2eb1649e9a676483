namespace D2.Rules.Map;

/// <summary>
/// Leader To Zone Condition - Triggered in final battle event
/// </summary>
/// <param name="StackId">Stack the leader must be in</param>
/// <param name="LocationId">Location that the leader has to be at</param>
public sealed record class LeaderToZoneCondition(
    string StackId,
    string LocationId
  ) : EventCondition(14, "L_LEADER_TO_ZONE");
