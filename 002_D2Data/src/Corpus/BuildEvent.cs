/*
 * Immutable build event record that forwards Seq and Tid to CorpusEvent and compares by value.
 */
using System;

namespace D2.Data.Corpus
{
    public sealed record BuildEvent(long Seq, long Tid, long T, string Player, string Building, string Id2, long Flag, bool Ret) : CorpusEvent(Seq, Tid), System.IEquatable<BuildEvent>;
}
