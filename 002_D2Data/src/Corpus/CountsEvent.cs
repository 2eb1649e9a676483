using System.Collections.Generic;

namespace D2.Data.Corpus;

/// <summary>
/// Карта «точка наблюдения → число зовов» за прогон.
/// KeysDropped — число отброшенных точек; KeysDroppedBy — их разбивка по источнику;
/// KeysResets — число сбросов ключей.
/// </summary>
public sealed record CountsEvent(
    long Seq,
    long Tid,

    IReadOnlyDictionary<string, long> Calls,
    long KeysDropped = 0,
    IReadOnlyDictionary<string, long>? KeysDroppedBy = null,
    long KeysResets = 0) : CorpusEvent(Seq, Tid);
