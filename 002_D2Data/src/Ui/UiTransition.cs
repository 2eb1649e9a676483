namespace D2.Data.Ui;

/// <summary>
///     One followed edge — the screen it left, the element that fired,
///     what it did, and where it went.
///     <paramref name="Message"/> is the message the edge carries.
/// </summary>
public sealed record UiTransition(
    string From,
    string Element,
    UiFlowAction Action,
    string? Target,
    string? Via,
    UiPhase? Phase,
    string? Message);
