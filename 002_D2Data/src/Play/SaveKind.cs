namespace D2.Data.Play;

/// <summary>The kind of game a save holds.</summary>
public enum SaveKind
{
    /// <summary>
    /// Explicit values pin each save kind's number independent of order.
    /// </summary>
    Quest = 0,
    Saga = 1,
    Custom = 2,
}
