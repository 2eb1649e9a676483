using System.Text.Json;

namespace D2.Data.Corpus;

/// <summary>
/// Hire-list outcome: the player, the list filter argument, the number of
/// entries and the success flag.
/// </summary>
public sealed record HireListEvent(long Seq, long Tid, string? Player, string? A3, long Count, bool Ret) : CorpusEvent(Seq, Tid);
