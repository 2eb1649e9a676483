namespace D2.Data.Play;

/// <summary>
/// One candidate the evaluation turn's planner weighs — which defender
/// (or the cell itself for a look-around survey), at where.
/// </summary>
public readonly record struct AiEvalTarget(string Target, int X, int Y);
