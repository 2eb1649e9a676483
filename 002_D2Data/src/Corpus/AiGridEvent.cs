namespace D2.Data.Corpus;

/// <summary>
/// Corpus event for the AI infrastructure-grid evaluation: the current AI player, the
/// owner argument, the evaluated grid, the call's return address and the sequence
/// number at which the evaluation ended.
/// </summary>
public sealed record AiGridEvent(
    long Seq, long Tid,
    long T,
    string Player,
    string Owner,
    string Grid,
    string RetAddr,
    long SeqEnd) : CorpusEvent(Seq, Tid);
