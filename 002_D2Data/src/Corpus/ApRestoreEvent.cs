/*
 * Holds one corpus event as an immutable positional record with seventeen init-only properties.
 */
using System.Text.Json;

namespace D2.Data.Corpus;

/// <summary>
/// Seq and Tid are forwarded to the CorpusEvent base.
/// </summary>
public sealed record ApRestoreEvent(
    long Seq,
    long Tid,
    long T,
    string Stack,
    string Player,
    long Amount,
    long MoveBefore,
    long MoveAfter,
    long Max,
    string Leader,
    bool LeaderFound,
    bool? LeaderAlive,
    string Zero,
    string Cause,
    string RetAddr,
    bool Ret,
    long SeqEnd)
    : CorpusEvent(Seq, Tid);
