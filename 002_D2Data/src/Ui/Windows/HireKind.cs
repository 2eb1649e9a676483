namespace D2.Data.Ui.Windows;

/// <summary>What a hire window recruits.</summary>
public enum HireKind
{
    /// <summary>
    /// Explicit values keep both kinds' numbers fixed.
    /// </summary>
    Unit = 0,
    Leader = 1,
}
