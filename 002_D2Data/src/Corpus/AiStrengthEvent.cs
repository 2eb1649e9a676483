using System.Collections.Generic;

namespace D2.Data.Corpus;

/// <summary>
/// Corpus event for the AI per-unit strength computation: the acting player, the raw
/// arguments (P1, P2, P4) with the numeric forms of P2/P4, the intermediate values
/// A, B and C, the returned score and the call's return address. P2Units/P4Units
/// optionally hold the resolved unit names for P2/P4.
/// </summary>
public sealed record AiStrengthEvent(
    long Seq, long Tid,
    long T,
    string Player,
    string P1,
    string P2,
    string P4,
    long? P2N,
    long? P4N,
    double? A,
    double? B,
    double? C,
    string RetAddr,
    double? Ret,
    IReadOnlyList<string>? P2Units = null,
    IReadOnlyList<string>? P4Units = null) : CorpusEvent(Seq, Tid);
