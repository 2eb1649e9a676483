/*
 * Defines a sealed record that passes Seq and Tid to CorpusEvent and holds Count next to a Before
 * and After pair.
 */
namespace D2.Data.Corpus;

public sealed record UpgCountEvent(
    long Seq,
    long Tid,
    long T,
    string Stack,
    long Count,
    long Before,
    long After,
    bool Apply,
    string RetAddr,
    bool Ret,
    long SeqEnd) : CorpusEvent(Seq, Tid);
