namespace D2.Rules.Map;

/// <summary>
/// Effect that removes a landmark.
/// </summary>
/// <param name="LandmarkId">The identifier of the landmark.</param>
public sealed record RemoveLandmarkEffect(string LandmarkId, bool Flag)
    : EventEffect(15, "L_REMOVE_LMARK");
