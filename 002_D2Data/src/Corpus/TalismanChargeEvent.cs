/*
 * Immutable corpus event record that passes Seq and Tid up to CorpusEvent.
 */
namespace D2.Data.Corpus;

public sealed record TalismanChargeEvent(long                     Seq, long       Tid, long    T, string Item, bool Apply, bool Ret)
    : CorpusEvent(Seq, Tid);
