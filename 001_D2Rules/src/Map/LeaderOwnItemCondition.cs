namespace D2.Rules.Map;

/// <summary>
/// Leader Own Item Condition - Triggered in key/trigger word event
/// </summary>
/// <param name="ItemType">Item type to check ownership for</param>
/// <param name="StackId">Stack that needs to own the item</param>
public sealed record class LeaderOwnItemCondition(
    string ItemType,
    string StackId
  ) : EventCondition(7, "L_LEADER_OWN_ITEM");
