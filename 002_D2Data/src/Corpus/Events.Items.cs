/*
 * Immutable item event records, each passing its Seq and Tid up to the CorpusEvent base, so
 * records compare by value across all their fields.
 */
namespace D2.Data.Corpus;

public sealed record WandCheckEvent(long Seq, long Tid, long T,
    string Item, string Target, long X, long Y, bool Flag, long DailyUses,
    string RetAddr, long Ret) : CorpusEvent(Seq, Tid);

public sealed record PotionUseEvent(long Seq, long Tid, long T,
    string Player, string Target, string Group, string Item, string ItemType,
    bool Destroy, bool InBattle, long HpBefore, long HpAfter, bool Ret,
    long SeqEnd) : CorpusEvent(Seq, Tid);

public sealed record ItemConsumeEvent(long Seq, long Tid, long T, string Group,
    long Slot, string ItemBefore, string ItemType, string ItemAfter,
    long BattleRound, long SeqEnd) : CorpusEvent(Seq, Tid)
{
    /// <summary>
    /// String inequality compares by value, so "Elixir" before and "Elixir" after gives false,
    /// while any change in the text gives true.
    /// </summary>
    public bool Consumed => ItemBefore != ItemAfter;
}
