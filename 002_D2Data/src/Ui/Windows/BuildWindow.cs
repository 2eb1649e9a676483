namespace D2.Data.Ui.Windows;

/// <summary>
/// The state a structure's icon shows in the build grid.
/// </summary>
public enum BuildIcon
{
    /// <summary>
    /// Explicit values fix each icon state's number regardless of order.
    /// </summary>
    Can = 0,
    Built = 1,
    NeedPrevious = 2,
    OtherPath = 3,
    Hidden = 4,
}

/// <summary>
/// The town's tool commands: each opens its target's population as a pickable list.
/// </summary>
public enum CityTool
{
    None = 0,
    Heal = 1,
    Revive = 2,
    Dismiss = 3,
    StopGrowth = 4,
}
