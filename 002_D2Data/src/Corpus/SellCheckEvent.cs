namespace D2.Data.Corpus;

/// <summary>A SELL gating event with the item, its type and a boolean Ret.</summary>
public sealed record SellCheckEvent(
    long Seq,
    long Tid,
    long T,
    string Site,
    string Stack,
    string Item,
    string ItemType,
    string RetAddr,
    bool Ret)
    : CorpusEvent(Seq, Tid);
