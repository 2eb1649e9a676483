namespace D2.Data.Diagnostics;

/// <summary>
/// One enable-key root cause surfaced from a soak's reconstruction (see
/// <c>specs/surfaces.md §14.3</c>): <paramref name="Element"/> became <paramref name="On"/>/off at
/// <paramref name="Seq"/>/<paramref name="T"/> in a frame <b>no event changed</b> — <paramref name="LastSeq"/>/
/// <paramref name="LastT"/> is that frame's preceding <c>av.menu.jsonl</c> event, the one that put the
/// screen there; <see cref="Look"/> is the element with a <c>+</c>/<c>−</c> suffix for on/off.
/// Ordered by (<paramref name="Seq"/>, <paramref name="Element"/>)
/// — deterministic across runs.</summary>
public sealed record EnableChange(
    long Seq, long T, string Screen, string Element, bool On, long LastSeq, long LastT)
{
    /// <summary>
    /// The off suffix is the Unicode minus sign, not an ASCII hyphen, so matching Look against "-"
    /// never finds an off change.
    /// </summary>
    public string Look => Element + (On ? "+" : "−");
}
