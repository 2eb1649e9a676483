namespace D2.Rules.Map;

/// <summary>
/// Change a map landmark's type.
/// Corresponds to log_cmd_L_CHANGE_LANDMARK.
/// </summary>
public sealed record class ChangeLandmarkEffect(
    string LandmarkId,
    string LandmarkType) : EventEffect(21, "L_CHANGE_LANDMARK");
