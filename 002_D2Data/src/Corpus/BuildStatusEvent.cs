using System.Text.Json;

namespace D2.Data.Corpus;

/// <summary>
/// Build-request outcome: the player, the building, whether the cost is
/// ignored, and the returned status value.
/// </summary>
public sealed record BuildStatusEvent(long Seq, long Tid, string? Player, string? Building, bool IgnoreCost, long Ret) : CorpusEvent(Seq, Tid);
