namespace D2.Rules.Map;

/// <summary>
/// Remove monsters from the map.
/// Corresponds to log_cmd_L_REMOVE_STACK.
/// </summary>
public sealed record class RemoveStackEffect(
    string StackId,
    bool FirstOnly) : EventEffect(20, "L_REMOVE_STACK");
