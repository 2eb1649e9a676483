namespace D2.Data.Corpus;

/// <summary>
/// An attack downloaded via D2AttackGet.
/// </summary>
public sealed record AttackGetEvent(
    long Seq,
    long Tid,
    string Impl,
    long Number,
    bool Alt,
    string Attack,
    long Class,
    long Source)
    : CorpusEvent(Seq, Tid);
