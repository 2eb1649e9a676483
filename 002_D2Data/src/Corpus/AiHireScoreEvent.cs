namespace D2.Data.Corpus;

/// <summary>
/// Corpus event for the AI hire scoring of a stack at a fort: the acting player, the
/// stack and fort, the computed <c>Score</c>, the free and removable counts, the
/// <c>CanHire</c> verdict and the call's return address.
/// </summary>
public sealed record AiHireScoreEvent(
    long Seq, long Tid,
    long T,
    string Player,
    string Stack,
    string Fort,
    double? Score,
    long? Free,
    long? Removable,
    bool? CanHire,
    string RetAddr) : CorpusEvent(Seq, Tid);
