using D2.Rules.Map;

namespace D2.Data.Corpus;

/// <summary>
/// Bank deposit/withdraw.
/// </summary>
public sealed record BankEvent(
    long Seq,
    long Tid,
    long T,
    string Player,
    long Mode,
    Bank Before,
    Bank After,
    bool Ret)
    : CorpusEvent(Seq, Tid) {
    /// <summary>
    /// Bank delta (After - Before).
    /// </summary>
    public Bank Change => After - Before;
}
