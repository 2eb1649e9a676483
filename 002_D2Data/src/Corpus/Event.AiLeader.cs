namespace D2.Data.Corpus;

using System.Collections.Generic;
using System.Text.Json.Serialization;
using D2.Rules.Map;

// Corpus subscriber records over the generic event stream. Each record holds exactly what the
// harness instrumentation writes for its log. Bank fields use D2.Rules.Map.Bank; other ints
// stay raw.

/// <summary>ai_leader_role: logged before selecting the AI leader's role. F holds nullable
/// float values alongside the B/I/J integer arrays.</summary>
public sealed record AiLeaderRoleEvent(
    long Seq, long Tid,
    long T, string Player, long Pass, string Fn,
    IReadOnlyList<long> B, IReadOnlyList<long> I, IReadOnlyList<double?> F, IReadOnlyList<long> J,
    string RetAddr, long Ret) : CorpusEvent(Seq, Tid);

/// <summary>ai_leader_pick: the bank-driven AI leader pick, with RngBefore/RngAfter for the
/// RNG consumption and Result as text. Roll is optional and null when no roll was made.</summary>
public sealed record AiLeaderPickEvent(
    long Seq, long Tid,
    long T, string Player, long Pass, string Id, Bank Bank, long Role, bool Flag,
    string Result, long? Roll, long RngBefore, long RngAfter, string RetAddr, long SeqEnd) : CorpusEvent(Seq, Tid);
