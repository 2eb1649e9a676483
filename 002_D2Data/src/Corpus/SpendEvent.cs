using D2.Rules.Map;

namespace D2.Data.Corpus;

/// <summary>
/// <para>
/// Abstract common payload for the paired spend family
/// (<see cref="HireUnitEvent"/>, <see cref="HireLeaderEvent"/>,
/// <see cref="RodDropEvent"/>, <see cref="SpellCastEvent"/>). Each
/// record carries the bank balance before and after the call
/// (<see cref="Before"/>/<see cref="After"/>), the sequence number that
/// closes the pair (<see cref="SeqEnd"/>) and the call's result
/// (<see cref="Ret"/>).
/// </para>
/// <para>
/// Filter via <c>case SpendEvent s:</c> to reach the whole paired-spend
/// family in a single branch.
/// </para>
/// </summary>
public abstract record SpendEvent(
    long Seq,
    long Tid,
    long T,
    string Player,
    Bank Before,
    Bank After,
    long SeqEnd,
    bool Ret) : CorpusEvent(Seq, Tid)
{
    /// <summary>
    /// Bank balance change across the call: <c>Before − After</c>.
    /// </summary>
    public Bank Price => Before - After;
}
