namespace D2.Data.Map;

/// <summary>
/// The two generic map animation speeds.
/// </summary>
public enum AnimGroup
{
    /// <summary>
    /// Explicit values fix each speed's number regardless of member order.
    /// </summary>
    Slow = 0,
    Fast = 1,
}
