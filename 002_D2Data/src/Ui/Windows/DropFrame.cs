namespace D2.Data.Ui.Windows;

/// <summary>The frame shown under a dragged item.</summary>
public enum DropFrame
{
    Valid = 0,
    Invalid = 1,
    /// <summary>
    /// None shows no frame at all, unlike Invalid.
    /// </summary>
    None = 2,
}
