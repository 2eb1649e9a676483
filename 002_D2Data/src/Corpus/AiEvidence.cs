/*
 * Immutable records for AI evaluation evidence; both event records pass Seq and Tid to the
 * CorpusEvent base record.
 */
namespace D2.Data.Corpus;

public sealed record AiCityRank(string Id, long? Prio);
public sealed record AiRodCell(long X, long Y, bool? OkPlace, bool? OkAlly, bool? OkBlock, long? Dist, bool Chosen);

public sealed record AiEvalEvent(
    long Seq, long Tid, long T, string Player, long Pass, string List,
    AiObject Eval, string RetAddr) : CorpusEvent(Seq, Tid);

/// <summary>
/// Nullable members let a candidate event omit its index, choice, action, score or count.
/// </summary>
public sealed record AiCandidateEvent(
    long Seq, long Tid, long T, string Player, long Pass,
    long? Idx, bool? Chosen, AiObject? Action, double? Score, long? CountAfter,
    string RetAddr) : CorpusEvent(Seq, Tid);
