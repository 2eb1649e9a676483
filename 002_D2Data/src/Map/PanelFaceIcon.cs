namespace D2.Data.Map;

/// <summary>
/// One pose icon drawn over the body of a face array.
/// </summary>
/// <param name="Centered">Whether the icon is centred on its point.</param>
public readonly record struct PanelFaceIcon(string Name, int X, int Y, bool Centered = false);
