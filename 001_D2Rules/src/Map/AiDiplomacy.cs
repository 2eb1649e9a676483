using D2.Rules.Rng;

namespace D2.Rules.Map;

/// <summary>
/// The diplomacy procedures the AI runs on its own (PlayerEnd.pas).
/// </summary>
public static class AiDiplomacy
{
    /// <summary>The 5% floor below each chance.</summary>
    private const int MinChance = 5;

    /// <summary>
    /// Taken off the relation, together with the proposer's land share, in the
    /// alliance answer chance.
    /// </summary>
    private const int SharePenalty = 10;

    /// <summary>
    /// On turn one, a relation at or above this makes the AI's alliance offer
    /// certain.
    /// </summary>
    private const int FirstDayOfferRelation = 90;

    /// <summary>The map-exchange chance, percent.</summary>
    private const int ExchangeMapChance = 30;

    /// <summary>Gift chance as a share of relation, percent.</summary>
    private const int GiftPercent = 20;

    /// <summary>The number of gift kinds drawn.</summary>
    private const int GiftKinds = 3;

    /// <summary>The trade success chance's half height, in percent.</summary>
    private const double TradeHalf = 50d;

    /// <summary>
    /// The share of the map's land the race's own ground holds — the race's
    /// raw Share, before the proposer charge.
    /// </summary>
    public static int PlainLandShare(MapState map, int raceType)
    {
        // Only plain ground counts, both toward the land total and toward the race's own tiles.
        ArgumentNullException.ThrowIfNull(map);
        int terrain = Economy.TerrainOfRace(raceType);
        int land = 0;
        int own = 0;
        foreach (Tile tile in map.Tiles)
        {
            if (tile.Ground != Ground.Plain) continue;
            land++;
            if (tile.Terrain == terrain) own++;
        }

        // No plain tiles gives 0 instead of dividing by zero. The share truncates: 30 own of 120
        // plain tiles is 25, and 1 of 3 is 33.
        return land == 0 ? 0 : (int)(100d * own / land);
    }

    /// <summary>Yes in answer to an alliance proposal, percent.</summary>
    public static int AnswerAllianceChance(int relation, int proposerShare)
        => Math.Max(MinChance, relation - SharePenalty - proposerShare);

    /// <summary>The Yes answer to an alliance proposal.</summary>
    public static bool AnswerAlliance(IRng rng, int relation, int proposerShare)
    {
        ArgumentNullException.ThrowIfNull(rng);
        // Relation 60 against a proposer share of 25 gives 60 - 10 - 25 = 25%. Relation 30 with
        // the same share would give -5, so the 5% floor applies.
        return rng.Next(100) < AnswerAllianceChance(relation, proposerShare);
    }

    /// <summary>
    /// What buying a spell costs: its buy gold times its level plus one.
    /// </summary>
    public static int SpellTradePrice(int buyGold, int level) => buyGold * (level + 1);

    /// <summary>The trade's success chance, 0..100 (PlayerEnd.czywywyn).</summary>
    public static int TradeChance(int gold, int price)
    {
        // Below the price the chance is 100 - 50*gold/price, truncated before the subtraction. 50
        // of 100 gives 75, 1 of 3 gives 50 - (-33) = 83, and zero gold against a positive price
        // gives 100.
        if (gold < price) return 50 - (int)(TradeHalf * gold / price - TradeHalf);
        // Reached only when the price is zero or less. Zero gold against a zero price gives 50
        // here rather than dividing by zero.
        if (gold == 0) return (int)TradeHalf;
        // At or above the price the chance falls: equal gold gives 50, and 200 against a price of
        // 100 gives 25.
        return 50 + (int)(TradeHalf * price / gold - TradeHalf);
    }

    /// <summary>
    /// The player's trade offer, machine side: the gold cap, the known gate,
    /// the chance (PlayerEnd.czywywyn).
    /// </summary>
    public static bool AnswerTrade(IRng rng, int gold, int price, int aiGold, bool known)
    {
        ArgumentNullException.ThrowIfNull(rng);
        // These refusals return before any draw, so they take nothing from the random sequence.
        if (gold > aiGold || known) return false;
        return rng.Next(100) < TradeChance(gold, price);
    }

    /// <summary>The Yes answer to a map-exchange proposal.</summary>
    public static bool AnswerExchangeMap(IRng rng)
    {
        ArgumentNullException.ThrowIfNull(rng);
        return rng.Next(100) < ExchangeMapChance;
    }

    /// <summary>
    /// The AI's own alliance offer chance (PlayerEnd.AI_diplo): only above
    /// neutral relation, the alliance answer chance otherwise; a relation at
    /// or above 90 on turn 1 makes it certain. <c>null</c> asks no one.
    /// </summary>
    public static int? OfferChance(DiplomacyRules rules, int relation, int turn, int share)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // At or below Neutral there is no offer, and ShouldOffer takes no draw.
        if (relation <= rules.Neutral) return null;
        // Relation 95 gives 100 on turn 1; on turn 2 with a share of 25 it gives 60.
        return relation >= FirstDayOfferRelation && turn == 1
            ? 100
            : AnswerAllianceChance(relation, share);
    }

    /// <summary>Rolls <see cref="OfferChance"/>.</summary>
    public static bool ShouldOffer(IRng rng, DiplomacyRules rules, int relation, int turn, int share)
    {
        ArgumentNullException.ThrowIfNull(rng);
        // The draw happens only when a chance exists, so a null chance leaves the random sequence
        // untouched.
        return OfferChance(rules, relation, turn, share) is { } chance && rng.Next(100) < chance;
    }

    /// <summary>
    /// One ally's alliance-break chance (PlayerEnd.Zerwij): none while the AI may
    /// not break or the alliance is not past its span (halved when the AI holds
    /// more forts); then the years past it, capped, and doubled when stronger.
    /// </summary>
    public static int? BreakChance(
        Relation pair, int turn, int ownForts, int otherForts,
        int breakTurn = 10, int breakChance = 5)
    {
        if (pair.AiCannotBreak) return null;

        bool stronger = ownForts > otherForts;
        // Integer halving: a span of 10 becomes 5, and so does 11.
        int span = stronger ? breakTurn / 2 : breakTurn;
        int years = turn - pair.AllianceTurn;

        // Take breakTurn 10, breakChance 5 and an alliance 8 turns old. Equal forts give null (8
        // <= 10); more forts give min(3, 5) * 2 = 6. At 30 turns old the cap gives 5, or 10 when
        // stronger.
        return years <= span ? null : Math.Min(years - span, breakChance) * (stronger ? 2 : 1);
    }

    /// <summary>Rolls <see cref="BreakChance"/>.</summary>
    public static bool ShouldBreak(
        IRng rng, Relation pair, int turn, int ownForts, int otherForts,
        int breakTurn = 10, int breakChance = 5)
    {
        ArgumentNullException.ThrowIfNull(rng);
        // As with offers, a null chance takes no draw.
        return BreakChance(pair, turn, ownForts, otherForts, breakTurn, breakChance) is { } chance
               && rng.Next(100) < chance;
    }

    /// <summary>
    /// The gift roll's chance and kind (PlayerEnd.AI_diplo): only past
    /// Neutral, with a chance of a fifth of the relation; the kind is drawn
    /// after the presence.
    /// </summary>
    public static AiGiftKind? GiftRoll(IRng rng, DiplomacyRules rules, int relation)
    {
        ArgumentNullException.ThrowIfNull(rng);
        ArgumentNullException.ThrowIfNull(rules);
        // The first draw decides whether there is a gift, and the second, taken only after that
        // passes, picks the kind.
        if (relation <= rules.Neutral) return null;
        // Integer chance: relation 60 gives 12%, relation 7 gives 1%, and relation 4 or less gives
        // 0, so no gift.
        if (rng.Next(100) >= relation * GiftPercent / 100) return null;
        return (AiGiftKind)rng.Next(GiftKinds);
    }

    /// <summary>
    /// PlayerEnd.AI_diplo's chat branch: one message of <paramref name="messages"/>.
    /// </summary>
    public static int Chat(IRng rng, int messages)
    {
        ArgumentNullException.ThrowIfNull(rng);
        return rng.Next(messages);
    }

    /// <summary>
    /// One AI decision for one other race, PlayerEnd.AI_diplo's own order — break
    /// (allied), offer (unallied), hate on the first day, and its gift roll.
    /// A break or an offer ends the decision before the gift roll.
    /// </summary>
    /// <param name="otherShare">The other race's <c>PlainLandShare</c>.</param>
    /// <param name="pickGift">Picks the gift for the rolled kind; <c>null</c>
    /// still means a gift.</param>
    public static AiDiploDecision Evaluate(
        IRng rng,
        DiplomacyRules rules,
        Relation pair,
        int turn,
        int ownForts,
        int otherForts,
        int otherShare,
        int breakTurn = 10,
        int breakChance = 5,
        Func<AiGiftKind, AiTradeOffer?>? pickGift = null)
    {
        ArgumentNullException.ThrowIfNull(rng);
        ArgumentNullException.ThrowIfNull(rules);

        AiDiploAction action = AiDiploAction.None;
        // Break and Offer return at once and skip the gift roll and its draws. Which draws a
        // decision takes therefore depends on the branch.
        if (pair.Ally)
        {
            if (ShouldBreak(rng, pair, turn, ownForts, otherForts, breakTurn, breakChance))
                return new AiDiploDecision(AiDiploAction.Break, null);
        }
        else
        {
            if (ShouldOffer(rng, rules, pair.Current, turn, otherShare))
                return new AiDiploDecision(AiDiploAction.Offer, null);
            // Hate takes no draw and does not stop the gift roll below.
            if (turn == 1) action = AiDiploAction.Hate;
        }

        // The gift counts as the action only when nothing else was decided.
        AiGiftKind? gift = GiftRoll(rng, rules, pair.Current);
        // pickGift runs only when a kind was rolled.
        AiTradeOffer? offer = gift is { } kind && pickGift is not null ? pickGift(kind) : null;
        // Without pickGift any rolled kind counts as given. With it, a null pick means no gift,
        // though the rolled kind is still reported.
        bool gave = gift is not null && (pickGift is null || offer is not null);
        // Hate stays the action even when a gift was given.
        return new AiDiploDecision(action == AiDiploAction.None && gave ? AiDiploAction.Gift : action, gift, offer);
    }

    /// <summary>
    /// PlayerEnd.AI_diplo's loop: each pass evaluates every remaining race in
    /// ordinal order and notes the first that acted. A pass marked in
    /// <paramref name="economicByPass"/> is skipped; otherwise the noted race
    /// is recorded and removed, and a pass where none acted ends the loop.
    /// </summary>
    public static IReadOnlyList<AiDiploExecuted> RunPasses(
        IEnumerable<string> targets,
        IReadOnlyList<bool> economicByPass,
        Func<string, AiDiploDecision> evaluate)
    {
        ArgumentNullException.ThrowIfNull(targets);
        ArgumentNullException.ThrowIfNull(economicByPass);
        ArgumentNullException.ThrowIfNull(evaluate);

        // The ordinal sort fixes the order regardless of input order or culture.
        List<string> remaining = targets.Order(StringComparer.Ordinal).ToList();
        List<AiDiploExecuted> executed = [];
        for (int pass = 1; ; pass++)
        {
            AiDiploExecuted? acted = null;
            // Every remaining race is evaluated even after one acted, so each pass calls evaluate
            // once per race. Only the first that acted is kept.
            foreach (string target in remaining)
            {
                AiDiploDecision decision = evaluate(target);
                if (acted is null && decision.Action != AiDiploAction.None)
                    acted = new AiDiploExecuted(pass, target, decision);
            }

            // Passes count from 1, and a pass beyond the list is never skipped.
            bool drew = pass <= economicByPass.Count && economicByPass[pass - 1];
            // A skipped pass records and removes nothing, and it cannot end the loop even when no
            // race acted.
            if (drew) continue;

            // Each kept pass removes one race, so an empty list leaves acted null and ends the
            // loop.
            if (acted is null) return executed;
            executed.Add(acted);
            remaining.Remove(acted.Target);
        }
    }
}

/// <summary>
/// One decision the AI takes toward a single other race (PlayerEnd.AI_diplo):
/// break (allied), offer (unallied), hate on the first day, a gift — or nothing —
/// and its gift roll's kind. <paramref name="Offer"/> is the gift itself as it
/// was picked.
/// </summary>
public readonly record struct AiDiploDecision(
    AiDiploAction Action,
    AiGiftKind? Gift,
    AiTradeOffer? Offer = null);

/// <summary>
/// One step of <c>AiDiplomacy.RunPasses</c>' order — which race in which
/// pass — and the decision it took.
/// </summary>
public sealed record AiDiploExecuted(int Pass, string Target, AiDiploDecision Decision);
