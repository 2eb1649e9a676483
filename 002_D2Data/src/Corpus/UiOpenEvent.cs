namespace D2.Data.Corpus;

/// <summary>
/// One UI open sighting. <c>T</c> is the tick time used as the join key. <c>Name</c> is the open/close intent verb,
/// <c>Dialog</c> the UI name; the remaining fields describe the parent/top chain of the opened UI.
/// </summary>
public sealed record UiOpenEvent(
    long Seq, long Tid, long T, string Name, string Dialog,
    string ParentClass, string Kind, string Top, bool Ok, string RetAddr,
    string? Parent = null, string? TopClass = null, string? Base = null)
    : CorpusEvent(Seq, Tid);
