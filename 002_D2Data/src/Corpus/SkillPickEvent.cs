/*
 * Defines a sealed record that passes Seq and Tid to CorpusEvent, with UpgBefore/UpgAfter and
 * RngBefore/RngAfter as paired values and SeqEnd alongside Seq.
 */
namespace D2.Data.Corpus;

/// <summary>
/// Record equality compares every positional value, so two events that differ only in T count as
/// unequal.
/// </summary>
public sealed record SkillPickEvent(
    long Seq,
    long Tid,
    long T,
    string Stack,
    string Modif,
    bool Free,
    bool Apply,
    string Leader,
    long UpgBefore,
    long UpgAfter,
    long RngBefore,
    long RngAfter,
    string RetAddr,
    bool Ret,
    long SeqEnd) : CorpusEvent(Seq, Tid);
