namespace D2.Data.Corpus;

/// <summary>An entropy-state observation: the random table, its cursor, and the saved cursor.</summary>
public sealed record RngStateEvent(long Seq, long Tid, long T, string What, long N, long Index, long Wide,
    System.Collections.Generic.IReadOnlyList<ushort> Table,
    long? SavedIndex, bool? SavedSame, bool? Random, string RetAddr) : CorpusEvent(Seq, Tid);
