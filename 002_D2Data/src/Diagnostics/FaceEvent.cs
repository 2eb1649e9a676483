namespace D2.Data.Diagnostics;

/// <summary>
/// One <c>{"face":"tpl",…}</c> line of a <c>soakN.faces.jsonl</c> beside a soak CSV (see
/// <c>specs/surfaces.md §10.3</c>): a unit's <c>screen</c>-altitude template resolved —
/// <paramref name="State"/> non-null <b>is</b> the <c>setstate</c> event, null is the track's clear
/// (0); <paramref name="Mode"/> bare (<c>"N"</c>/<c>"S"</c> — <c>facekit.js slotMode</c> elided the
/// default) or <c>"key:variant"</c>; <paramref name="Hold"/> the unit's <c>animhold</c> at that
/// <paramref name="Seq"/>.  Ordered by (<paramref name="Seq"/>, <paramref name="Unit"/>,
/// <paramref name="Template"/>, <paramref name="Src"/>) — the wall clock is dropped deliberately, so
/// the stream is byte-stable run to run like every other.</summary>
public sealed record FaceEvent(
    long Seq, string Unit, string Template, string Src, int? State, string Mode, bool Hold);
