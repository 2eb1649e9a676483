/*
 * Two immutable positional records for corpus events, each passing Seq and Tid to the CorpusEvent
 * base and adding its own fields.
 */
using System.Collections.Generic;

namespace D2.Data.Corpus;

/// <summary>
/// Turn is nullable, so an absent turn stays distinct from turn zero.
/// </summary>
public sealed record AiTacticResultEvent(
    long Seq, long Tid,
    long T,
    string Player, string Stack, string Target,
    AiPoint Point,
    long? Turn, string TurnPtr,
    long Status,
    string RetAddr) : CorpusEvent(Seq, Tid);

/// <summary>
/// Record equality compares Cells with the list's own Equals, which need not compare elements.
/// </summary>
public sealed record AiRodCellEvent(
    long Seq, long Tid, long T,
    string Player, string Stack,
    string Crystal, AiPoint CrystalPos,
    AiPoint Result,
    IReadOnlyList<AiRodCell> Cells,
    string RetAddr, bool Ret) : CorpusEvent(Seq, Tid);
