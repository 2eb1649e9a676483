namespace D2.Data.Sg;

/// <summary>
/// One formation class's byte layout.
/// </summary>
internal sealed record ClassLayout(string Table, string Key, Op[] Ops);
