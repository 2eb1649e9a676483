/*
 * Declares immutable records for a navigation graph: screens with phases and outgoing edges, each
 * edge having a required action plus optional Element, Target, Via, Phase and Message, alongside
 * engine screens and sources.
 */
namespace D2.Data.Ui;

// Граф навигации клиента.

public sealed record UiFlowEdge
{
    public string? Element  { get; init; }
    public required UiFlowAction Action { get; init; }
    public string? Target   { get; init; }
    public string? Via      { get; init; }
    public UiPhase? Phase   { get; init; }
    public string? Message  { get; init; }
    public int Seen         { get; init; }
}

public sealed record UiFlowScreen
{
    public required string Id { get; init; }
    /// <summary>
    /// Omitting these yields empty lists rather than null.
    /// </summary>
    public IReadOnlyList<UiPhase> Phases { get; init; } = [];
    public IReadOnlyList<UiFlowEdge> Edges { get; init; } = [];
}

public sealed record UiFlowEngineScreen(string Id, string Kind);

public sealed record UiFlow
{
    public IReadOnlyList<string> Sources { get; init; } = [];
    public IReadOnlyList<UiFlowEngineScreen> EngineScreens { get; init; } = [];
    public IReadOnlyList<UiFlowScreen> Screens { get; init; } = [];
}
