namespace D2.Data.Corpus;

/// <summary>Mercenary hire-leader gating event.</summary>
public sealed record HireLeaderCheckEvent(
    long Seq,
    long Tid,
    long T,
    string Player,
    string UnitType,
    string RetAddr,
    long Ret)
    : CorpusEvent(Seq, Tid);
