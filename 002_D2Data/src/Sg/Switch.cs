namespace D2.Data.Sg;

/// <summary>
/// Run-time dispatch on a captured marker value. Reads the value
/// stored in <c>Markers[Marker]</c>; looks up the corresponding
/// <c>Op[]</c> subtree in <c>Cases</c>; runs it.
/// Optional <c>Then</c> runs unconditionally after the chosen case
/// (useful for shared per-sub-record tail behavior like ConsecEnDeuce).
/// </summary>
internal sealed record Switch(
    string Marker,
    IReadOnlyDictionary<int, Op[]> Cases,
    Op[]? Then = null) : Op;
