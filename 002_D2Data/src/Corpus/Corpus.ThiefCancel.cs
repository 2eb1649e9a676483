/*
 * Positional record for a corpus event; Seq and Tid go to the CorpusEvent base, and SeqEnd stays
 * here.
 */
#pragma warning disable CS0162
namespace D2.Data.Corpus;
public sealed record ThiefCancelEvent(long Seq, long Tid, long T, string Player, string Stack, bool Ret, long SeqEnd) : CorpusEvent(Seq, Tid);
