namespace D2.Data.Ui;

/// <summary>How the screen is scaled to the window.</summary>
public enum ScreenScaling
{
    /// <summary>
    /// Explicit values pin each scaling mode's number.
    /// </summary>
    Sharp = 0,
    Integer = 1,
    Nearest = 2,
}
