namespace D2.Rules.Map;

/// <summary>
/// Effect that removes mountains at a specified location.
/// </summary>
/// <param name="LocationId">The identifier of the location.</param>
public sealed record RemoveMountainsEffect(string LocationId) : EventEffect(14, "L_REMOVE_MOUNTAIN");
