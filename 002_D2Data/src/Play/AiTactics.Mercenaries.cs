/*
 * Scores and carries out AI mercenary hiring and noble (thief) actions. The option generators walk
 * mercenary sites, forts, foreign stacks and merchants and yield each as an option with a score
 * from AiTacticEval, dropping any whose score equals one exact value. HireAtMercs carries out a
 * hire: it first fills empty cells, and only at the high suggested level, when that hired nothing,
 * dismisses the weakest unit and hires a stronger one in its place. The hires share one spending
 * purse, passed by ref through TryHireAt and booked on the turn. ThiefVisit resolves a city to its
 * garrison, then picks an action through ThiefChoice, which feeds facts from ThiefFacts to
 * AiThief.
 */
namespace D2.Data.Play;

using D2.Rules.Map;

using D2.Rules.Battle;

using D2.Rules.Rng;

using D2.Rules.Units;

using D2.Rules.Magic;

public static partial class AiTactics
{
    private static bool CanTakeFromGarrison(GameSession session, MapSite fort, int free)
    {
        // Only guard ids still present in the unit table count. The answer is false when no guard
        // is outside the Guardian category, including an empty garrison. Otherwise it needs more
        // than one free cell, or any small guard. For example, with one free cell and only big
        // non-guardian guards, it returns false.
        MapState map = session.Map;
        var book = session.Book;
        var units = fort.Guards.Where(map.Units.ContainsKey).Select(id => map.Units[id]).ToList();
        if (!units.Any(u => book.CategoryOf(u.TypeId) != UnitCategory.Guardian))
        {
            return false;
        }

        return free > 1 || units.Any(u => book.Rules.Units.TryGetValue(u.TypeId, out UnitType? unit) && unit.SizeSmall);
    }

    private static IEnumerable<(AiTacticOption, double)> HireMercs(GameSession session, AiTacticTurn turn, MapStack stack)
    {
        MapState map = session.Map;
        var free = session.FreeCells(stack);
        // At the high suggested level a stack with no free cell may still hire by swapping out its
        // weakest unit, so only the low setting exits on a full stack.
        var high = session.State.Info.SuggestedLevel >= AiStackUnits.HighSuggestedLevel;
        if (!high && free == 0)
        {
            yield break;
        }

        // A stack whose owner has been captured by anyone never hires.
        if (map.Players.TryGetValue(stack.Owner, out var owner) && owner.CapturedBy.Length > 0)
        {
            yield break;
        }

        if (high && !TrainerWanted(session, turn, stack))
        {
            yield break;
        }

        var self = Position(map, stack);
        // Sites with an empty roster are skipped before any price is checked.
        foreach (var site in map.Sites.Where(s => s.Kind == SiteKind.Mercenaries && s.Roster.Count > 0))
        {
            if (!MercsAffordable(session, turn, stack, site, free))
            {
                continue;
            }

            (int X, int Y) at = SiteEntrance(site);
            var score = AiTacticEval.HireMercs(
                turn.Weights,
                AiTacticScore.Influence(turn.Grid, at.X, at.Y),
                Cheb(self, at),
                free,
                turn.CapturedByOther(stack.Id, site.Id),
                high,
                turn.Memo.Status(stack.Id, site.Id, at.X, at.Y, turn.Day));
            // Options scoring exactly this value are dropped rather than offered.
            if (score == -2.000666666e+06)
            {
                continue;
            }

            yield return (new AiTacticOption(AiActionType.HireMercs, stack.Id, site.Id, at.X, at.Y, null, false), score);
        }
    }

    public static bool MercsAffordable(GameSession session, AiTacticTurn turn, MapStack stack, MapSite site, int free)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(turn);
        ArgumentNullException.ThrowIfNull(site);
        // At the high level with no free cell, a site counts only when one of its offers can
        // replace the weakest unit. With free cells, any level falls through to the plain check.
        if (session.State.Info.SuggestedLevel >= AiStackUnits.HighSuggestedLevel && free == 0)
        {
            return site.Roster.Count > 0 && CanReplaceWeakest(session, turn.Purse, site, stack);
        }

        // Offers the book gives no hire price for are ignored; one priced offer the purse covers
        // is enough.
        return site.Roster.Any(o =>
        {
            var price = MercPrice(session, o);
            return price is not null && !Economy.NotEnough(turn.Purse, price);
        });
    }

    /// <summary>The non-leader unit with the lowest XP worth per cell (big units count half), with its XP worth.</summary>
    internal static (string Id, int Xp)? Weakest(GameSession session, MapStack stack)
    {
        var book = session.Book;
        (string Id, int Xp)? weakest = null;
        var weight = 0;
        // The leader is skipped, and so are ids missing from the unit table or that the book
        // cannot grow. Example: a small unit worth 50 XP weighs 50, while a big unit worth 80
        // weighs 40, so the big one is chosen, returned with its full 80.
        foreach (var id in stack.UnitIds)
        {
            if (Same(id, stack.LeaderId)
                || !session.Map.Units.TryGetValue(id, out MapUnit? unit)
                || book.Grown(unit.TypeId, unit.Level) is not { } grown)
            {
                continue;
            }

            var xp = grown.Type.XpKilled;
            var real = grown.Type.SizeSmall ? xp : xp / 2;
            // Ties keep the earlier unit, because an equal weight is skipped.
            if (weakest is not null && real >= weight)
            {
                continue;
            }

            weakest = (id, xp);
            weight = real;
        }

        return weakest;
    }

    /// <summary>
    /// An offer whose type and level the book cannot grow gets -1.
    /// </summary>
    private static int OfferXpKilled(GameSession session, MercenaryOffer offer)
        => session.Book.Grown(offer.UnitType, offer.Level)?.Type.XpKilled ?? -1;

    private static bool CanReplaceWeakest(GameSession session, Bank purse, MapSite site, MapStack stack)
    {
        // Needs a weakest unit and an affordable offer worth strictly more XP than the unhalved
        // worth of that unit.
        if (Weakest(session, stack) is not { } weak
            || !site.Roster.Any(offer =>
                OfferXpKilled(session, offer) > weak.Xp
                && MercPrice(session, offer) is { } price
                && !Economy.NotEnough(purse, price)))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Null when the book lists no hire price; otherwise the AI price, adjusted for the high
    /// setting and the difficulty.
    /// </summary>
    private static Bank? MercPrice(GameSession session, MercenaryOffer offer)
        => session.Book.HirePrice(offer.UnitType, offer.Level) is { } price
            ? SiteTrade.AiPrice(price, session.State.Info.SuggestedLevel >= AiStackUnits.HighSuggestedLevel, session.State.Info.Difficulty)
            : null;

    /// <summary>Hires at the named mercenary guild. Fills every free cell it can; at the high setting, when nothing was hired, dismisses the
    /// weakest unit and hires a stronger one in its place, one at a time while hiring succeeds.</summary>
    public static bool HireAtMercs(GameSession session, AiTacticTurn turn, IRng rng, string stackId, string siteId)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(rng);
        var map = session.Map;
        if (!map.Stacks.TryGetValue(stackId, out MapStack? stack) || map.Sites.FirstOrDefault(s => Same(s.Id, siteId)) is not { Kind: SiteKind.Mercenaries })
        {
            return false;
        }

        // The roster is copied, so the shuffles in TryHireAt reorder this copy rather than the
        // site roster. The same copy is reused for every cell.
        var roster = map.Sites.First(s => Same(s.Id, siteId)).Roster.ToList();
        // Without a turn, the owner's bank is used as the purse.
        var purse = turn?.Purse ?? map.Players[stack.Owner].Bank;
        var high = session.State.Info.SuggestedLevel >= AiStackUnits.HighSuggestedLevel;
        var any = false;
        if (session.FreeCells(stack) > 0)
        {
            // Six cells are tried in order, and every empty one gets a hire attempt with no XP
            // floor.
            for (var cell = 0; cell < 6; cell++)
            {
                if (EmptyCell(session, stackId, cell) && TryHireAt(session, turn, rng, stackId, siteId, roster, cell, ref purse, high, 0))
                {
                    any = true;
                }
            }
        }

        // Swapping happens only at the high level, and only when the filling pass hired nothing.
        if (any || !high)
        {
            return any;
        }

        var swappedIn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The weakest unit is looked up again on the current stack each round. The loop stops when
        // that unit was itself swapped in during this call, or when the dismissal returns anything
        // other than 0.
        while (Weakest(session, session.Map.Stacks[stackId]) is { } weak && !swappedIn.Contains(weak.Id) && session.DismissUnit(stackId, weak.Id) == 0)
        {
            var failed = false;
            for (var cell = 0; cell < 6 && !failed; cell++)
            {
                if (!EmptyCell(session, stackId, cell))
                {
                    continue;
                }

                // Replacements must be worth at least the XP of the dismissed unit. The first
                // failed cell ends both loops.
                if (!TryHireAt(session, turn, rng, stackId, siteId, roster, cell, ref purse, true, weak.Xp))
                {
                    failed = true;
                    continue;
                }

                any = true;
                var after = session.Map.Stacks[stackId];
                // The id now in the filled cell is recorded, so it is never dismissed later in
                // this call.
                swappedIn.Add(UnitCells.Of(after.UnitIds, after.Slots).Cells[cell]);
            }

            if (failed)
            {
                break;
            }
        }

        return any;
    }

    private static bool EmptyCell(GameSession session, string stackId, int cell)
    {
        var stack = session.Map.Stacks[stackId];
        // An empty id in the cell layout means the cell is free.
        return UnitCells.Of(stack.UnitIds, stack.Slots).Cells[cell].Length == 0;
    }

    private static bool TryHireAt(
        GameSession session, AiTacticTurn? turn, IRng rng, string stackId, string siteId,
        List<MercenaryOffer> roster, int cell, ref Bank purse, bool high, int minXp)
    {
        // Each entry from index 1 on is swapped with index rng.Next(i), so offers are tried in a
        // random order. The list is the caller's, so the order carries over to later cells.
        for (var i = 1; i < roster.Count; i++)
        {
            var j = rng.Next(i);
            (roster[i], roster[j]) = (roster[j], roster[i]);
        }

        foreach (var offer in roster)
        {
            if (MercPrice(session, offer) is not { } price)
            {
                continue;
            }

            if (high)
            {
                // At the high level, offers below the XP floor are skipped. A big unit needs an
                // even cell whose following cell is empty: cell 2 with cell 3 free fits, while
                // cell 3 never does.
                if (OfferXpKilled(session, offer) < minXp)
                {
                    continue;
                }

                var stack = session.Map.Stacks[stackId];
                if (session.Book.Grown(offer.UnitType, offer.Level) is { Type.SizeSmall: false } && (cell % 2 != 0 || UnitCells.Of(stack.UnitIds, stack.Slots).Cells[cell + 1].Length > 0))
                {
                    continue;
                }
            }

            // Affordability is checked against the running purse, which earlier hires in the same
            // call have already reduced.
            if (Economy.NotEnough(purse, price))
            {
                continue;
            }

            // At the high level the hire is checked again against the owner's real bank and the
            // session's own mercenary price.
            if (high && !MercHireable(session, stackId, siteId, offer))
            {
                continue;
            }

            // A placement refusal ends the attempt for this cell; no other offer is tried.
            if (session.PlaceRefusal(stackId, offer.UnitType, cell) is not null)
            {
                return false;
            }

            var ok = session.HireMercenary(stackId, siteId, offer.UnitType, cell, true) is null;
            // The price leaves the running purse and is booked on the turn.
            purse = Treasury.Pay(purse, price);
            turn?.Spend(price);
            return ok;
        }

        return false;
    }

    private static bool MercHireable(GameSession session, string stackId, string siteId, MercenaryOffer offer)
    {
        var map = session.Map;
        var stack = map.Stacks[stackId];
        // The site must still list an offer of the same unit type, and the session must quote a
        // price for this stack.
        if (map.Sites.FirstOrDefault(s => Same(s.Id, siteId)) is not { } site
            || !site.Roster.Any(o => Same(o.UnitType, offer.UnitType))
            || session.MercenaryPrice(stack, offer) is not { } purchased)
        {
            return false;
        }

        var price = SiteTrade.AiPrice(purchased, true, session.State.Info.Difficulty);
        // A type the book cannot grow is treated as small, needing one free cell; a big unit needs
        // two.
        var small = session.Book.Grown(offer.UnitType, offer.Level)?.Type.SizeSmall != false;
        return session.FreeCells(stack) >= (small ? 1 : 2)
            && !Economy.NotEnough(map.Players[stack.Owner].Bank, price);
    }

    private static IEnumerable<(AiTacticOption, double)> NobleCities(GameSession session, AiTacticTurn turn, MapStack stack)
    {
        MapState map = session.Map;
        var self = Position(map, stack);
        // Forts are visited in case-insensitive id order, so the options come out in a steady
        // order.
        foreach (var fort in Forts(map).OrderBy(f => f.Id, StringComparer.OrdinalIgnoreCase))
        {
            if (!FortUsable(map, fort) || Same(fort.Subrace, stack.Subrace))
            {
                continue;
            }

            (int X, int Y) at = Entrance(fort);
            // Thief actions are asked of the fort's garrison stack when it exists, otherwise of
            // the fort itself.
            var listTarget = fort.StackId.Length > 0 && map.Stacks.ContainsKey(fort.StackId) ? fort.StackId : fort.Id;
            // The memo status is passed for today and for yesterday.
            var score = AiTacticEval.NobleCity(
                turn.Weights,
                Allied(session, stack.Owner, fort.Owner),
                NeutralOwner(session, fort.Owner),
                SpyRiotSteal(session.ThiefActions(stack.Id, listTarget)),
                AiTacticScore.Influence(turn.Grid, at.X, at.Y),
                Cheb(self, at),
                turn.Memo.Status(stack.Id, fort.Id, at.X, at.Y, turn.Day),
                turn.Memo.Status(stack.Id, fort.Id, at.X, at.Y, turn.Day - 1));
            if (score == -2.000666666e+06)
            {
                continue;
            }

            // The last flag is set when the target entrance is at most one cell away.
            yield return (new AiTacticOption(AiActionType.NobleCity, stack.Id, fort.Id, at.X, at.Y, null, Cheb(self, at) <= 1), score);
        }
    }

    private static IEnumerable<(AiTacticOption, double)> NobleStacks(GameSession session, AiTacticTurn turn, MapStack stack)
    {
        MapState map = session.Map;
        var self = Position(map, stack);
        string moveTarget = OrderOf(stack).target;
        bool summonLeader = SummonLeader(session, stack);
        // Only stacks of other owners are candidates; Nearest decides which of them are scored.
        var others = map.Stacks.Values.Where(s => !Same(s.Owner, stack.Owner));
        foreach (var target in Nearest(others, s => { var p = Position(map, s); return (s.Id, p.X, p.Y); }, self, turn))
        {
            (int X, int Y) at = Position(map, target);
            var actions = session.ThiefActions(stack.Id, target.Id);
            // The facts include whether the target is invisible, has a non-empty Inside, is
            // neutral, is this stack's current move target, and belongs to a human player.
            var score = AiTacticEval.NobleStack(turn.Weights, new AiNobleStackFacts(
                session.Invisible(target.Id),
                target.Inside.Length > 0,
                NeutralOwner(session, target.Owner),
                Same(target.Id, moveTarget),
                summonLeader,
                Allied(session, stack.Owner, target.Owner),
                map.Players.TryGetValue(target.Owner, out MapPlayer? owner) && owner.IsHuman,
                SpyRiotSteal(actions),
                // Only a duel is open, and the target's leader carries a rod.
                actions.Count > 0 && actions.All(a => a == ThiefAction.Duel) && RodLeader(session, target),
                AiTacticScore.Influence(turn.Grid, at.X, at.Y),
                Cheb(self, at),
                turn.Memo.Status(stack.Id, target.Id, at.X, at.Y, turn.Day),
                turn.Memo.Status(stack.Id, target.Id, at.X, at.Y, turn.Day - 1)));
            if (score == -2.000666666e+06)
            {
                continue;
            }

            yield return (new AiTacticOption(AiActionType.NobleStack, stack.Id, target.Id, at.X, at.Y, null, Cheb(self, at) <= 1), score);
        }
    }

    /// <summary>
    /// A noble carrying items gives them at the merchant; otherwise it trades there, which needs an open thief
    /// action against the shop.
    /// </summary>
    private static IEnumerable<(AiTacticOption, double)> NobleMerchants(GameSession session, AiTacticTurn turn, MapStack stack)
    {
        MapState map = session.Map;
        var self = Position(map, stack);
        foreach (MapSite site in PlaceTargets(session, turn, stack))
        {
            // Place targets other than merchants are ignored here.
            if (site.Kind != SiteKind.Merchant)
            {
                continue;
            }

            (int X, int Y) at = SiteEntrance(site);
            int influence = AiTacticScore.Influence(turn.Grid, at.X, at.Y);
            int today = turn.Memo.Status(stack.Id, site.Id, at.X, at.Y, turn.Day);
            int yesterday = turn.Memo.Status(stack.Id, site.Id, at.X, at.Y, turn.Day - 1);
            var score = stack.Items.Count > 0
                ? AiTacticEval.NobleMerchantGive(turn.Weights, influence, Cheb(self, at), today, yesterday)
                : AiTacticEval.NobleMerchantTrade(turn.Weights, session.ThiefActions(stack.Id, site.Id).Count > 0,
                    influence, Cheb(self, at), today, yesterday);
            if (score == -2.000666666e+06)
            {
                continue;
            }

            yield return (new AiTacticOption(AiActionType.NobleMerchant, stack.Id, site.Id, at.X, at.Y, null, Cheb(self, at) <= 1), score);
        }
    }

    private static bool SpyRiotSteal(IReadOnlyList<ThiefAction> actions)
        => actions.Any(a => a is ThiefAction.Bribe or ThiefAction.StealItem or ThiefAction.RiotCity);

    private static bool EnemyExists(GameSession session, string playerId)
    {
        MapState map = session.Map;
        IReadOnlyList<string> spied = map.Players.TryGetValue(playerId, out MapPlayer? player) ? player.Spied : Array.Empty<string>();
        // Counts any other, non-neutral player that is not in this player's Spied list, compared
        // case-insensitively. An unknown player has an empty Spied list.
        return map.Players.Keys.Any(p => !Same(p, playerId) && !NeutralOwner(session, p) && !spied.Contains(p, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>Carries out a thief's visit to a target: reports an incorruptible target, cancels when no action is open or chosen, otherwise performs the chosen action.</summary>
    public static ThiefReport? ThiefVisit(GameSession session, IRng rng, string stackId, string targetId)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(rng);
        MapState map = session.Map;
        if (!map.Stacks.ContainsKey(stackId))
        {
            return null;
        }

        // A city target is swapped for its garrison stack before anything else is asked, so every
        // later check sees the same id.
        targetId = ThiefTargetOf(session, targetId);

        // The incorruptible check comes before the list of open actions.
        if (session.ThiefIncorruptible(stackId, targetId))
        {
            return new ThiefReport(ThiefAction.Bribe, targetId, null, default, false, 0, true);
        }

        IReadOnlyList<ThiefAction> actions = session.ThiefActions(stackId, targetId);
        // Without open actions, cancel is called with true; a failed choice later cancels with
        // false.
        if (actions.Count == 0)
        {
            session.ThiefCancel(stackId, true);
            return null;
        }

        ITurnObserver? spectator = session.Observer;
        if (spectator is not null)
        {
            (int X, int Y) at = map.Stacks.TryGetValue(targetId, out MapStack? tg)
                ? (tg.X, tg.Y)
                : PathFinder.EntranceOf(map, targetId) ?? (map.Stacks[stackId].X, map.Stacks[stackId].Y);
            spectator.Happened(new TurnSight(TurnSightKind.NobleAction, map.Stacks[stackId].Owner, at.X, at.Y, stackId, false));
        }

        if (ThiefChoice(session, rng, stackId, targetId) is not (var act, var item))
        {
            session.ThiefCancel(stackId, false);
            return null;
        }

        return session.Thief(stackId, targetId, act, rng, item);
    }

    /// <summary>Names the garrison stack of the city the target names, when it has one; otherwise the target itself.</summary>
    public static string ThiefTargetOf(GameSession session, string targetId)
    {
        ArgumentNullException.ThrowIfNull(session);
        MapState map = session.Map;
        // Only a capital or village with a non-empty StackId that still exists maps to that stack.
        // Other site kinds, and unknown ids, are returned unchanged.
        return map.Sites.FirstOrDefault(f => Same(f.Id, targetId)) is { Kind: SiteKind.Capital or SiteKind.Village, StackId: { Length: > 0 } g } && map.Stacks.ContainsKey(g) ? g : targetId;
    }

    /// <summary>Picks the thief action for a target and, for a theft, the item it takes.</summary>
    public static (ThiefAction Action, string? Item)? ThiefChoice(GameSession session, IRng rng, string stackId, string targetId)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(rng);
        MapState map = session.Map;
        if (!map.Stacks.TryGetValue(stackId, out MapStack? stack))
        {
            return null;
        }

        IReadOnlyList<ThiefAction> available = session.ThiefActions(stackId, targetId);
        var assist = OrderOf(stack).Item1 == StackOrder.Assist;
        // The diplomat flag is set when the book gives the owner's lord category 2.
        var diplomat = map.Players.TryGetValue(stack.Owner, out MapPlayer? owner) && session.Book.LordCategory(owner.LordId) is 2;
        if (AiThief.Choose(assist, diplomat, available, ThiefFacts(session, stack, targetId), rng) is not { } c)
        {
            return null;
        }

        // An item theft takes the item at the chosen index of the target stack, when the index is
        // in range. A merchant theft takes the dearest stocked item of the site. Otherwise the
        // item is null.
        return (c.Action, c.ItemIndex is { } i && c.Action is ThiefAction.StealItem && map.Stacks.TryGetValue(targetId, out MapStack? t) && i >= 0 && i < t.Items.Count ? t.Items[i] : c.Action is ThiefAction.StealMerchant && map.Sites.FirstOrDefault(s => Same(s.Id, targetId)) is { } st ? DearestStock(session, st) : null);
    }

    private static AiThiefTarget ThiefFacts(GameSession session, MapStack thief, string targetId)
    {
        MapState map = session.Map;
        // An unknown target kind is treated as a fortification, which also counts as having a
        // group with no stack.
        var kind = session.ThiefKindOf(targetId) ?? ThiefTargetKind.Fortification;
        ThiefTargetState? state = session.ThiefTarget(thief.Owner, targetId);
        // The thief's gold is 0 when its owner is missing. A bribe counts as affordable only when
        // its cost is strictly below that gold.
        long purse = map.Players.TryGetValue(thief.Owner, out MapPlayer? thiefOwner) ? thiefOwner.Bank.Gold : 0;
        MapStack? group = map.Stacks.GetValueOrDefault(targetId);
        MapSite? site = map.Sites.FirstOrDefault(s => Same(s.Id, targetId));
        return new AiThiefTarget
        {
            Kind = kind,
            DuelAllowed = group is not null && !session.LeaderAbilitiesOf(group).Contains(13),
            HasGroup = group is not null || kind == ThiefTargetKind.Fortification,
            UnitCount = group?.UnitIds.Count ?? site?.Guards.Count ?? 0,
            ItemCount = group?.Items.Count ?? 0,
            BribeAffordable = state is not null && state.BribeCost < purse,
            SpellToSteal = state?.HasSpellToSteal ?? false,
            MerchantStocked = site is { Kind: SiteKind.Merchant } && site.Stock.Any(r => r.Count > 0),
            MisfitUseful = MisfitUseful(session, group?.UnitIds ?? site?.Guards ?? (IReadOnlyList<string>)[]),
            DuelWeakLeader = group is not null && DuelWeakLeader(session, group.LeaderId),
            OwnerNeutral = site is not null && NeutralOwner(session, site.Owner),
        };
    }

    /// <summary>A unit's first attack as its grown type names it, or null.</summary>
    private static AttackType? FirstAttack(GameSession session, MapUnit unit)
    {
        var attack = session.Book.Grown(unit.TypeId, unit.Level)?.Type.AttackId;
        // A missing or empty attack id gives null; otherwise the lookup result is returned as it
        // is.
        return attack is { Length: > 0 } && session.Book.Rules.Attacks.GetValueOrDefault(attack) is var value
            ? value
            : null;
    }

#pragma warning disable SA1008, SA1010

    /// <summary>A group of two or more that holds a small unit whose first attack has reach 1 or 2.</summary>
    private static bool MisfitUseful(GameSession session, IReadOnlyList<string> group) =>
        group.Count >= 2 && group.Any(id => session.Map.Units.TryGetValue(id, out MapUnit? unit)
            && session.Book.Grown(unit.TypeId, unit.Level)?.Type is { SizeSmall: true }
            && FirstAttack(session, unit) is { Reach: 1 or 2 });
#pragma warning restore SA1008, SA1010

    /// <summary>A leader below the duel HP limit whose first attack is weak plain single-reach damage or of a support class.</summary>
    private static bool DuelWeakLeader(GameSession session, string leaderId)
    {
        // Missing leaders, leaders at or above the HP limit, and leaders without a first attack
        // never count.
        if (!session.Map.Units.TryGetValue(leaderId, out MapUnit? unit)
            || unit.Hp >= DuelLeaderHp
            || FirstAttack(session, unit) is not { } attack)
        {
            return false;
        }

        // The support-class test stands alone: it applies whatever the reach or damage.
        return attack.Reach == 1 && attack.Class == AttackClass.Damage && attack.QtyDamage < DuelWeakDamage || DuelSupportClasses.Contains(attack.Class);
    }

    /// <summary>The stocked item with the highest buy price at a shop; the first one on ties.</summary>
    public static string? DearestStock(GameSession session, MapSite site)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(site);
        IReadOnlyDictionary<string, Item> items = session.Book.Items;
        string? chosen = null;
        var dearest = Bank.Zero;
        // Rows with a zero count are skipped. An item missing from the book is priced at zero. The
        // first stocked row is always taken, and a later row replaces it only when the current
        // dearest price falls short of the new one.
        foreach (MerchantStock stock in site.Stock.Where(r => r.Count > 0))
        {
            Bank price = items.TryGetValue(stock.Item, out Item? item) ? Treasury.ItemBuyPrice(item) : Bank.Zero;
            if (chosen is null || Economy.NotEnough(dearest, price))
            {
                (chosen, dearest) = (stock.Item, price);
            }
        }

        return chosen;
    }
}
