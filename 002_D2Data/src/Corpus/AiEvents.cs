/*
 * Two immutable positional records describe AI offer and gift checks, each passing Seq and Tid to
 * the CorpusEvent base and holding nullable rolls plus RNG states before and after.
 */
namespace D2.Data.Corpus;

public sealed record AiOfferCheckEvent(
    long Seq, long Tid,
    long T,
    string TurnPlayer,
    string Other,
    long Rel,
    long Turn,
    long? Chance,
    long? Roll,
    long RngBefore, long RngAfter,
    string RetAddr, bool Ret, long SeqEnd) : CorpusEvent(Seq, Tid);

/// <summary>
/// Unlike the offer check, this has Threshold rather than Turn and Chance, a second nullable roll
/// and an Action string.
/// </summary>
public sealed record AiGiftCheckEvent(
    long Seq, long Tid,
    long T,
    string Player,
    string Other,
    long Rel,
    long Threshold,
    long? Roll,
    long? KindRoll,
    string Action,
    long RngBefore, long RngAfter,
    string RetAddr, bool Ret, long SeqEnd) : CorpusEvent(Seq, Tid);
