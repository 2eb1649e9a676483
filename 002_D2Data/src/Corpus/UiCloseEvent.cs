namespace D2.Data.Corpus;

/// <summary>One UI close sighting. Same T join key.</summary>
public sealed record UiCloseEvent(long Seq, long Tid, long T, string Name, string Dialog)
    : CorpusEvent(Seq, Tid);
