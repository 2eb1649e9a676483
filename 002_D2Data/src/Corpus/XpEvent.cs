using System.Text.Json;

namespace D2.Data.Corpus;

/// <summary>
/// Experience-grant outcome: the player and unit involved, the granted
/// amount and whether the grant succeeded, plus optional details such as
/// the call site, experience before and after the grant, hit points,
/// level, experience needed for the next level, implementation path and
/// leader information.
/// </summary>
public sealed record XpEvent(long Seq, long Tid, string? Player, string? Unit, long Amount, bool Ret, long? T = null, string? RetAddr = null, long? XpBefore = null, long? XpAfter = null, long? Hp = null, long? Level = null, long? XpNext = null, string? Impl = null, bool? Leader = null, long? MaxLeader = null) : CorpusEvent(Seq, Tid);
