namespace D2.Data.Sg;

/// <summary>
/// Forward pointer — seek to a row in <c>Table</c> matching <c>Key</c>,
/// then run <c>Ops</c> as a fresh record there. <c>Key</c> starts with
/// <c>"#"</c> to constant-index the target table by captured value;
/// otherwise it's a title → Id lookup.
/// </summary>
internal sealed record From(string Table, string Key, Op[] Ops) : Op;
