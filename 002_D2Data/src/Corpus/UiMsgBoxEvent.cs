namespace D2.Data.Corpus;

/// <summary>Corpus v6 extension: a message box opening, either an info box or a
/// yes/no prompt. Text is the body shown; LastTextId the text entry that body came
/// from. Top, RetAddr and TopClass describe where the box was opened from, so callers
/// can tell one prompt from another.</summary>
public sealed record UiMsgBoxEvent(
    long Seq,
    long Tid,
    long T,
    string? Text,
    string? LastTextId,
    bool YesNo,
    string? Top,
    string? RetAddr,
    string? TopClass = null)
    : CorpusEvent(Seq, Tid);
