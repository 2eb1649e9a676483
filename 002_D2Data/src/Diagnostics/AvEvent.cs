namespace D2.Data.Diagnostics;

/// <summary>
/// One event lifted out of an <c>av.menu.jsonl</c> stream — one of the
/// <c>{"menu":"acceptance",…}</c> tags <c>app/menu-acceptance.js</c> emits (see
/// <c>specs/surfaces.md §12</c>).  Read version-blind: <see cref="Ev"/> names the <i>what</i> (a button
/// fired, an <c>applyState</c> ran — <c>"btn"</c>, <c>"apply"</c>, <c>"navigate"</c>, <c>"disable"</c>,
/// …), <see cref="Seq"/> the ordering, <see cref="T"/> the tap-clock in milliseconds since recording
/// began (wall seconds for the per-tick <c>"apply"</c>/<c>"navigate"</c> events), and
/// <see cref="Fields"/> the rest — <c>match</c>, <c>ok</c>,
/// <c>reason</c>, <c>snd</c>, <c>m</c>; <c>unit</c>, <c>seq</c>, <c>by</c>, <c>state</c>; <c>of</c>/<c>from</c>, <c>to</c>, <c>dt</c>;
/// <c>screen</c>, <c>elements</c>, <c>en</c>, <c>foci</c>, <c>ready</c>, <c>reg</c>.  A <c>"meta"</c> record
/// is the per-stream prefix (version / units / what / source / seed) — it surfaces as
/// <c>AvDocument.Meta</c>, not as an <see cref="AvEvent"/>.  Compare the C side's
/// <c>SoakEvent</c> / <c>AssertEvent</c> records (<c>src/d2_soak_dump.cpp</c>), the native reader of a
/// soak CSV and an <c>//ASSERT:</c> file.</summary>
public sealed record AvEvent(string Ev, long Seq, long T, IReadOnlyDictionary<string, object?> Fields)
{
    /// <summary>The string member <paramref name="name"/>, or null if this event has no such field
    /// (or it isn't a string).  The events are read through this named accessor rather than through an
    /// untyped indexer — a <c>dynamic</c> Object dispatch on an anonymous element is exactly what d2.md
    /// warns against.</summary>
    public string? S(string name) => Fields.TryGetValue(name, out var v) ? v as string : null;

    /// <summary>The integer member <paramref name="name"/>, or null when absent (or not a number).</summary>
    public long? L(string name) => Fields.TryGetValue(name, out var v) && v is long n ? n : null;

    /// <summary>The boolean member <paramref name="name"/>, or null when absent (or not a bool).</summary>
    public bool? B(string name) => Fields.TryGetValue(name, out var v) && v is bool b ? b : null;
}
