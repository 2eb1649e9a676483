/*
 * Four immutable positional records, each forwarding Seq and Tid to the CorpusEvent base and
 * adding its own fields, including T and a RetAddr string, with value equality from the record
 * type.
 */
namespace D2.Data.Corpus;

public sealed record SwapCheckEvent(long Seq, long Tid, long T, string From, long FromPos, string To, long ToPos, string Unit, string Other, string RetAddr, long Ret) : CorpusEvent(Seq, Tid);
public sealed record DismissCheckEvent(long Seq, long Tid, long T, string Group, long Position, string Unit, string RetAddr, long Ret) : CorpusEvent(Seq, Tid);
public sealed record EquipDropEvent(long Seq, long Tid, long T, string Item, long Slot, string RetAddr, long Ret) : CorpusEvent(Seq, Tid);
/// <summary>
/// Unlike the other three records, this one has no Ret value.
/// </summary>
public sealed record UiRefusalEvent(long Seq, long Tid, long T, string Text, string What, string RetAddr) : CorpusEvent(Seq, Tid);
