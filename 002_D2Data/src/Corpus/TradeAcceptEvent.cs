/*
 * Immutable trade-accept corpus event record whose Seq and Tid go to the CorpusEvent base, with
 * SeqEnd kept as its own field.
 */
using System;

namespace D2.Data.Corpus;

public sealed record TradeAcceptEvent(long                     Seq, long Tid, long T, string A, string B, string Object, string Id2,
                                      long                     Gold,
                                      bool                     Accepted, bool Ret, long SeqEnd)
    : CorpusEvent(Seq, Tid);
