/*
 * Immutable corpus event record holding a read-only list of XpGroupUnit entries; WeaponMaster is a
 * nullable bool, so null is a third state.
 */
using System.Collections.Generic;

namespace D2.Data.Corpus;

public sealed record XpGroupEvent(long                     Seq, long            Tid, long T, string Group, string Player, bool Attacker, bool Ai, bool? WeaponMaster,
                                   IReadOnlyList<XpGroupUnit> Units, long    SeqEnd) : CorpusEvent(Seq, Tid);
