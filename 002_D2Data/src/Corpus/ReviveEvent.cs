/*
 * Immutable revive event record that forwards Seq and Tid to CorpusEvent. The HP and XP before and
 * after values are nullable and stay null when omitted.
 */
using System;

namespace D2.Data.Corpus
{
    public sealed record ReviveEvent(long Seq, long Tid, long T, string Unit, string Player, bool Ret, long? HpBefore = default, long? HpAfter = default, long? XpBefore = default, long? XpAfter = default) : CorpusEvent(Seq, Tid), System.IEquatable<ReviveEvent>;
}
