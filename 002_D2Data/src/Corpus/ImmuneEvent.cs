namespace D2.Data.Corpus;

/// <summary>
/// Проверка иммунитета юнита к атаке: класс и источник атаки, признак «только всегда» и результат.
/// </summary>
public sealed record ImmuneEvent(
    long Seq,
    long Tid,

    string Unit, string Attack, long Class, long Source, bool AlwaysOnly, bool Ret) : CorpusEvent(Seq, Tid);
