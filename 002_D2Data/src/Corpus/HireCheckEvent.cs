namespace D2.Data.Corpus;

/// <summary>A guarded vendor action (hire or cancel of hire) gating event.</summary>
public sealed record HireCheckEvent(
    long Seq,
    long Tid,
    long T,
    string Player,
    string UnitType,
    string Group,
    long Position,
    string RetAddr,
    long Ret)
    : CorpusEvent(Seq, Tid);
