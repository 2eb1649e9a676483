namespace D2.Rules.Map;

/// <summary>
/// Change the current objective text.
/// Corresponds to log_cmd_L_CHANGE_OBJECTIVE.
/// </summary>
public sealed record class ChangeObjectiveEffect(string Text) : EventEffect(16, "L_CHANGE_OBJECTIVE");
