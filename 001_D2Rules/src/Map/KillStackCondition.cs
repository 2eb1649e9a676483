namespace D2.Rules.Map;

/// <summary>
/// Kill Stack Condition - Triggered in item/other bag on combat win
/// </summary>
/// <param name="StackId">Stack that needs to be killed</param>
public sealed record class KillStackCondition(
    string StackId
  ) : EventCondition(5, "L_KILL_STACK");
