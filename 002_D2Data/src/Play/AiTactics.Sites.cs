using D2.Rules.Battle;
using D2.Rules.Magic;
using D2.Rules.Map;
using D2.Rules.Rng;

namespace D2.Data.Play;

/// <summary>
/// The tactical AI's site decisions: once a day per player, what every group should do about the sites it stands
/// near or could walk to – visit a trainer, merchant, mage site or ruin, enter an own fort, attack another group.
/// </summary>
public static partial class AiTactics
{
    /// <summary>
    /// The cell a group heads for to reach a site: the site's anchor cell at distance 3.
    /// </summary>
    public static (int X, int Y) SiteEntrance(MapSite site)
    {
        ArgumentNullException.ThrowIfNull(site);
        return AiTacticScore.AnchorCell(site.X, site.Y, SiteSize);
    }

    // A visitable place: a merchant, trainer or mage site, or the kind between them.
    private static bool IsPlace(SiteKind kind) =>
        kind is >= SiteKind.Merchant and <= SiteKind.Mage;

    /// <summary>
    /// Every visitable site that is not gone, nearest first.
    /// </summary>
    public static IReadOnlyList<MapSite> PlaceTargets(GameSession session, AiTacticTurn turn, MapStack stack)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(turn);
        ArgumentNullException.ThrowIfNull(stack);
        var map = session.Map;
        return Nearest(map.Sites.Where(s => IsPlace(s.Kind) && !s.Gone), s => { var (x, y) = SiteEntrance(s); return (s.Id, x, y); }, Position(map, stack), turn);
    }

    /// <summary>
    /// Visits to trainers while something in the group is trainable. On the higher difficulties the AI needs some
    /// gold and a reason to train first.
    /// </summary>
    private static IEnumerable<(AiTacticOption Option, double Score)> VisitTrainers(
        GameSession session, AiTacticTurn turn, MapStack stack)
    {
        var map = session.Map;
        // Groups whose owner has been captured produce no trainer options.
        if (map.Players.TryGetValue(stack.Owner, out var owner) && owner.CapturedBy.Length > 0) yield break;
        // The higher difficulties are those whose suggested level is at least
        // AiStackUnits.HighSuggestedLevel. The same test recurs in Trainable and MerchantWants.
        var high = session.State.Info.SuggestedLevel >= AiStackUnits.HighSuggestedLevel;
        // On the higher difficulties, trainer visits also need at least 500 gold in the turn's
        // purse.
        if (high && (turn.Purse.Gold < TrainerHighLevelGold || !TrainerWanted(session, turn, stack)))
            yield break;
        var self = Position(map, stack);
        foreach (var site in PlaceTargets(session, turn, stack))
        {
            // Trainable does not depend on the site, so either every trainer passes this test or
            // none does.
            if (site.Kind != SiteKind.Trainer || !Trainable(session, turn, stack)) continue;
            var (x, y) = SiteEntrance(site);
            var memo = turn.Memo.Status(stack.Id, site.Id, x, y, turn.Day);
            var score = AiTacticEval.VisitTrainer(turn.Weights, AiTacticScore.Influence(turn.Grid, x, y),
                Cheb(self, (x, y)), turn.CapturedByOther(stack.Id, site.Id), high, memo);
            yield return (new AiTacticOption(AiActionType.VisitTrainer, stack.Id, site.Id, x, y), score);
        }
    }

    /// <summary>
    /// Whether anything in the group may be trained and the purse can pay for one level of it.
    /// </summary>
    public static bool Trainable(GameSession session, AiTacticTurn turn, MapStack stack)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(turn);
        ArgumentNullException.ThrowIfNull(stack);
        var high = session.State.Info.SuggestedLevel >= AiStackUnits.HighSuggestedLevel;
        foreach (var id in stack.UnitIds)
        {
            if (session.TrainRefusal(stack.Owner, id) is not null
                || session.TrainingRate(id) is not { } rate)
                continue;
            var cost = SiteTrade.AiTraining(rate, 1, high, session.State.Info.Difficulty).Item1;
            // Returns on the first unit whose one-level training the purse covers.
            if (!Economy.NotEnough(turn.Purse, cost)) return true;
        }
        return false;
    }

    /// <summary>
    /// The reason to send a group to its trainer on the higher difficulties: no human group among the turn's
    /// other forces, or the group is less than half as strong as the first one found.
    /// </summary>
    public static bool TrainerWanted(GameSession session, AiTacticTurn turn, MapStack stack)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(turn);
        ArgumentNullException.ThrowIfNull(stack);
        var map = session.Map;
        var other = turn.Forces.Others
            .Select(id => map.Stacks.GetValueOrDefault(id))
            .FirstOrDefault(s => s is not null && map.Players.TryGetValue(s.Owner, out var p) && p.IsHuman);
        // With no human group among the other forces, the group is always sent to train.
        if (other is null) return true;
        // Each side's strength is computed against the other side's unit count.
        var strength = GroupStrength(session, stack, true, other.UnitIds.Count, true);
        var otherStrength = GroupStrength(session, other, false, stack.UnitIds.Count, true);
        // Example: own strength 300 against 700 gives 300 < 350, so training is wanted.
        return strength < otherStrength * TrainerHumanRatio;
    }

    /// <summary>
    /// Trains every unit of the stack the site will train, the cost taken from the turn's purse.
    /// </summary>
    public static IReadOnlyList<string> TrainAtSite(
        GameSession session, AiTacticTurn? turn, string stackId, string siteId)
    {
        ArgumentNullException.ThrowIfNull(session);
        // An unknown stack trains nothing.
        if (!session.Map.Stacks.TryGetValue(stackId, out var stack)) return [];
        var trained = new List<string>();
        foreach (var id in stack.UnitIds)
        {
            if (session.TrainRefusal(stack.Owner, id) is not null) continue;
            // The purse is not checked here. The amount actually spent comes back through spent
            // and is charged to the turn only when one is given.
            session.Train(stackId, siteId, id, out var spent, true);
            turn?.Spend(spent);
            trained.Add(id);
        }
        return trained;
    }

    /// <summary>
    /// Visits to merchants without a mission while the group wants at least one item; options the evaluator
    /// rules out, and adjacent merchants the group has no move left for, are skipped.
    /// </summary>
    private static IEnumerable<(AiTacticOption Option, double Score)> VisitMerchants(
        GameSession session, AiTacticTurn turn, MapStack stack)
    {
        var map = session.Map;
        if (map.Players.TryGetValue(stack.Owner, out var owner) && owner.CapturedBy.Length > 0) yield break;
        var self = Position(map, stack);
        foreach (var site in PlaceTargets(session, turn, stack))
        {
            if (site.Kind != SiteKind.Merchant || site.Mission) continue;
            var wants = MerchantWants(session, stack);
            if (wants < 1) continue;
            var (x, y) = SiteEntrance(site);
            var score = AiTacticEval.VisitMerchant(turn.Weights, AiTacticScore.Influence(turn.Grid, x, y),
                Cheb(self, (x, y)), site.Mission, MerchantCanBuy(session, turn, stack, site), wants,
                turn.Memo.Status(stack.Id, site.Id, x, y, turn.Day),
                turn.Memo.Status(stack.Id, site.Id, x, y, turn.Day - 1));
            // This exact value is what the evaluator returns for a ruled-out option. It is
            // compared with ==, so the constant here must match the evaluator's bit for bit.
            if (score == -2.000666666e6) continue;
            // Adjacent means a Chebyshev distance of at most 1. From (5,5), the entrance (6,4) is
            // adjacent. Only adjacent sites require a move point left; farther ones are still
            // offered.
            var adjacent = Cheb(self, (x, y)) <= 1;
            if (adjacent && stack.Move < 1) continue;
            yield return (new AiTacticOption(AiActionType.VisitMerchant, stack.Id, site.Id, x, y,
                Direct: adjacent), score);
        }
    }

    /// <summary>
    /// How many items the group wants: its unit count less the items it carries; on the higher difficulties link
    /// items are not counted as carried.
    /// </summary>
    public static int MerchantWants(GameSession session, MapStack stack)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(stack);
        var wants = stack.Items.Count;
        if (session.State.Info.SuggestedLevel >= AiStackUnits.HighSuggestedLevel)
            wants -= stack.Items
                .Select(session.ItemOf).Count(it => it is not null && it.Category == ItemCategory.Valuable);
        // Can be zero or negative when the group carries more items than it has units. Callers
        // skip below 1, and the buying loop then never runs. Example on a higher difficulty: 4
        // units and 3 items, 1 of them a link item, gives 2 carried and 2 wanted.
        return stack.UnitIds.Count - wants;
    }

    /// <summary>
    /// Whether at least one item in the merchant's stock is affordable from the turn's purse.
    /// </summary>
    public static bool MerchantCanBuy(GameSession session, AiTacticTurn turn, MapStack stack, MapSite site)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(turn);
        ArgumentNullException.ThrowIfNull(stack);
        ArgumentNullException.ThrowIfNull(site);
        var items = session.Book.Items;
        // Stock rows with no copies left, or whose item is not in the book, are ignored.
        return site.Stock.Any(r =>
            r.Count > 0 && items.TryGetValue(r.Item, out var item)
            && !Economy.NotEnough(turn.Purse, session.ItemPrice(stack, item)));
    }

    /// <summary>
    /// Buys random pieces from the merchant's stock until the group wants no more or the stock is exhausted,
    /// skipping what the purse cannot pay for.
    /// </summary>
    public static IReadOnlyList<string> BuyAtMerchant(
        GameSession session, AiTacticTurn? turn, IRng rng, string stackId, string siteId)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(rng);
        var map = session.Map;
        if (!map.Stacks.TryGetValue(stackId, out var stack)
            || map.Sites.FirstOrDefault(s => Same(s.Id, siteId)) is not { Kind: SiteKind.Merchant } site)
            return [];
        var items = session.Book.Items;
        var wants = MerchantWants(session, stack);
        // Each stock row becomes Count copies of its item id, so a uniform pick favours items with
        // more copies. Negative counts add nothing.
        var pieces = site.Stock.SelectMany(r => Enumerable.Repeat(r.Item, Math.Max(r.Count, 0))).ToList();
        var bought = new List<string>();
        var pool = turn?.Purse ?? map.Players[stack.Owner].Bank;
        while (bought.Count < wants && pieces.Count > 0)
        {
            // Every drawn piece is removed, even one that is unaffordable or unknown. No piece is
            // drawn twice, and the loop ends once the list is empty.
            var pick = rng.Next(pieces.Count);
            var id = pieces[pick];
            pieces.RemoveAt(pick);
            if (!items.TryGetValue(id, out var item)) continue;
            var price = session.ItemPrice(stack, item);
            if (Economy.NotEnough(pool, price)) continue;
            session.BuyItem(stackId, siteId, id);
            // The local pool is reduced as well, so later affordability checks see the gold
            // already spent. The turn's purse is reduced separately below.
            pool = Treasury.Pay(pool, price);
            turn?.Spend(price);
            bought.Add(id);
        }
        return bought;
    }

    /// <summary>
    /// Visits to mage sites, scored on whether any spell there is buyable and whether the player's spell count
    /// differs from the mean; options the evaluator rules out, and adjacent sites the group has no move left for,
    /// are skipped.
    /// </summary>
    private static IEnumerable<(AiTacticOption Option, double Score)> VisitMages(
        GameSession session, AiTacticTurn turn, MapStack stack)
    {
        var map = session.Map;
        if (map.Players.TryGetValue(stack.Owner, out var owner) && owner.CapturedBy.Length > 0) yield break;
        var self = Position(map, stack);
        foreach (var site in PlaceTargets(session, turn, stack))
        {
            if (site.Kind != SiteKind.Mage) continue;
            var (x, y) = SiteEntrance(site);
            var useful = MageBuyable(session, turn.Purse, stack, site).Count > 0;
            var deficit = SpellDeficit(session, stack.Owner);
            var score = AiTacticEval.VisitMage(turn.Weights, AiTacticScore.Influence(turn.Grid, x, y),
                Cheb(self, (x, y)), turn.CapturedByOther(stack.Id, site.Id),
                turn.Memo.Status(stack.Id, site.Id, x, y, turn.Day),
                turn.Memo.Status(stack.Id, site.Id, x, y, turn.Day - 1),
                useful, deficit != 0);
            // Same exact-match test for the evaluator's ruled-out score as for merchants.
            if (score == -2.000666666e6) continue;
            var adjacent = Cheb(self, (x, y)) <= 1;
            if (adjacent && stack.Move < 1) continue;
            yield return (new AiTacticOption(AiActionType.VisitMage, stack.Id, site.Id, x, y,
                Direct: adjacent), score);
        }
    }

    /// <summary>
    /// The mean number of known spells among the players not captured, less the given player's own count.
    /// With no such players it is the negated own count.
    /// </summary>
    public static int SpellDeficit(GameSession session, string playerId)
    {
        ArgumentNullException.ThrowIfNull(session);
        var whole = session.Map.Players.Values.Where(p => p.CapturedBy.Length == 0).ToList();
        var own = session.Map.Players.TryGetValue(playerId, out var p) ? p.KnownSpells.Count : 0;
        // Integer division truncates the mean. Counts 3, 4 and 6 give 13 / 3 = 4, so a player
        // knowing 3 has a deficit of 1 and one knowing 6 has -2.
        return whole.Count == 0 ? -own : whole.Sum(p => p.KnownSpells.Count) / whole.Count - own;
    }

    /// <summary>
    /// The spells at a site the buyer's owner does not know yet and can pay for, both at the owner's price and at
    /// the buy price out of the given purse.
    /// </summary>
    public static IReadOnlyList<string> MageBuyable(
        GameSession session, Bank purse, MapStack buyer, MapSite site)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(buyer);
        ArgumentNullException.ThrowIfNull(site);
        var book = session.Book;
        if (!session.Map.Players.TryGetValue(buyer.Owner, out var player)) return [];
        // A spell must pass two checks: the owner's bank at the owner's price, and the given purse
        // at the buy price.
        return site.Spells.Where(id => book.Spells.TryGetValue(id, out var spell)
                && !player.KnownSpells.Contains(id, StringComparer.OrdinalIgnoreCase)
                && !Economy.NotEnough(player.Bank, session.SpellPrice(buyer, spell))
                && !Economy.NotEnough(purse, Treasury.SpellBuyPrice(spell)))
            .ToList();
    }

    /// <summary>
    /// Buys shuffled spells from the mage site until the player's spell deficit (at least one) is covered or the
    /// list runs out, skipping what the purse cannot pay for.
    /// </summary>
    public static IReadOnlyList<string> BuyAtMage(
        GameSession session, AiTacticTurn? turn, IRng rng, string stackId, string siteId)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(rng);
        var map = session.Map;
        if (!map.Stacks.TryGetValue(stackId, out var stack)
            || map.Sites.FirstOrDefault(s => Same(s.Id, siteId)) is not { Kind: SiteKind.Mage } site)
            return [];
        var pool = turn?.Purse ?? map.Players[stack.Owner].Bank;
        var shelf = MageBuyable(session, pool, stack, site).ToList();
        // Randomises the shelf order in place. Because the deficit caps the number bought, the
        // order decides which of the affordable spells are taken.
        for (var i = 1; i < shelf.Count; i++)
        {
            var j = rng.Next(i);
            (shelf[i], shelf[j]) = (shelf[j], shelf[i]);
        }
        // Clamped to at least 1, so a player at or above the mean still buys one spell when one is
        // affordable.
        var deficit = Math.Max(SpellDeficit(session, stack.Owner), 1);
        var bought = new List<string>();
        while (shelf.Count > 0 && deficit > 0)
        {
            var id = shelf[0];
            shelf.RemoveAt(0);
            // Every shelf id passed MageBuyable's lookup in the book, so this indexer finds it.
            var price = Treasury.SpellBuyPrice(session.Book.Spells[id]);
            // The shelf was filtered against the starting pool. This re-check catches spells that
            // became unaffordable after earlier purchases this visit.
            if (Economy.NotEnough(pool, price)) continue;
            session.BuySpell(stackId, siteId, id);
            pool = Treasury.Pay(pool, price);
            turn?.Spend(price);
            bought.Add(id);
            deficit--;
        }
        return bought;
    }

    /// <summary>
    /// Moves into the group's own forts that hold no stack, for a group that is not inside, not bound to water and
    /// not led by a summoner or illusion.
    /// </summary>
    internal static IEnumerable<(AiTacticOption Option, double Score)> EnterCityRoam(GameSession session, MapStack stack)
    {
        var map = session.Map;
        if (stack.Inside.Length > 0 || session.WaterOnly(stack) || SummonOrIllusionLeader(session, stack)) yield break;
        var self = Position(map, stack);
        foreach (var fort in OwnForts(map, stack))
        {
            // Forts already holding a stack are not offered.
            if (fort.StackId.Length > 0) continue;
            var entered = Entrance(fort);
            var d = Cheb(self, entered);
            // Every distance, including 0 and 1, is a move.
            var step = AiFortStep.Move;
            yield return (new AiTacticOption(AiActionType.EnterCityRoam, stack.Id, fort.Id,
                    entered.X, entered.Y, Fort: step), AiTacticEval.EnterCityRoam(d));
        }
    }

    /// <summary>
    /// Whether the stack's leader is of unit category 4 or 5 (summoner or illusion).
    /// </summary>
    private static bool SummonOrIllusionLeader(GameSession session, MapStack stack) =>
        session.Map.Units.TryGetValue(stack.LeaderId, out var leader)
        && session.Book.CategoryOf(leader.TypeId) is UnitCategory.Summon or UnitCategory.Illusion;

    /// <summary>
    /// Scores every stack on the map, in id order, as a summon target: neutral ones by distance, others only when
    /// of another subrace, visible and led by another leader subrace.
    /// </summary>
    internal static IEnumerable<(AiTacticOption Option, double Score)> SummonAttack(
        GameSession session, AiTacticTurn turn, MapStack stack)
    {
        var map = session.Map;
        var self = Position(map, stack);
        var water = session.WaterOnly(stack);
        var own = LeaderSubraceOf(session, stack);
        // Sorting by id makes the option order independent of the dictionary's enumeration order.
        foreach (var s in map.Stacks.Values.OrderBy(s => s.Id, StringComparer.OrdinalIgnoreCase))
        {
            // A water-bound group only considers targets standing on water.
            if (water && !session.IsWater(s.X, s.Y)) continue;
            var at = Position(map, s);
            var d = Cheb(self, at);
            double score;
            // Neutral stacks are scored by distance alone, without the subrace and visibility
            // checks.
            if (NeutralOwner(session, s.Owner)) score = AiTacticEval.SummonNeutral(true, d);
            else
            {
                // Skips stacks of the group's own subrace, invisible stacks, and stacks whose
                // leader subrace matches. Two leaderless stacks both read 0 and are skipped too.
                if (!(!Same(s.Subrace, stack.Subrace) && !session.Invisible(s.Id)) || LeaderSubraceOf(session, s) == own)
                    continue;
                var human = map.Players.TryGetValue(s.Owner, out var p) && p.IsHuman;
                score = AiTacticEval.SummonAttack(turn.Weights, false, human, Allied(session, stack.Owner, s.Owner), d);
            }
            yield return (new AiTacticOption(AiActionType.SummonAttack, stack.Id, s.Id, at.X, at.Y), score);
        }
    }

    /// <summary>
    /// The subrace of the stack's leader, 0 without one.
    /// </summary>
    private static int LeaderSubraceOf(GameSession session, MapStack stack) =>
        session.Map.Units.TryGetValue(stack.LeaderId, out var leader) ? session.Book.SubraceOf(leader.TypeId) : 0;

    /// <summary>
    /// The cell a group walks to for a ruin: the ruin's anchor cell at distance 3.
    /// </summary>
    public static (int X, int Y) RuinEntrance(MapSite ruin)
    {
        ArgumentNullException.ThrowIfNull(ruin);
        return AiTacticScore.AnchorCell(ruin.X, ruin.Y, RuinSize);
    }

    /// <summary>
    /// The ruins that are not gone and not looted, nearest first.
    /// </summary>
    public static IReadOnlyList<MapSite> RuinTargets(GameSession session, AiTacticTurn turn, MapStack stack)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(turn);
        ArgumentNullException.ThrowIfNull(stack);
        var map = session.Map;
        return Nearest(map.Sites.Where(r => r.Kind == SiteKind.Ruin && !r.Gone && r.LooterId.Length == 0),
            r => { var (x, y) = RuinEntrance(r); return (r.Id, x, y); }, Position(map, stack), turn);
    }

    /// <summary>
    /// The strengths of an attack on a ruin: the guards as defender, the group as attacker, the support around the
    /// ruin's entrance, and whether the group can damage the guards at all.
    /// </summary>
    public static AiAttackStrength RuinStrength(GameSession session, MapStack own, MapSite ruin)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(own);
        ArgumentNullException.ThrowIfNull(ruin);
        var attacker = GroupStrength(session, own, true, ruin.Guards.Count, false);
        var defender = UnitsStrength(session, ruin.Guards, false, own.UnitIds.Count, 0);
        var support = Support(session, own, RuinEntrance(ruin));
        var ownF = Fighters(session, own.UnitIds, false).ToList();
        var theirF = Fighters(session, ruin.Guards, false).ToList();
        return new AiAttackStrength(defender, attacker, support,
            AiStrength.CanDamage(ownF, theirF));
    }

    /// <summary>
    /// The summed strength of the stacks of other subraces, not on order 2, within the support range of a cell.
    /// When a defender is named and it is the strongest of them, the support is 0.
    /// </summary>
    private static double Support(
        GameSession session, MapStack own, (int X, int Y) at, string? defender = null)
    {
        var map = session.Map;
        // The window is clamped to the map. Its upper bounds are exclusive (compared with <), so a
        // stack exactly SupportRange cells right of or below the cell is not counted.
        var x0 = Math.Max(at.X - SupportRange, 0);
        var x1 = Math.Min(at.X + SupportRange, map.Size);
        var y0 = Math.Max(at.Y - SupportRange, 0);
        var y1 = Math.Min(at.Y + SupportRange, map.Size);
        var sum = 0.0;
        var bestStrength = 0.0;
        var best = "";
        foreach (var s in map.Stacks.Values
                     .Where(s => s.X >= x0 && s.X < x1 && s.Y >= y0 && s.Y < y1)
                     .Where(s => !Same(s.Subrace, own.Subrace) && s.Order != (int)StackOrder.Stand)
                     .OrderBy(s => s.Y).ThenBy(s => s.X))
        {
            var strength = GroupStrength(session, s, false, own.UnitIds.Count, false);
            sum += strength;
            if (strength > bestStrength) { (best, bestStrength) = (s.Id, strength); }
        }
        // With no stacks in range, best stays empty and the sum is 0. A named defender only zeroes
        // the support when it is the strongest stack found.
        return defender is not null && Same(best, defender) ? 0.0 : sum;
    }

    /// <summary>
    /// Whether any living unit of the group has a first attack of a fighting class.
    /// </summary>
    internal static bool GroupCanFight(GameSession session, MapStack stack) => stack.UnitIds.Any(id =>
    {
        // Missing or dead units (Hp 0 or below) never count as fighters.
        var attack = session.Map.Units.TryGetValue(id, out var row) && row.Hp > 0 ? FirstAttack(session, row) : null;
        return attack is { } a && AiTargets.IsDamaging(a.Class);
    });

    /// <summary>
    /// Visits to ruins for a group led by a unit of category 2 that can fight, scored on the attack's strength
    /// ratio, the influence at the entrance, the distance and yesterday's memory.
    /// </summary>
    private static IEnumerable<(AiTacticOption Option, double Score)> VisitRuins(
        GameSession session, AiTacticTurn turn, MapStack stack)
    {
        var map = session.Map;
        if (map.Players.TryGetValue(stack.Owner, out var owner) && owner.CapturedBy.Length > 0) yield break;
        // A leader type without a category reads as 0, so such groups never visit ruins.
        if (!map.Units.TryGetValue(stack.LeaderId, out var leader) || session.Book.CategoryOf(leader.TypeId).GetValueOrDefault() != UnitCategory.Leader)
            yield break;
        if (!GroupCanFight(session, stack)) yield break;
        var self = Position(map, stack);
        foreach (var ruin in RuinTargets(session, turn, stack))
        {
            var (x, y) = RuinEntrance(ruin);
            var p = RuinStrength(session, stack, ruin).P;
            var yesterday = turn.Memo.Status(stack.Id, ruin.Id, x, y, turn.Day - 1);
            yield return (new AiTacticOption(AiActionType.VisitRuin, stack.Id, ruin.Id, x, y),
                AiTacticEval.VisitRuin(turn.Weights, p, AiTacticScore.Influence(turn.Grid, x, y),
                    Cheb(self, (x, y)), turn.CapturedByOther(stack.Id, ruin.Id), yesterday));
        }
    }

}
