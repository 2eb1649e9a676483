namespace D2.Data.Sg;

/// <summary>Conditional — run nested ops only when Condition(ctx) is true.</summary>
internal sealed record When(Func<SagaSg.Ctx, bool> Condition, Op[] Ops) : Op;
