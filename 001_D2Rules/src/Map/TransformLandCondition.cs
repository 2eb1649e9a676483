namespace D2.Rules.Map;

/// <summary>
/// Transform Land Condition - Triggered in location event
/// </summary>
/// <param name="Percent">Min. percent of land that has been transformed</param>
public sealed record class TransformLandCondition(
    int Percent
  ) : EventCondition(11, "L_TRANSFORM_LAND");
