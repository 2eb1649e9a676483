using System.Collections.Generic;
using System.Linq;

namespace D2.Data.Corpus;

/// <summary>DbgMonAttackHit (6/6). One per player-owned hit-dispatch
/// classification (ipd.17): which attacker/attack the span dispatched and
/// how the target's state changed. Events are the round index's spine
/// (ipd.10 rule 4): the span's events are exactly the rows with Seq in
/// (Seq, SeqEnd), each tagged Tid. NewSeq is the oracle's classification
/// (0/1/9..13); the hit-relevant target mod fingerprint is captured (ipd.18)
/// for the target's own player->/mon-> dispatch, whoever's swing it was — a
/// swing that missed surfaces as a negative Δhp here, which the diff's
/// classifier keys on (also ipd.18's uncaptured-miss case).</summary>
public sealed record AttackHitEvent(
    long Seq, long Tid,
    long T, long DispClass, long NewSeq,
    string Attacker, string Attack, string Target, bool Found,
    long HpBefore, long HpAfter, long StBefore, long StAfter,
    IReadOnlyList<string> ModsBefore, IReadOnlyList<string> ModsAfter,
    long SeqEnd)
    : CorpusEvent(Seq, Tid)
{
    /// <summary>Fingerprint keys the swing added (AfterHit-stage mods —
    /// LowerResist in-line, HitSteal/ManaSteal/HealaOnHit spawned in the
    /// same span): ModsAfter minus ModsBefore. What the diff's life-steal
    /// and on-hit-proc rules match against the API's arithmetic.</summary>
    public IReadOnlyList<string> ModsAdded => ModsAfter == null
        ? new List<string>()
        : ModsAfter.Except(ModsBefore ?? System.Array.Empty<string>(),
            System.StringComparer.OrdinalIgnoreCase).ToList();
}
