using D2.Rules.Rng;

namespace D2.Rules.Map;

/// <summary>
/// A gift or trade offer the AI makes: its kind, the offered object, where it
/// comes from, and its gold worth.
/// </summary>
public sealed record AiTradeOffer(AiGiftKind Kind, string Object, string Container, int Gold);

/// <summary>
/// A combat item a race's fort offers as a gift, with its gift score
/// (PlayerEnd.itemvalue).
/// </summary>
public readonly record struct AiGiftItem(string Fort, string Item, int Value);

/// <summary>
/// A spell a race offers as a gift, with its level and buy gold
/// (PlayerEnd.spellvalue).
/// </summary>
public readonly record struct AiGiftSpell(string Spell, int Level, int BuyGold);

/// <summary>
/// PlayerEnd.AI_diplo's gift composition — what a race offers past its roll
/// (<c>AiDiplomacy.GiftRoll</c>): combat items, spells or gold.
/// <c>PickItem</c>/<c>PickSpell</c> walk a shuffled candidate order and keep
/// the first small enough, adding the relation to its worth.
/// </summary>
public static class AiGift
{
    /// <summary>
    /// <c>vlimit</c>: an item whose value is at or over this is never giftable.
    /// </summary>
    public const int ItemValueLimit = 1000;

    /// <summary>
    /// <c>speltlimit</c>: a spell at or over this level is never giftable.
    /// </summary>
    public const int SpellLevelLimit = 3;

    /// <summary>
    /// The gold a gold gift holds per relation point.
    /// </summary>
    public const int GoldPerRelation = 2;

    /// <summary>
    /// Shuffles the list in place (PlayerEnd.losuj), one draw per element past
    /// the first.
    /// </summary>
    public static void Shuffle<T>(IRng rng, IList<T> list)
    {
        ArgumentNullException.ThrowIfNull(rng);
        ArgumentNullException.ThrowIfNull(list);

        // Starting at 1 means a list of zero or one element takes no draw, which matches Draws
        // giving 0 rather than -1.
        for (int i = 1; i < list.Count; i++)
        {
            int k = rng.Next(i);
            (list[i], list[k]) = (list[k], list[i]);
        }
    }

    /// <summary>
    /// The draws <see cref="Shuffle{T}"/> takes for a list of this many
    /// candidates.
    /// </summary>
    public static int Draws(int candidates) => Math.Max(candidates - 1, 0);

    /// <summary>
    /// PlayerEnd.AI_diplo's item gift: walk <paramref name="candidates"/> in a
    /// shuffled order and keep the first under <see cref="ItemValueLimit"/>,
    /// worth its value plus the relation. An empty list means no item gift.
    /// </summary>
    public static AiTradeOffer? PickItem(IRng rng, IReadOnlyList<AiGiftItem> candidates, int relation)
    {
        ArgumentNullException.ThrowIfNull(candidates);

        // The copy leaves the caller's list in its own order.
        List<AiGiftItem> bag = candidates.ToList();
        // The shuffle draws even when no candidate is under the limit, so the draw count depends
        // only on the list length.
        Shuffle(rng, bag);
        // When nothing qualifies, FirstOrDefault on this struct yields a default with a null Item,
        // which is the no-gift signal.
        AiGiftItem pick = bag.FirstOrDefault(c => c.Value < ItemValueLimit);
        // An item valued 400 at relation 60 is offered as worth 460.
        return pick.Item is not null
            ? new AiTradeOffer(AiGiftKind.Item, pick.Item, pick.Fort, pick.Value + relation)
            : null;
    }

    /// <summary>
    /// PlayerEnd.AI_diplo's spell gift — the item rule's twin, below
    /// <see cref="SpellLevelLimit"/>, worth its buy gold plus the relation.
    /// </summary>
    public static AiTradeOffer? PickSpell(IRng rng, IReadOnlyList<AiGiftSpell> candidates, int relation)
    {
        ArgumentNullException.ThrowIfNull(candidates);

        List<AiGiftSpell> bag = candidates.ToList();
        Shuffle(rng, bag);
        // Only spells of level 0 to 2 qualify.
        AiGiftSpell pick = bag.FirstOrDefault(c => c.Level < SpellLevelLimit);
        // A spell has no fort, so the container is empty. Buy gold 150 at relation 60 is worth
        // 210.
        return pick.Spell is not null
            ? new AiTradeOffer(AiGiftKind.Spell, pick.Spell, "", pick.BuyGold + relation)
            : null;
    }

    /// <summary>
    /// PlayerEnd.AI_diplo's gold gift: the relation converted at
    /// <see cref="GoldPerRelation"/>, given to a non-ally only when the gold
    /// covers it.
    /// </summary>
    public static AiTradeOffer? Gold(bool allies, int relation, int gold)
    {
        // Relation 60 makes 120 gold. An ally, or a treasury under 120, gets no gold gift.
        int coin = relation * GoldPerRelation;
        return !allies && coin <= gold ? new AiTradeOffer(AiGiftKind.Gold, "", "", coin) : null;
    }
}
