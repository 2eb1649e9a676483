namespace D2.Data.Corpus;

/// <summary>AI grid/fort capture: owning player, grid, fort center and radius.</summary>
public sealed record AiGridFortEvent(long Seq, long Tid, long T, string Player, string Grid, AiPoint Center, long Radius)
    : CorpusEvent(Seq, Tid);
