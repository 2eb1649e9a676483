namespace D2.Rules.Map;

/// <summary>
/// Remove a specific item type from a player's inventory.
/// Corresponds to log_cmd_L_DESTROY_ITEM.
/// </summary>
public sealed record class DestroyItemEffect(
    string ItemType,
    bool TriggererOnly) : EventEffect(19, "L_DESTROY_ITEM");
