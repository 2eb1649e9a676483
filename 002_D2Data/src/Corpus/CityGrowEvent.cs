/*
 * Immutable event record for a Player and Fort at time T, forwarding Seq and Tid to CorpusEvent.
 */
using System;

namespace D2.Data.Corpus
{
    public sealed record CityGrowEvent(long Seq, long Tid, long T, string Player, string Fort, bool Ret) : CorpusEvent(Seq, Tid), System.IEquatable<CityGrowEvent>;
}
