/*
 * Defines four sealed positional records, each passing Seq and Tid to the CorpusEvent base and
 * adding its own fields, with equality comparing every field by value.
 */
namespace D2.Data.Corpus;

/// <summary>
/// Amount is nullable, so an event can omit it while HpBefore and HpAfter stay required.
/// </summary>
public sealed record HpChangeEvent(
    long Seq, long Tid,
    long T, string Unit, long? Amount, long Flag,
    long HpBefore, long HpAfter,
    bool Ret, long SeqEnd) : CorpusEvent(Seq, Tid);

/// <summary>
/// Ret is a long here, unlike the bool Ret of HpChangeEvent.
/// </summary>
public sealed record GarrisonMaxEvent(
    long Seq, long Tid,
    long T, string Group, string Fort, long? Allowed,
    string? RetAddr, long Ret) : CorpusEvent(Seq, Tid);

public sealed record ScoutEvent(
    long Seq, long Tid,
    long T, long Bonus, bool Clamped,
    string? RetAddr, long Ret) : CorpusEvent(Seq, Tid);

public sealed record RodCheckEvent(
    long Seq, long Tid,
    long T, string? Stack, long X, long Y, bool Flag,
    string? RetAddr, long Ret) : CorpusEvent(Seq, Tid);
