/*
 * Positional record for a corpus event; only Seq and Tid reach the CorpusEvent base, while SeqEnd
 * and the remaining values stay here.
 */
#pragma warning disable CS0162
namespace D2.Data.Corpus;
public sealed record NobleActionEvent(long Seq, long Tid, long T, string Player, string Stack, string Target, long Action, bool Success, long Value, string Id, bool Ret, long SeqEnd) : CorpusEvent(Seq, Tid);
