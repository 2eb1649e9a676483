/*
 * Declares three immutable record types for trace events, each passing its Seq and Tid to the
 * CorpusEvent base constructor.
 */
namespace D2.Data.Corpus;

public sealed record ItemCreateEvent(long Seq, long Tid, long T,
    IReadOnlyDictionary<string, string> Ids, bool Apply, string RetAddr, string Cause,
    bool Ret, long SeqEnd) : CorpusEvent(Seq, Tid);

public sealed record ApEffectEvent(long Seq, long Tid, long T,
    string Effect, string Stack, long? Delta, string RetAddr, string Cause)
    : CorpusEvent(Seq, Tid);

/// <summary>
/// Shares Effect, Stack and Delta with ApEffectEvent but drops RetAddr and Cause, adding
/// MoveBefore, MoveAfter, Ret and SeqEnd.
/// </summary>
public sealed record ApApplyEvent(long Seq, long Tid, long T,
    string Effect, string Stack, long? Delta, long MoveBefore, long MoveAfter,
    bool Ret, long SeqEnd) : CorpusEvent(Seq, Tid);
