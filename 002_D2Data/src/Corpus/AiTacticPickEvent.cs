/*
 * Captures one AI tactic pick as a corpus event, with phase, stack and RNG values before and
 * after, plus candidate lists.
 */
using System.Collections.Generic;

namespace D2.Data.Corpus;

public sealed record AiTacticPickEvent(
    long Seq, long Tid, long T,
    string Player, long PhaseBefore, long PhaseAfter,
    string Stack, string StackAfter, long? Count,
    IReadOnlyList<AiTacticCandidate> Top,
    IReadOnlyList<AiTacticCandidate> Chosen,
    long RngBefore, long RngAfter, string RetAddr,
    bool Ret, long SeqEnd) : CorpusEvent(Seq, Tid);
