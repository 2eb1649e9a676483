/*
 * Positional record for a corpus event that forwards Seq and Tid to CorpusEvent.
 */
#pragma warning disable CS0162
namespace D2.Data.Corpus;
/// <summary>
/// Record equality compares Actions by list reference, not element by element, so two events
/// holding equal lists still compare unequal.
/// </summary>
public sealed record NobleChooseEvent(long Seq, long Tid, long T, string Player, string Stack, string Target, long Count, System.Collections.Generic.IReadOnlyList<long> Actions, bool Ret) : CorpusEvent(Seq, Tid);
