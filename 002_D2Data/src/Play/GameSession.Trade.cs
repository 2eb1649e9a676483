/*
 * Handles AI trade offers, gold and tribute between players, and swapping units between groups,
 * where a group is either a map stack or the guards of a site. A trade answer runs
 * AnswerTradeOffer, then TradeRefusal, then SettleTrade. SettleTrade moves gold with
 * Treasury.Tribute, hands over the spell or item, shifts race relations and rebuilds State.Looks.
 * SwapRefusal and SwapUnits both run TrySwap, which draws on GroupCells, GroupArrange.Swap,
 * Pinned, LeaderDead and GroupCapacity. SwapUnits then writes both sides through SetCells. Changes
 * never edit the current map in place: they build copied collections, pass them to With and
 * Retold, and replace State.
 */
using D2.Data.Map;
using D2.Rules.Battle;
using D2.Rules.Map;
using D2.Rules.Magic;
using D2.Rules.Units;

namespace D2.Data.Play;

public sealed partial class GameSession
{
    /// <summary>
    /// Nothing happens when the recipient is human or either side has no race. Otherwise the AI
    /// recipient answers with Hate if the giver's race is at eternal war with its own, and with
    /// PlayerGiveGold if not.
    /// </summary>
    private void ReactToGold(string recipient, string giver, List<string> report)
    {
        if (IsHuman(recipient) || RaceTypeOf(recipient) is not { } a
            || RaceTypeOf(giver) is not { } b) return;
        bool eternal = Diplomacy.AtEternalWar(Map.Relations, b, a);
        Chat(recipient, giver,
            eternal ? AiMessage.Hate : AiMessage.PlayerGiveGold, report);
    }

    /// Игрок отвечает на предложение сделки. null — ответ ушёл; иначе —
    /// почему ответить нельзя (например, предложения уже нет).
    public string? AnswerTradeOffer(string fromAi, string humanId, bool accept,
        List<string>? report = null)
    {
        // Sender and recipient match case-insensitively, and only offers that carry a Trade count.
        // Only the first match is used.
        var offer = State.Offers.FirstOrDefault(o => o.Trade is not null
            && o.From.Equals(fromAi, StringComparison.OrdinalIgnoreCase)
            && o.To.Equals(humanId, StringComparison.OrdinalIgnoreCase));
        if (offer is null)
            return $"предложения сделки от {fromAi} игроку {humanId} нет";
        // The proposer counts as gone when it is missing from Players or has no race.
        bool gone = !Map.Players.ContainsKey(offer.From)
            || RaceTypeOf(offer.From) is null;
        // Refusal is checked only when accepting a live proposer, so declining always goes
        // through. A refused offer stays in State.Offers and can be answered again.
        if (accept && !gone &&
            TradeRefusal(humanId, offer.From, offer.Trade!) is { } refusal) return refusal;
        // The offer is removed by reference before settling, whether the proposer is gone or the
        // answer goes through.
        State = State with
        {
            Offers = [.. State.Offers.Where(o => o != offer)]
        };
        if (gone) return $"{offer.From} больше нет — предложение снято";
        // SettleTrade checks the refusal again, and its result is ignored here.
        SettleTrade(offer.From, humanId, offer.Trade!, accept, report);
        return null;
    }

    /// <summary>
    /// A spell is priced by AiDiplomacy.SpellTradePrice from its gold buy cost and level. An item
    /// is priced by ItemTradeValue.
    /// </summary>
    private int TradePrice(AiTradeOffer offer) => offer.Kind == AiGiftKind.Spell
        ? AiDiplomacy.SpellTradePrice((int)Book.Spells[offer.Object].BuyCost.Gold,
            Book.Spells[offer.Object].Level)
        : ItemTradeValue(offer.Object);

    /// Цена вещи по её ценности (талисман — с учётом оставшихся зарядов);
    /// неизвестная вещь ничего не стоит.
    private int ItemTradeValue(string item) =>
        Map.ItemTypes.TryGetValue(item, out var type)
        && Book.Items.TryGetValue(type, out var i)
            ? (int)Treasury.ItemValue(i, Map.TalismanCharges.GetValueOrDefault(item)).Gold
            : 0;

    /// <summary>
    /// The checks run in order, and the first failure is returned; null means the trade can go
    /// ahead. A spell trade ends after the gold and known-spell checks, so it needs no capital. For
    /// example, a payer with 50 gold facing an 80-gold offer gets "не хватает золота" before
    /// anything else is checked.
    /// </summary>
    private string? TradeRefusal(string payerId, string proposer, AiTradeOffer offer)
    {
        var m = Map;
        if (m.Players[payerId].Bank.Gold < offer.Gold) return "не хватает золота";
        if (offer.Kind == AiGiftKind.Spell)
            return m.Players[payerId].KnownSpells.Contains(offer.Object, StringComparer.OrdinalIgnoreCase)
                ? "заклинание уже известно" : null;
        // Предмет должен ещё лежать в указанном месте предлагающего.
        if (!m.Sites.Any(s => s.Id.Equals(offer.Container, StringComparison.OrdinalIgnoreCase)
            && s.Owner.Equals(proposer, StringComparison.OrdinalIgnoreCase)
            && s.Items.Contains(offer.Object, StringComparer.OrdinalIgnoreCase)))
            return "предмета больше нет";
        // An item trade also needs a payer capital, because SettleTrade puts the item there.
        return CapitalOf(payerId) is null ? "нет столицы, куда положить предмет" : null;
    }

    /// Сделка: payer платит proposer золото и получает заклинание или предмет.
    /// Возвращает, состоялась ли она.
    private bool SettleTrade(string proposer, string payerId, AiTradeOffer offer,
        bool accept, List<string>? report)
    {
        // When the trade is refused, accept is turned to false, so the report and the AI reply
        // show what really happened.
        if (accept && TradeRefusal(payerId, proposer, offer) == null)
        {
            var book = Book;
            var map = Map;
            // The players are copied into a case-insensitive dictionary, and the copy is edited.
            // The live map changes only when State is replaced below.
            var players = map.Players.ToDictionary(p => p.Key, p => p.Value,
                StringComparer.OrdinalIgnoreCase);
            // Treasury.Tribute moves offer.Gold from the payer's bank to the proposer's bank, and
            // both new banks are written back.
            var (payerGold, beneficiaryGold) = Treasury.Tribute(players[payerId].Bank,
                players[proposer].Bank, offer.Gold);
            players[proposer] = WithBank(players[proposer], beneficiaryGold);
            players[payerId] = WithBank(players[payerId], payerGold);

            var sites = map.Sites;
            int value;
            if (offer.Kind == AiGiftKind.Spell)
            {
                // Заклинание сразу становится известным плательщику.
                var payer = players[payerId];
                // The spell id is stored in upper case. TradeRefusal has already rejected spells
                // the payer knows, so no duplicate is added.
                players[payerId] = payer with
                {
                    KnownSpells = [.. payer.KnownSpells, offer.Object.ToUpperInvariant()]
                };
                // For diplomacy a spell is weighed by its buy cost in gold, while an item is
                // weighed by ItemTradeValue.
                value = (int)book.Spells[offer.Object].BuyCost.Gold;
            }
            else
            {
                value = ItemTradeValue(offer.Object);
                // Предмет уходит со склада предлагающего и ложится в столицу плательщика.
                var capital = CapitalOf(payerId)!.Id; // есть по TradeRefusal
                // One pass over the sites appends the item to the payer's capital and removes
                // entries equal to it from the proposer's container.
                sites = [.. sites.Select(s => Same(s.Id, capital)
                    ? s with { Items = s.Items.Append(offer.Object).ToArray() }
                    : Same(s.Id, offer.Container) ? s with { Items = [.. s.Items.Where(i => !Same(i, offer.Object))] } : s)];
            }

            // Relations shift between the proposer's race and the payer's race. The size of the
            // shift comes from Diplomacy.TradeValue over the item's value and the gold paid.
            var next = Diplomacy.Change(map.Relations, Diplomacy.PlayerRaces(map, book.Economy),
                book.Diplomacy, RaceTypeOf(proposer)!.Value, RaceTypeOf(payerId)!.Value,
                Diplomacy.TradeValue(book.Diplomacy, value, offer.Gold), false);
            // Players, sites and relations go into one new map. Looks is then rebuilt with the
            // current stacks.
            State = State with
            {
                Looks = Retold(Looks, With(map, players: players, sites: sites, relations: next.Relations),
                    Looks.Stacks)
            };
        }
        else accept = false;
        // The line is reported whether the trade is accepted or declined.
        report?.Add($"{payerId} {(accept ? "принимает" : "отклоняет")} сделку "
            + $"{proposer}: {offer.Object} за {offer.Gold}");
        // Only an AI proposer answers in chat.
        if (!IsHuman(proposer))
            Chat(proposer, payerId, accept ? AiMessage.TradeAccepted : AiMessage.TradeRefused, report);
        return accept;
    }

    /// <summary>
    /// Gold moves through Treasury.Tribute, then relations change through Diplomacy.Tribute for the
    /// gold amount. Both players must have a race, because of the ! on Value.
    /// </summary>
    private void PayTribute(string payerId, string recipientId, int gold)
    {
        var book = Book;
        var map = Map;
        var players = map.Players.ToDictionary(p => p.Key, p => p.Value,
            StringComparer.OrdinalIgnoreCase);
        var (payerBank, recipientBank) = Treasury.Tribute(players[payerId].Bank,
            players[recipientId].Bank, gold);
        players[payerId] = WithBank(players[payerId], payerBank);
        players[recipientId] = WithBank(players[recipientId], recipientBank);
        var next = Diplomacy.Tribute(map.Relations, Diplomacy.PlayerRaces(map, book.Economy),
            book.Diplomacy, RaceTypeOf(payerId)!.Value, RaceTypeOf(recipientId)!.Value, gold);
        State = State with
        {
            Looks = Retold(Looks, With(map, players: players, relations: next.Relations),
                Looks.Stacks)
        };
    }

    /// Столица игрока: первый её город. Без неё сделка не состоится.
    private MapSite? CapitalOf(string playerId) => Map.Sites.FirstOrDefault(s =>
        s.Kind == SiteKind.Capital && s.Owner.Equals(playerId, StringComparison.OrdinalIgnoreCase));

    /// Клетки отряда в основном составе — либо стек, либо стража места.
    public UnitCells? GroupCells(string groupId)
    {
        // A stack with the given id wins over a site with the same id. Unknown ids give null.
        if (Map.Stacks.TryGetValue(groupId, out var stack))
            return UnitCells.Of(stack.UnitIds, stack.Slots);
        var group = Map.Sites.FirstOrDefault(s => Same(s.Id, groupId));
        return group is null ? null : UnitCells.Of(group.Guards, group.GuardSlots);
    }

    /// Вместимость основного состава: у отряда — по лидерству вожака, но не
    /// больше шести; у крепости — по её размеру; иначе шесть.
    public int GroupCapacity(string groupId)
    {
        // Example: a leader with leadership 8 gives min(8, 6) = 6. A capital with no Size is
        // treated as size 1. Any other site or unknown id gives 6.
        if (Map.Stacks.TryGetValue(groupId, out var stack))
            return Math.Min(Leadership(stack), 6);
        var group = Map.Sites.FirstOrDefault(s => Same(s.Id, groupId));
        return group is { Kind: SiteKind.Capital }
            ? Fortifications.GarrisonCapacity(group.Size ?? 1)
            : 6;
    }

    public int FreeCells(MapStack stack)
    {
        ArgumentNullException.ThrowIfNull(stack);
        // SiteTrade.FreeCells gets the leader's leadership and the number of occupied cells.
        return SiteTrade.FreeCells(Leadership(stack),
            UnitCells.Of(stack.UnitIds, stack.Slots).Occupied);
    }

    /// Лидерство вожака отряда с учётом его модификаторов; 0 — без вожака.
    public int Leadership(MapStack stack)
    {
        ArgumentNullException.ThrowIfNull(stack);
        var book = RequireBook();
        if (!Map.Units.TryGetValue(stack.LeaderId, out var leader)) return 0;
        // Base leadership is read from Extras.Units under the type's global key, or 0 when there
        // is none. Modifiers then adjust it through EffectiveStats.OfStack.
        int typeLead = book.TryGlobal(leader.TypeId, out var key, out _)
            && book.Extras.Units.TryGetValue(key, out var extra) ? extra.Leadership : 0;
        // A modifier id missing from the rules, or a null Modifiers table, yields null, and OfType
        // drops it.
        var mods = leader.Modifiers.Select(m => book.Rules.Modifiers?.GetValueOrDefault(m))
            .OfType<Modifier>().ToList();
        // Only leadership is read.
        return EffectiveStats.OfStack(mods,
            leadership: typeLead).Leadership;
    }

    /// Скидка в процентах, которую даёт вожак отряда; 0 — если его нет.
    public int LowerCostPercent(MapStack stack)
    {
        ArgumentNullException.ThrowIfNull(stack);
        var book = RequireBook();
        // The result is 0 when the leader is missing, its type has no global key, or Rules.Units
        // has no entry for that key.
        if (!Map.Units.TryGetValue(stack.LeaderId, out var leader)
            || !book.TryGlobal(leader.TypeId, out var key, out _)
            || !book.Rules.Units.TryGetValue(key, out var type)) return 0;
        var mods = leader.Modifiers.Select(m => book.Rules.Modifiers?.GetValueOrDefault(m))
            .OfType<Modifier>().ToList();
        return EffectiveStats.Of(type, mods).LowerCostPercent;
    }

    /// Почему две клетки не поменять местами, или null когда можно.
    public string? SwapRefusal(string fromGroup, int fromPos, string toGroup, int toPos) =>
        TrySwap(fromGroup, fromPos, toGroup, toPos).refusal;

    /// Поменять местами клетки двух отрядов. null — готово, иначе — причина отказа.
    public string? SwapUnits(string fromGroup, int fromPos, string toGroup, int toPos)
    {
        // TrySwap is the same check SwapRefusal runs, so both give the same refusals.
        var (refusal, left, arrived) = TrySwap(fromGroup, fromPos, toGroup, toPos);
        if (refusal is not null) return refusal;
        // left is written to fromGroup and arrived to toGroup.
        SetCells(fromGroup, left!);
        SetCells(toGroup, arrived!);
        return null;
    }

    private (string? refusal, UnitCells? left, UnitCells? arrived) TrySwap(
        string fromGroup, int fromPos, string toGroup, int toPos)
    {
        if (Same(fromGroup, toGroup))
            return ("перестановка внутри группы не поддержана", null, null);
        // Each group has six cells, at positions 0 to 5.
        if (fromPos is < 0 or >= 6 ||
            toPos is < 0 or >= 6)
            return ("клетки нет", null, null);
        var from = GroupCells(fromGroup);
        if (from is null || GroupCells(toGroup) is not { } to)
            return ("группы нет", null, null);
        // GroupArrange.Swap returns null when the chosen cells cannot be exchanged.
        if (GroupArrange.Swap(from, fromPos, to, toPos) is not { } swap)
            return ("клетки не годятся", null, null);
        var (left, arrived, outgoing, incoming) = swap;
        // outgoing units leave fromGroup and incoming units leave toGroup, so each list is checked
        // against the group it is leaving.
        var pinned = Pinned(fromGroup, outgoing) ?? Pinned(toGroup, incoming);
        if (pinned is not null) return (pinned + " не покидает группу", null, null);
        // Из отряда с мёртвым вожаком воинов не вывести.
        if (outgoing.Count > 0 && LeaderDead(fromGroup) || incoming.Count > 0 && LeaderDead(toGroup))
            return ("лидер отряда мёртв — воинов не вывести", null, null);
        // The limit is the larger of capacity and current occupancy, so a group already over
        // capacity can still swap if it does not grow. Example: capacity 4 and 5 occupied lets
        // left hold up to 5.
        if (left.Occupied > Math.Max(GroupCapacity(fromGroup), from.Occupied)
            || arrived.Occupied > Math.Max(GroupCapacity(toGroup), to.Occupied))
            return ("нет места", null, null);
        return (null, left, arrived);
    }

    /// Кто из уходящих не может покинуть группу: вожак отряда или герой.
    private string? Pinned(string groupId, IReadOnlyList<string> leaving)
    {
        var book = RequireBook();
        // Site guards have no leader, so "" is used for them. A unit is pinned if it is the stack
        // leader or its category is Leader.
        string leader = Map.Stacks.TryGetValue(groupId, out var stack) ? stack.LeaderId : "";
        return leaving.FirstOrDefault(id => Same(id, leader) ||
            Map.Units.TryGetValue(id, out var u)
            && book.CategoryOf(u.TypeId) == UnitCategory.Leader);
    }

    /// Записать клетки в отряд или в стражу места: состав и раскладку разом.
    public void SetCells(string groupId, UnitCells cells)
    {
        ArgumentNullException.ThrowIfNull(cells);
        var map = Map;
        // The slot layout is computed once and used by either branch.
        var slots = cells.Slots();
        if (map.Stacks.TryGetValue(groupId, out var stack))
        {
            var stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Value,
                StringComparer.OrdinalIgnoreCase);
            stacks[stack.Id] = stack with
            {
                UnitIds = cells.Units.ToArray(),
                Slots = slots
            };
            // EquipOnMembership rebuilds the units map from the old stack and the new member list.
            // Stacks and units are then written together.
            var units = EquipOnMembership(map.Units, stack, cells.Units);
            State = State with
            {
                Looks = Retold(Looks, With(map, stacks: stacks, units: units),
                    Looks.Stacks)
            };
        }
        else
        {
            // If groupId matches no site either, the sites keep their contents and Looks is still
            // rebuilt.
            var sites = map.Sites.Select(s => Same(s.Id, groupId)
                ? s with { Guards = cells.Units.ToArray(), GuardSlots = slots }
                : s).ToList();
            State = State with { Looks = Retold(Looks, With(map, sites: sites), Looks.Stacks) };
        }
    }
}
