namespace D2.Data.Corpus;

/// <summary>
/// Item purchased from a shopkeeper.
/// </summary>
public sealed record SiteBuyItemEvent(
    long Seq,
    long Tid,
    long T,
    string Site,
    string Stack,
    string ItemType,
    long Slot,
    bool Ret)
    : CorpusEvent(Seq, Tid);
