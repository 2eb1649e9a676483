/*
 * Records one AI tactic stack event; Inside and Pos default to null when omitted.
 */
namespace D2.Data.Corpus;

public sealed record AiTacticStackEvent(
    long Seq, long Tid, long T, string Player, string Stack, long PickSeq,
    string? Inside = null, AiPoint? Pos = null) : CorpusEvent(Seq, Tid);
