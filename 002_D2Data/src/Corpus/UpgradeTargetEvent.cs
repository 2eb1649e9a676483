/*
 * Defines an immutable corpus event record whose Seq and Tid are passed to the CorpusEvent base.
 */
namespace D2.Data.Corpus;

/// <summary>
/// Only Seq, Tid, T and Leader are non-nullable; every other field may be null.
/// </summary>
public sealed record UpgradeTargetEvent(
    long Seq, long Tid, long T, bool Leader, string? Player, string? Unit,
    string? Type, long? Xp, bool? Dyn, bool? Grow, string? Container,
    string? Owner, string? RacePlayer, bool? RaceOk, string? Target,
    long? Flag, string? RetAddr) : CorpusEvent(Seq, Tid);
