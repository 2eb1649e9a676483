/*
 * Holds one corpus event as an immutable positional record that is compared by value.
 */
using System.Text.Json;

namespace D2.Data.Corpus;

/// <summary>
/// Passes Seq and Tid on to CorpusEvent.
/// </summary>
public sealed record UnitTransferEvent(
    long Seq,
    long Tid,
    long T,
    string Kind,
    bool SameGroup,
    string From,
    long FromPos,
    string To,
    long ToPos,
    string Unit,
    string Other,
    string FromAfter,
    string ToAfter,
    string Cause,
    string RetAddr,
    bool Ret,
    long SeqEnd)
    : CorpusEvent(Seq, Tid);
