using System.Diagnostics.CodeAnalysis;

namespace D2.Data.Corpus;

/// <summary>One day's snapshot of a player's fortresses.</summary>
public sealed record FortDayEvent(long Seq, long Tid, long T, string Player, long Turn, IReadOnlyList<FortState> Forts)
    : CorpusEvent(Seq, Tid);

/// <summary>
/// Event type with no typed class, kept verbatim as its original JSON line.
/// <see cref="RawJson"/> is the input line itself.
/// </summary>
public sealed record UnknownEvent(long Seq, long Tid, string Ev, string RawJson)
    : CorpusEvent(Seq, Tid);
