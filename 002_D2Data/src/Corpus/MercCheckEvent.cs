namespace D2.Data.Corpus;

/// <summary>A mercenary vendor-action gating event.</summary>
public sealed record MercCheckEvent(
    long Seq,
    long Tid,
    long T,
    string Site,
    string Stack,
    string UnitType,
    string RetAddr,
    bool Ret)
    : CorpusEvent(Seq, Tid);
