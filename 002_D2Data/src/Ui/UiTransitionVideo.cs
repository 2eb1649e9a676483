namespace D2.Data.Ui;

/// <summary>
/// A transition video played while the game switches from one screen to another; data only.
/// </summary>
public sealed record UiTransitionVideo(string From, string To, string Video);
