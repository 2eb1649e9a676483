/*
 * Defines RegenEvent, an immutable record that passes Seq and Tid up to CorpusEvent and holds
 * HpBefore, HpAfter and HpMax, plus nullable Pct and Bonus.
 */
namespace D2.Data.Corpus;

public sealed record RegenEvent(
    System.Int64 Seq,
    System.Int64 Tid,
    System.Int64 T,
    System.String Term,
    System.String Unit,
    System.String Type,
    System.String Owner,
    System.String Inside,
    System.Nullable<System.Int64> Pct,
    System.Nullable<System.Int64> Bonus,
    System.Int64 HpBefore,
    System.Int64 HpAfter,
    System.Int64 HpMax,
    System.String RetAddr) : CorpusEvent(Seq, Tid);
