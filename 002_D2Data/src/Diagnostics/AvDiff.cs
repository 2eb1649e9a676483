namespace D2.Data.Diagnostics;

/// <summary>
/// One field-level difference between two <c>VersionHashes</c> runs (see
/// <c>specs/surfaces.md §13.2</c>): <paramref name="Check"/> (<c>"DECL"</c>, <c>"SYNTH"</c>, <c>"CASCADE"</c>,
/// <c>"GOLDEN"</c>) plus the differing <paramref name="Key"/> and what the <paramref name="Original"/> and
/// <paramref name="Port"/> families each gave — <c>"—"</c> when one family has no value there.  An empty
/// returned sequence means two runs agree on everything checked.</summary>
public sealed record AvDiff(string Check, string Key, string Original, string Port, bool Ok);
