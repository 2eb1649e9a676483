namespace D2.Rules.Map;

/// <summary>
/// Reorder stack positions by ID.
/// Corresponds to log_cmd_L_CHANGE_ORDER.
/// </summary>
public sealed record class ChangeOrderEffect(
    string StackId,
    string TargetId,
    bool FirstOnly,
    int Order) : EventEffect(18, "L_CHANGE_ORDER");
