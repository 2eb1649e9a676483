using System.Text.Json;

namespace D2.Data.Corpus;

/// <summary>
/// Site outcome: the site and its category.
/// </summary>
public sealed record SiteEvent(long Seq, long Tid, string? Site, long Category) : CorpusEvent(Seq, Tid);
