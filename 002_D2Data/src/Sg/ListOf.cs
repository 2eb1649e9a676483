namespace D2.Data.Sg;

/// <summary>
/// Inline repeated list. If <c>CountMarker</c> is non-null it's the
/// name of an integer marker (registered earlier via a matching
/// Marker op) that says how many items follow at the current position.
/// If <c>null</c>, read until the final entry's Tag is "#".
/// </summary>
internal sealed record ListOf(string Table, string Key, Op[] Item,
    string? CountMarker = null,
    string? OrderBy = null) : Op;
