/*
 * Declares immutable event records, each passing its Seq and Tid to the CorpusEvent base and
 * keeping T, string fields and a Ret flag as its own positional properties.
 */
using D2.Data.Corpus;

namespace D2.Data.Corpus;

public sealed record SiteSellItemEvent(long Seq, long Tid, long T,
    string Site, string Stack, string Item, bool Ret) : CorpusEvent(Seq, Tid);

public sealed record SiteBuySpellEvent(long Seq, long Tid, long T,
    string Site, string Player, string Spell, bool Ret) : CorpusEvent(Seq, Tid);

public sealed record SiteBuyUnitEvent(long Seq, long Tid, long T,
    string Site, string Stack, string UnitType, bool Ret) : CorpusEvent(Seq, Tid);

public sealed record SiteTrainEvent(long Seq, long Tid, long T,
    string Site, string Unit, bool Ret) : CorpusEvent(Seq, Tid);

/// <summary>
/// HealEvent has no Site field, unlike the four records above it.
/// </summary>
public sealed record HealEvent(long Seq, long Tid, long T,
    string Unit, string Player, bool Ret) : CorpusEvent(Seq, Tid);
