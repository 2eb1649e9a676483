namespace D2.Data.Play;

/// <summary>
/// What the turn countdown is clocking.
/// </summary>
public enum HotseatCall
{
    /// <summary>
    /// Explicit values keep each call's number apart from declaration order.
    /// </summary>
    Turn = 0,
    Message = 1,
    Defend = 2,
}
