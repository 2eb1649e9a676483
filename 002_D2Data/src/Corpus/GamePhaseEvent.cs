namespace D2.Data.Corpus;

/// <summary>A lifecycle transition the shell observes, with the topmost running view.</summary>
public sealed record GamePhaseEvent(long Seq, long Tid, long T, string What, string Phase, string Top, string? TopClass = null)
    : CorpusEvent(Seq, Tid)
{
    /// <summary>True for the events that bring a game into view.</summary>
    public bool IsEnter => What is "enter" or "new" or "load";
}
