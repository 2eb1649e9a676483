namespace D2.Data.Corpus;

/// <summary>A snapshot of the AI's place cache at one point, with the places picked and excluded.</summary>
public sealed record AiPlaceCacheEvent(long Seq, long Tid, long T, string At, string Player, string? Owner,
    D2.Rules.Map.Bank Purse, D2.Rules.Map.Bank Bank, string Stack, AiPoint? Pos,
    System.Collections.Generic.IReadOnlyList<AiCachePlace> Places,
    System.Collections.Generic.IReadOnlyList<string> Picked, System.Collections.Generic.IReadOnlyList<string> Excluded,
    string? RetAddr) : CorpusEvent(Seq, Tid);
