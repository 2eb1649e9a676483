/*
 * Holds one AI turn event as an immutable positional record.
 */
namespace D2.Data.Corpus;

/// <summary>
/// Seq and Tid pass to CorpusEvent; nullable members may be null.
/// </summary>
public sealed record AiTurnEvent(
    long Seq, long Tid, long T,
    string Phase, string Player, long Turn, string Cause,
    long? Arg1, long? Arg2, long? Arg3,
    long? PassBegins, long? Passes, long? Steps,
    long RngBefore, long RngAfter,
    string RetAddr, bool? Ret, long SeqEnd) : CorpusEvent(Seq, Tid);
