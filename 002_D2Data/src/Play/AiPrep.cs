using D2.Rules.Map;

namespace D2.Data.Play;

/// <summary>
/// One of the hex's wired screen options, as far as the selection phase
/// reads it: its kind, the stack it orders, and — for a cast — the
/// defender it targets, or for a Shamanic Ritual the screen version and
/// its cell. BANK exposes no Stack (empty), a cast exposes none either.
/// </summary>
public sealed record AiPrep(AiPrepKind Kind, string Id = "", string CastTarget = "",
    int X = -1, int Y = -1, bool SpellBank = false);
