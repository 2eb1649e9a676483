/*
 * Positional record for a corpus event; Seq and Tid go to the CorpusEvent base constructor, and
 * the other values stay on this record.
 */
#pragma warning disable CS0162
namespace D2.Data.Corpus;
public sealed record GrowCheckEvent(long Seq, long Tid, long T, string Player, string Fort, long Turn, string RetAddr, long Ret) : CorpusEvent(Seq, Tid);
