namespace D2.Data.Corpus;

/// <summary>
/// An attack uploaded via D2AttackNew.
/// </summary>
public sealed record AttackNewEvent(
    long Seq,
    long Tid,
    string Attacker,
    string Impl,
    long Number,
    string Attack,
    long Class,
    long Source,
    long DispClass,
    string TargetGroup)
    : CorpusEvent(Seq, Tid);
