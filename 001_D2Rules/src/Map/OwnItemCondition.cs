namespace D2.Rules.Map;

/// <summary>
/// Own Item Condition - Triggered in location event
/// </summary>
/// <param name="ItemType">Item type to check ownership for</param>
public sealed record class OwnItemCondition(
    string ItemType
  ) : EventCondition(6, "L_OWN_ITEM");
