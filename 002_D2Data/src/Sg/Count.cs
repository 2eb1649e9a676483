namespace D2.Data.Sg;

/// <summary>
/// Read-only computed marker: <c>Value(scens, recordTitle, ctx)</c>
/// returns the current running total. Useful at a list-end to count
/// followups (ConsecEnDeuce) or any other per-record aggregation.
/// </summary>
internal sealed record Count(Func<ScensTables, string, SagaSg.Ctx, int> Value) : Op;
