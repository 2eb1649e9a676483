namespace D2.Data.Corpus;

/// <summary>Corpus v6 extension: a named UI text opening (or closing) on a screen.
/// Screen names the screen the text belongs to, Id the text's identifier, and
/// Opening is true on an opening and false on a closing.</summary>
public sealed record UiTextEvent(
    long Seq,
    long Tid,
    long T,
    string Screen,
    string Id,
    bool Opening)
    : CorpusEvent(Seq, Tid);
