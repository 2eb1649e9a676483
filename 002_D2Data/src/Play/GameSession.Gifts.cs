using D2.Data.Map;
using D2.Rules.Battle;
using D2.Rules.Magic;
using D2.Rules.Map;
using D2.Rules.Rng;

namespace D2.Data.Play;

/// <summary>Сессия партии игрока: состояние, ввод, прогресс и журнал (проект.md, «Это — твоя партия»).</summary>
public sealed partial class GameSession
{
    private void KillStack(string stackId, string killer = "")
    {
        // The killer's owner is read before LootNow runs. An empty or unknown killer is recorded
        // as Neutral().
        var killerOwner = Map.Stacks.TryGetValue(killer, out var k) ? k.Owner : Neutral();
        LootNow(stackId, killer, true);
        // If the stack is already gone after looting, nothing is removed or recorded as destroyed.
        if (!Map.Stacks.TryGetValue(stackId, out var dead)) return;
        // The maps are rebuilt with case-insensitive keys instead of being edited in place, and
        // ids are matched ignoring case.
        var stacks = Map.Stacks.Where(p => !Same(p.Key, stackId)).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        var units = Map.Units.Where(p => !dead.UnitIds.Contains(p.Key, StringComparer.OrdinalIgnoreCase)).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        // Sites that referenced the dead stack keep their place but lose the link.
        var sites = Map.Sites.Select(s => Same(s.StackId, stackId) ? s with { StackId = "" } : s).ToList();
        var updated = Map with
        {
            Stacks = stacks, Units = units, Plan = PlanWithout(Map, stackId), Sites = sites,
            Destroyed = Map.Destroyed.Concat(new[] { new DestroyedStack(dead.Id, killerOwner, dead.TemplateId) }).ToArray(),
        };
        State = State with { Looks = Retold(Looks, updated, [.. Looks.Stacks.Where(s => !Same(s.Id, stackId))]) };
    }

    /// <summary>
    /// Хоронит погибшие стеки: на их клетке появляется гробница, а если она там уже есть —
    /// в неё добавляется запись о том, чей стек погиб, кто его убил и на каком ходу.
    /// Не хоронят стеки, внутри которых кто-то есть, стеки без лидера, лидеров отдельных
    /// категорий, а также стеки вне карты и на отдельных типах почвы.
    /// </summary>
    private MapState Buried(MapState after, IEnumerable<MapStack> dead, string winnerGroup, string killer)
    {
        var book = RequireBook();
        var tombs = after.Tombs.ToList();
        var plan = after.Plan.ToDictionary(p => p.Key, p => p.Value);
        var changed = false;
        foreach (var stack in dead)
        {
            // The bounds check comes before the Tiles index, so the index is never out of range.
            // The leader is looked up in Map, not in after.
            var buryable = stack.Inside.Length == 0
                && Map.Units.TryGetValue(stack.LeaderId, out var leader)
                && book.CategoryOf(leader.TypeId) is not (UnitCategory.Summon or UnitCategory.Illusion)
                && Map.Contains(stack.X, stack.Y)
                && Map.Tiles[stack.X, stack.Y].Ground is not (Ground.Water or Ground.Mountain);
            if (!buryable) continue;
            var tag = Looks.Stacks.FirstOrDefault(s => Same(s.Id, stack.Id))?.LeaderName ?? "";
            var entry = new TombEntry(stack.Owner, KillerOf(winnerGroup, killer), Map.Turn, tag);
            // A cell holds at most one tomb, and a further death there only adds an entry to it.
            var at = tombs.FindIndex(t => t.X == stack.X && t.Y == stack.Y);
            if (at >= 0) tombs[at] = tombs[at] with { Entries = tombs[at].Entries.Append(entry).ToArray() };
            else
            {
                // The id is computed from the list that already holds tombs added earlier in this
                // loop, so tombs created in one call get distinct ids.
                var tomb = new MapTomb(NextTombId(tombs, stack.Id), stack.X, stack.Y, new[] { entry });
                tombs.Add(tomb);
                plan[(tomb.X, tomb.Y)] = (plan.GetValueOrDefault((tomb.X, tomb.Y)) ?? []).Append(tomb.Id).ToArray();
            }
            changed = true;
        }
        // When nothing was buried, the same after instance is returned unchanged.
        return changed ? after with { Plan = plan, Tombs = tombs } : after;
    }

    /// <summary>Кто добил стек: сам убийца, если он есть и не нейтрален; иначе тип лидера победившего отряда; без него — убийца как есть.</summary>
    private string KillerOf(string winnerGroup, string killer)
    {
        if (killer.Length > 0 && !IsNeutral(killer)) return killer;
        return Map.Stacks.TryGetValue(winnerGroup, out var winner)
            && Map.Units.TryGetValue(winner.LeaderId, out var champion) ? champion.TypeId : killer;
    }

    /// <summary>Id новой гробницы: префикс первой гробницы (или стека) и следующий порядковый шестнадцатеричный хвост.</summary>
    private static string NextTombId(IReadOnlyList<MapTomb> tombs, string anyId)
    {
        // Only ids of the expected length are parsed. Their hex tail after the prefix and "TB"
        // gives the number, and other ids count as -1. With no tombs the first tail is 0000; with
        // a highest tail of 00ff the next id ends in "TB0100".
        var used = tombs.Select(t => t.Id.Length == 10 && int.TryParse(t.Id[6..], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : -1).DefaultIfEmpty(-1).Max();
        // The first tomb's id (or anyId) must be at least four characters long.
        var prefix = tombs.Count > 0 ? tombs[0].Id[..4] : anyId[..4];
        return prefix + "TB" + (used + 1).ToString("x4", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Выбирает подарок ИИ-игрока другому игроку — вещь, заклинание или золото — и
    /// запоминает его до вручения; если дарить нечего, прежняя запись снимается.
    /// </summary>
    private AiTradeOffer? PickGift(string playerId, string targetId, AiGiftKind kind, int relation)
    {
        var offer = kind switch
        {
            AiGiftKind.Item => AiGift.PickItem(Rng, GiftItems(playerId), relation),
            AiGiftKind.Spell => AiGift.PickSpell(Rng, GiftSpells(playerId, targetId), relation),
            _ => AiGift.Gold(Diplomacy.AreAllies(Map.Relations, RaceTypeOf(playerId)!.Value, RaceTypeOf(targetId)!.Value),
                relation, (int)Map.Players[playerId].Bank.Gold),
        };
        // A null pick clears the stored gift for this (giver, target) pair, so TakeGift cannot
        // hand out an older one.
        if (offer is null) _gifts.Remove((playerId, targetId));
        else _gifts[(playerId, targetId)] = offer;
        return offer;
    }

    /// <summary>
    /// Вещи, которые ИИ-игрок может подарить: со складов его собственных крепостей,
    /// кроме бунтующих городов, — каждая по своей цене с учётом зарядов.
    /// </summary>
    internal IReadOnlyList<AiGiftItem> GiftItems(string playerId) => Map.Sites
        .Where(s => s.Kind is SiteKind.Capital or SiteKind.Village
            && s.Owner.Equals(playerId, StringComparison.OrdinalIgnoreCase)
            && (s.Kind != SiteKind.Village || !Fortifications.Rioting(s.RiotTurn)))
        .SelectMany(g => g.Items.Where(i => Map.ItemTypes.TryGetValue(i, out var type) && Book.Items.TryGetValue(type, out _))
            .Select(i => new AiGiftItem(g.Id, i, (int)Treasury.ItemValue(Book.Items[Map.ItemTypes[i]], Map.TalismanCharges.GetValueOrDefault(i)).Gold)))
        .ToList();

    /// <summary>
    /// Заклинания, которые ИИ-игрок может подарить: известные ему, кроме призывов, и ещё
    /// не известные цели — по одному на id, по порядку id и по цене покупки.
    /// </summary>
    internal IReadOnlyList<AiGiftSpell> GiftSpells(string playerId, string targetId)
    {
        var spells = Book.Spells;
        var known = new HashSet<string>(Map.Players[targetId].KnownSpells, StringComparer.OrdinalIgnoreCase);
        return Map.Players[playerId].KnownSpells
            .Where(id => spells.TryGetValue(id, out var spell) && spell.Category != SpellCategory.Summon && !known.Contains(id))
            .Select(id => id.ToUpperInvariant()).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)
            .Select(id => new AiGiftSpell(id, spells[id].Level, (int)spells[id].BuyCost.Gold))
            .ToList();
    }

    /// <summary>Забирает припасённый подарок игрока цели, если он есть.</summary>
    private AiTradeOffer? TakeGift(string playerId, string targetId) =>
        _gifts.Remove((playerId, targetId), out var offer) ? offer : null;

    /// <summary>
    /// Вручает подарок: вещь или заклинание уходят предложением сделки, золото передаётся
    /// данью, получатель на него откликается, а дарящий благодарит.
    /// </summary>
    internal bool ExecuteGift(string playerId, string targetId, AiTradeOffer offer, List<string>? report)
    {
        if (offer.Kind != AiGiftKind.Gold)
        {
            // An item or spell gift goes out as a trade offer, and the result of that trade does
            // not change the return value.
            ProposeTrade(playerId, targetId, offer, report);
            return true;
        }
        report?.Add($"{playerId} дарит {targetId} {offer.Gold} золота");
        PayTribute(playerId, targetId, offer.Gold);
        ReactToGold(targetId, playerId, report);
        Chat(playerId, targetId, AiMessage.AiGiveGold, report);
        return true;
    }

    /// <summary>
    /// Предлагает сделку: человеку предложение ждёт его ответа (null), ИИ отвечает сразу —
    /// с учётом цены, своей казны и того, знает ли он предложенное заклинание; возвращает итог сделки.
    /// </summary>
    private bool? ProposeTrade(string proposer, string target, AiTradeOffer offer, List<string>? report)
    {
        report?.Add($"{proposer} предлагает {target} {offer.Object} за {offer.Gold} золота");

        // A human's answer comes later through the stored offer, so null means pending.
        if (IsHuman(target))
        {
            OfferToHuman(new AllianceOffer(proposer, target, Map.Turn, offer, false));
            return null;
        }

        var answering = Map.Players[target];
        // This is true only for a spell offer the answering player already knows.
        var known = offer.Kind == AiGiftKind.Spell && answering.KnownSpells.Contains(offer.Object, StringComparer.OrdinalIgnoreCase);
        var accept = AiDiplomacy.AnswerTrade(Rng, offer.Gold, TradePrice(offer),
            (int)answering.Bank.Gold, known);
        return SettleTrade(proposer, target, offer, accept, report);
    }

    /// <summary>
    /// Предложение сделки от имени игрока: заклинание, которое он знает (кроме призывов),
    /// или вещь со склада его крепости. Золото передаётся только данью; сделка с собой,
    /// без дипломатии, с отрицательной ценой или при ждущем ответа прежнем предложении
    /// отклоняется с причиной.
    /// </summary>
    public ProposalResult ProposeTradeBy(string playerId, string targetId, AiGiftKind kind,
        string thing, int gold, string? fort = null, List<string>? report = null)
    {
        if (kind == AiGiftKind.Gold) return new ProposalResult(null, "золото передаётся данью");
        if (playerId.Equals(targetId, StringComparison.OrdinalIgnoreCase)) return new ProposalResult(null, "сделка с собой");
        if (RaceTypeOf(playerId) is null || RaceTypeOf(targetId) is null) return new ProposalResult(null, "не ведёт дипломатию");
        if (gold < 0) return new ProposalResult(null, "цена меньше нуля");
        // Only one pending trade offer is allowed per ordered pair of players.
        if (State.Offers.Any(o => o.Trade is not null && o.From.Equals(playerId, StringComparison.OrdinalIgnoreCase)
            && o.To.Equals(targetId, StringComparison.OrdinalIgnoreCase))) return new ProposalResult(null, "прежнее предложение ещё ждёт ответа");

        var map = Map;
        if (kind == AiGiftKind.Spell)
        {
            if (!map.Players[playerId].KnownSpells.Contains(thing, StringComparer.OrdinalIgnoreCase)
                || !Book.Spells.TryGetValue(thing, out var spell)) return new ProposalResult(null, "заклинание не известно");
            if (spell.Category == SpellCategory.Summon) return new ProposalResult(null, "призыв не продаётся");
            return new ProposalResult(ProposeTrade(playerId, targetId, new AiTradeOffer(kind, thing.ToUpperInvariant(), "", gold), report), null);
        }
        else if (fort is null || !map.Sites.Any(s => s.Id.Equals(fort, StringComparison.OrdinalIgnoreCase)
            && s.Kind is SiteKind.Capital or SiteKind.Village
            && s.Owner.Equals(playerId, StringComparison.OrdinalIgnoreCase) && s.Items.Contains(thing, StringComparer.OrdinalIgnoreCase)))
            return new ProposalResult(null, "предмета нет в складе крепости");

        return new ProposalResult(ProposeTrade(playerId, targetId, new AiTradeOffer(kind, thing, fort, gold), report), null);
    }

    /// <summary>
    /// Предложение обмена картами от имени игрока: человеку оно записывается и ждёт ответа
    /// (повторно не добавляется), ИИ отвечает сразу.
    /// </summary>
    public ProposalResult ProposeExchangeMapBy(string playerId, string targetId, List<string>? report = null)
    {
        if (playerId.Equals(targetId, StringComparison.OrdinalIgnoreCase)) return new ProposalResult(null, "обмен с собой");
        if (RaceTypeOf(playerId) is null || RaceTypeOf(targetId) is null) return new ProposalResult(null, "не ведёт дипломатию");
        report?.Add(playerId + " предлагает " + targetId + " обмен картами");

        if (IsHuman(targetId))
        {
            // A repeated exchange offer to a human is not stored twice, but the report line above
            // is still added. Both nulls in the result mean pending with no error.
            if (!State.Offers.Any(o => o.Exchange && o.From.Equals(playerId, StringComparison.OrdinalIgnoreCase)
                && o.To.Equals(targetId, StringComparison.OrdinalIgnoreCase))) OfferToHuman(new AllianceOffer(playerId, targetId, Map.Turn, null, true));
            return new ProposalResult(null, null);
        }

        var accept = AiDiplomacy.AnswerExchangeMap(Rng);
        SettleExchange(playerId, targetId, accept, report);
        return new ProposalResult(accept, null);
    }

    private void OfferToHuman(AllianceOffer offer)
    {
        State = State with { Offers = State.Offers.Append(offer).ToArray() };
        // Offers from human players do not notify the observer.
        if (!IsHuman(offer.From)) Observer?.Offered(offer);
    }

    /// <summary>Ответ человека на предложение обмена картами; null — ответ принят, иначе причина, почему нет.</summary>
    public string? AnswerExchangeOffer(string fromId, string humanId, bool accept, List<string>? report = null)
    {
        var offer = State.Offers.FirstOrDefault(o => o.Exchange && o.From.Equals(fromId, StringComparison.OrdinalIgnoreCase) && o.To.Equals(humanId, StringComparison.OrdinalIgnoreCase));
        if (offer is null) return $"предложения обмена картами от {fromId} игроку {humanId} нет";
        // The offer is removed before the diplomacy check, so it is withdrawn even when no
        // exchange follows.
        State = State with { Offers = State.Offers.Where(o => o != offer).ToArray() };
        if (RaceTypeOf(fromId) is null || RaceTypeOf(humanId) is null) return fromId + " больше не ведёт дипломатию — предложение снято";
        SettleExchange(fromId, humanId, accept, report);
        return null;
    }

    /// <summary>
    /// Запоминает у предлагающего ход обмена с целью; при согласии туман обоих игроков
    /// становится общим — открыто всё, что разведал хотя бы один из них.
    /// </summary>
    private void SettleExchange(string proposer, string target, bool accept, List<string>? report)
    {
        report?.Add($"{target} {(accept ? "принимает" : "отклоняет")} обмен картами с {proposer}");

        var map = Map;
        if (map.Players.TryGetValue(proposer, out var player))
        {
            // Any earlier entry for the target is dropped ignoring case before the new turn is
            // set, so case variants never leave a second entry. Only the proposer's record is
            // updated, even when the offer is declined.
            var exchanges = (player.MapExchanges ?? new Dictionary<string, int>()).Where(p => !Same(p.Key, target))
                .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
            exchanges[target] = map.Turn;
            var players = map.Players.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
            players[proposer] = player with { MapExchanges = exchanges };
            State = State with { Looks = Retold(Looks, With(map, players: players), Looks.Stacks) };
        }
        if (!accept) return;

        // Map is read again after the exchange turn was stored, so the fog update builds on that
        // change instead of replacing it.
        map = Map;
        var fromFog = map.Players[proposer].FogId;
        var toFog = map.Players[target].FogId;
        // If either fog grid is missing, nothing is merged, but the exchange turn stays recorded.
        if (!map.Fog.TryGetValue(fromFog, out var fromGrid) || !map.Fog.TryGetValue(toFog, out var toGrid)) return;

        // Fog cells hold true where the area is still hidden, so AND-ing both grids leaves a cell
        // hidden only if neither player has explored it. For example, hidden for one and open for
        // the other gives false, so the cell becomes open to both. The loop bounds come from
        // fromGrid, so toGrid must be at least as large.
        var crossed = (bool[,])fromGrid.Clone();
        for (var y = 0; y < crossed.GetLength(0); y++)
            for (var x = 0; x < crossed.GetLength(1); x++) crossed[y, x] = fromGrid[y, x] && toGrid[y, x];
        var fog = map.Fog.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        fog[fromFog] = crossed;
        // Each fog id gets its own copy, so a later change to one player's fog does not show up in
        // the other's.
        fog[toFog] = (bool[,])crossed.Clone();
        State = State with { Looks = Retold(Looks, With(map, fog: fog), Looks.Stacks) };
    }
}
