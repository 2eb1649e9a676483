/*
 * Immutable records for random-number, miss and damage events, each passing its Seq and Tid to the
 * CorpusEvent base.
 */
namespace D2.Data.Corpus;

public sealed record RngEvent(
    long Seq, long Tid, long N, long Max, long R, bool Std, long? RngIndex = null
) : CorpusEvent(Seq, Tid);

public sealed record MissEvent(
    long Seq, long Tid, long Power, bool Miss, long RngBefore, long RngAfter
) : CorpusEvent(Seq, Tid);

public sealed record DamageEvent(
    long Seq, long Tid, string Attacker, string Target, bool Crit,
    long Ret, long Dmg, long CritDmg, long RngBefore, long RngAfter
) : CorpusEvent(Seq, Tid)
{
    /// <summary>
    /// A Dmg of -1 falls back to Ret, so Dmg -1 with Ret 12 gives 12; any other Dmg, including 0,
    /// is returned as is.
    /// </summary>
    public long Damage => Dmg == -1 ? Ret : Dmg;
}

public sealed record DamageMaxEvent(
    long Seq, long Tid, string Unit, long Ret
) : CorpusEvent(Seq, Tid);

public sealed record DamageBuffsEvent(
    long Seq, long Tid, string Unit, long DmgMax, bool Random, bool Easy, long Ret
) : CorpusEvent(Seq, Tid);
