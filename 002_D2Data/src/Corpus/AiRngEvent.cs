using System.Collections.Generic;

namespace D2.Data.Corpus;

/// <summary>AI-RNG record decoded from d2-ai-probe tier-4 lines (INV-4).
/// `Site`/`Kind` are string tags: "pick"=A2/idx, "perm" Fisher-Yates=A3/hap-js,
/// "rand" isolated=A4/beh-tick.</summary>
public sealed record AiRngEvent(
    long Seq, long Tid,
    long T,            // [AI-RNG#1] d2-ai-probe clock() ms at the call site
    string Site,       // [AI-RNG#2] "pick"/"perm"/"rand" (site=1/2/3)
    string Kind,       // [AI-RNG#3] "CS_idx"/"CS_hap"/"CS_beh"
    long N,            // [AI-RNG#4] the caller-supplied n passed INTO d2fs_ai_rng_next_index
    long Max,          // [AI-RNG#5] same i64 as N (full event record: max==n)
    long R,            // [AI-RNG#6] the returned index (0..n-1 / hash-decision / d2fs_ai_rand_comps([0,118715]))
    long? Raw,         // [AI-RNG#7] raw 64-bit value when available; nullable
    bool Battle,       // [AI-RNG#8] battle-phase flag at the call (js:4313 d2fs_is_battle_window) — phase filter per FLG-2/#3
    string RetAddr) : CorpusEvent(Seq, Tid)  // [AI-RNG#9] call-site high-confidence return-addr hex (SG-4 multimap-join key)
{
    /// <summary>
    /// These init-only properties sit outside the positional constructor, so deconstruction skips
    /// them, but they still count in the record's generated equality.
    /// </summary>
    public string? Player { get; init; }    // [AI-RNG#10] d2ai_ctx player name (nullable — may be "?" or absent)
    /// <summary>
    /// Record equality compares this list by reference, so two events with identical frames in
    /// separate lists are unequal.
    /// </summary>
    public IReadOnlyList<string>? Outer { get; init; }  // [AI-RNG#11] js:3203-3214 OUTER frames, up to 6 hops
    public string? Origin { get; init; }    // [AI-RNG#12] js:3215-3227 OUTERMOST high-conf hit or "?:0"
}
