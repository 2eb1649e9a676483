/*
 * Records one AI tactic adjustment as a corpus event; Priority, Before and After may be null.
 */
using System;
using System.Collections.Generic;

namespace D2.Data.Corpus;

public sealed record AiTacticAdjustEvent(
    long Seq, long Tid, long T,
    string Player, string Kind, string Stack, AiTacticAction Action,
    long? Priority, double? Before, double? After,
    string RetAddr) : CorpusEvent(Seq, Tid);
