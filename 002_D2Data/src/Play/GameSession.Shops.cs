/*
 * Handles shop, training, revival and placement actions on a game session: buying items at
 * merchant sites and spells at mage sites, pricing them, checking whether a unit may train or
 * stand in a cell, and swapping rods on the map. Refusal checks and purchases share one
 * convention: a Russian reason string on failure, null on success. Mutating methods copy the
 * current map's dictionaries into case-insensitive ones, replace the changed entries, then assign
 * a new State whose Looks come from Retold. Prices pass through the stack's LowerCostPercent.
 */
using D2.Data.Map;
using D2.Rules.Battle;
using D2.Rules.Map;
using D2.Rules.Magic;

namespace D2.Data.Play;

public sealed partial class GameSession
{
    /// <summary>ARAL/JIDN/ORGN-переменная: узнать и пересобрать видимый вид.</summary>
    private void ApplyRod(MapStack stack, MapPlayer player,
        Dictionary<string, MapRod> rods, MapRod? add, MapRod? remove,
        IReadOnlyDictionary<string, int>? idNext = null)
    {
        // Read Map once so every copy below comes from the same snapshot.
        MapState s = Map;
        // The case-insensitive copy lets the next line override an entry whatever the casing of
        // its key.
        var stacks = s.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        stacks[stack.Id] = stack;
        var players = s.Players.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        players[player.Id] = player;
        // ToList gives each cell its own mutable list, so the edits below leave the original plan
        // untouched.
        var plan = s.Plan.ToDictionary(p => p.Key, p => p.Value.ToList());
        // Nothing is removed when the removed rod's cell has no list. Ids match regardless of
        // case.
        if (remove != null && plan.TryGetValue((remove.X, remove.Y), out List<string>? gone))
            gone.RemoveAll(id => id.Equals(remove.Id, StringComparison.OrdinalIgnoreCase));
        if (add != null)
        {
            // The first rod placed on a cell creates that cell's list.
            if (!plan.TryGetValue((add.X, add.Y), out List<string>? stays)) plan[(add.X, add.Y)] = stays = [];
            stays.Add(add.Id);
        }
        // The plan goes back to read-only lists, and IdNext takes the argument as given.
        MapState updated = WithRods(s with { Stacks = stacks, Players = players,
            Plan = plan.ToDictionary(p => p.Key, p => (IReadOnlyList<string>)p.Value), IdNext = idNext }, rods);
        // Rebuilds the looks from the updated state with the current stack looks. The rod looks
        // drop the removed id and gain one look at the added rod's coordinates and owner.
        MapLooks looks = Retold(Looks, updated, Looks.Stacks) with
        {
            Rods =
            [
                .. Looks.Rods.Where(r => remove == null || !r.Id.Equals(remove.Id, StringComparison.OrdinalIgnoreCase)),
                .. add == null ? Array.Empty<RodLook>() : new[] { new RodLook(add.Id, add.X, add.Y, add.Owner) },
            ],
        };
        // Only the Looks part of State is replaced.
        State = State with { Looks = looks };
    }

    /// <summary>Вождь-дренир Enchanter держит эталон amAscertainAlignment (SPELLS.md §A.180).</summary>
    private IReadOnlyList<int> LeaderAbilities(MapStack stack) =>
        Map.Units.TryGetValue(stack.LeaderId, out MapUnit? leader)
        && RequireBook().LeaderCategoryOf(leader.TypeId) == 4
            ? [13] : Array.Empty<int>();

    /// <summary>Земля свого вида для дренира и бокового дренира (SPELLS.md
    /// §A.180/§A.194): ally(race.raceType)==allyDef, т. е. свобода свинцованию.</summary>
    private Func<int, bool>? AllyTerrain(string playerId)
    {
        GameBook book = RequireBook();
        // A player or race that cannot be found gives null rather than a predicate.
        if (!Map.Players.TryGetValue(playerId, out MapPlayer? player)
            || !book.Economy.Races.TryGetValue(player.RaceId, out RaceInfo? race)) return null;
        // Passes the map relations and the race of each player to Diplomacy, keyed by this
        // player's race type.
        return Diplomacy.AllyTerrain(Map.Relations, Diplomacy.PlayerRaces(Map, book.Economy), race.RaceType);
    }

    /// <summary>Чужой и к раздатчику свинцован (SPELLS.md §A.194 аш: !inc).</summary>
    private bool RodOwnerAlly(string a, string b)
    {
        IReadOnlyDictionary<string, RaceInfo> races = RequireBook().Economy.Races;
        // True only when both players and both races resolve, the race types differ and Diplomacy
        // marks them as allies. Two players of the same race type give false.
        return Map.Players.TryGetValue(a, out MapPlayer? pa) && Map.Players.TryGetValue(b, out MapPlayer? pb)
            && races.TryGetValue(pa.RaceId, out RaceInfo? ra) && races.TryGetValue(pb.RaceId, out RaceInfo? rb)
            && ra.RaceType != rb.RaceType && Diplomacy.AreAllies(Map.Relations, ra.RaceType, rb.RaceType);
    }

    /// <summary>Почему юнит не проходит курс в Горне (SPELLS.md §A.73, §A.230);
    /// null — пройдёт.</summary>
    public string? TrainRefusal(string ownerId, string unitId)
    {
        GameBook book = RequireBook();
        MapState state = Map;
        // Checks run in order and the first one that fails supplies the reason.
        if (!state.Players.TryGetValue(ownerId, out MapPlayer? owner)) return $"нет игрока {ownerId}";
        if (!state.Units.TryGetValue(unitId, out MapUnit? unit)) return $"нет юнита {unitId}";
        if (owner.Bank.Gold <= 0) return "у хозяина нет золота";
        if (book.CategoryOf(unit.TypeId) is UnitCategory.Noble or UnitCategory.Summon or UnitCategory.Illusion) return $"{unitId} не растёт опытом";
        if (AiTactics.NeutralOwner(this, ownerId)) return "хозяин — нейтрал";
        int goal = book.XpNextOf(unit.TypeId, unit.Level);
        if (goal == 0) return $"у {unitId} нет порога опыта";
        // With a goal of 100, a unit at 99 XP or more is refused.
        if (unit.Xp >= goal - 1) return "курс пройден: опыт на XP_NEXT − 1";
        if (unit.Hp <= 0) return $"{unitId} пал";
        // Leaders are capped by the map's MaxLeader, with no cap when Limits or MaxLeader is null.
        // Other units use UnitLevelCap. A leader at level 5 with MaxLeader 5 is refused.
        int cap = book.CategoryOf(unit.TypeId) == UnitCategory.Leader ? state.Limits?.MaxLeader ?? int.MaxValue : UnitLevelCap;
        return unit.Level >= cap ? $"{unitId} на потолке уровня" : null;
    }

    /// <summary>Чего стоит курс юниту (SPELLS.md §A.73); null — нет за него платы.</summary>
    public Bank? TrainingRate(string unitId) => CostsOf(unitId)?.Training;

    /// <summary>Чего стоит поднять юнита (SPELLS.md §A.111).</summary>
    public Bank? ReviveRate(string unitId)
    {
        UnitCosts? costs = CostsOf(unitId);
        // With no cost entry there is no revival price.
        return costs is null ? null : Treasury.RevivePrice(costs);
    }

    private UnitCosts? CostsOf(string unitId)
    {
        GameBook book = RequireBook();
        // Maps the unit type to its global id and looks that up in the treasury. Any missing step
        // gives null.
        return Map.Units.TryGetValue(unitId, out MapUnit? unit)
            && book.TryGlobal(unit.TypeId, out string? global, out _)
            && book.Treasury.Units.TryGetValue(global, out UnitCosts? costs) ? costs : null;
    }

    /// <summary>Поход в Лавку (mTRSB, SPELLS.md §A.231): офер из Turnfile платит даром,
    /// найденный — по цене леса или с закупной скидкой; обменный офер деньги не меняет.</summary>
    public string? BuyItem(string stackId, string siteId, string itemType)
    {
        GameBook book = RequireBook();
        MapState state = Map;
        if (!state.Stacks.TryGetValue(stackId, out MapStack? stack)) return $"нет отряда {stackId}";
        MapSite? site = state.Sites.FirstOrDefault(s => s.Id.Equals(siteId, StringComparison.OrdinalIgnoreCase));
        if (site is null || site.Kind != SiteKind.Merchant) return $"{siteId} — не торговец";
        if (!book.Items.TryGetValue(itemType, out Item? item)) return $"нет предмета {itemType}";
        MapPlayer buyer = state.Players[stack.Owner];
        // SiteTrade decides whether to refuse and returns the new stock and purse.
        Trade<IReadOnlyList<MerchantStock>> trade = SiteTrade.BuyItem(site.Stock, item, buyer.Bank,
            LowerCostPercent(stack));
        if (trade.Refused is { } refusal) return refusal;
        Dictionary<string, string> types = state.ItemTypes.ToDictionary(p => p.Key, p => p.Value,
            StringComparer.OrdinalIgnoreCase);
        IReadOnlyDictionary<string, int>? idNext = state.IdNext;
        // idNext is passed by ref, so the advanced counter is what With stores. The existing
        // item-type keys go in alongside it.
        string itemId = NewId(ref idNext, types.Keys, stackId, "IM");
        // Item types are stored upper-cased.
        types[itemId] = itemType.ToUpperInvariant();
        var stacks = state.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        stacks[stackId] = stack with { Items = stack.Items.Append(itemId).ToArray() };
        var players = state.Players.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        players[buyer.Id] = buyer with { Bank = trade.Purse };
        // The site matching the one found above gets the stock left after the trade.
        var sites = state.Sites.Select(s => s == site ? s with { Stock = trade.State } : s).ToList();
        State = State with
        {
            Looks = Retold(Looks, With(state, stacks, players: players, sites: sites,
                itemTypes: types, idNext: idNext), Looks.Stacks),
        };
        // Runs after State is assigned, when the new item is already on the stack.
        ChargeNewTalismans([itemId]);
        // Reports the purchase with the new item id and zero coordinates.
        Observer?.Happened(new TurnSight(TurnSightKind.Bought, buyer.Id, 0, 0, itemId));
        return null;
    }

    /// <summary>Поход в Лавку (mTWSB, SPELLS.md §A.231): знающему и вождю с источником цены нет.</summary>
    public string? BuySpell(string stackId, string siteId, string spellId)
    {
        GameBook book = RequireBook();
        MapState state = Map;
        if (!state.Stacks.TryGetValue(stackId, out MapStack? stack)) return $"нет отряда {stackId}";
        MapSite? site = state.Sites.FirstOrDefault(s => s.Id.Equals(siteId, StringComparison.OrdinalIgnoreCase));
        if (site is null || site.Kind != SiteKind.Mage) return $"{siteId} — не башня мага";
        if (!book.Spells.TryGetValue(spellId, out Spell? spell)) return $"нет заклинания {spellId}";
        MapPlayer buyer = state.Players[stack.Owner];
        // The site's spells and the buyer's known spells travel together, and the trade returns
        // both lists updated.
        Trade<SpellBooks> trade = SiteTrade.BuySpell(new SpellBooks(site.Spells, buyer.KnownSpells),
            spell, buyer.Bank, LowerCostPercent(stack));
        if (trade.Refused is { } refusal) return refusal;
        var players = state.Players.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        players[buyer.Id] = buyer with
        {
            Bank = trade.Purse,
            KnownSpells = new List<string>(trade.State.Known.Select(s => s.ToUpperInvariant())),
        };
        var sites = state.Sites.Select(s => s == site ? s with { Spells = trade.State.Site } : s).ToList();
        // Only players and sites change, so ids and stacks stay as they were.
        State = State with { Looks = Retold(Looks, With(state, players: players, sites: sites), Looks.Stacks) };
        Observer?.Happened(new TurnSight(TurnSightKind.Bought, buyer.Id, 0, 0, spellId));
        return null;
    }

    /// <summary>Цена лавкового предмета отряду игрока (SPELLS.md §A.231).</summary>
    public Bank ItemPrice(MapStack stack, Item item) =>
        SiteTrade.Discounted(Treasury.ItemBuyPrice(item), LowerCostPercent(stack));

    /// <summary>
    /// Works the same way as ItemPrice, using the spell's base buy price.
    /// </summary>
    public Bank SpellPrice(MapStack stack, Spell spell) =>
        SiteTrade.Discounted(Treasury.SpellBuyPrice(spell), LowerCostPercent(stack));

    /// <summary>Почему юнит не встанет в строй под рукой (MA_POS.md §2, Unit.SPC:
    /// фланг — колонка из двух клеток: 0/2/4 передний, 1/3/5 задний); null — встанет.</summary>
    public string? PlaceRefusal(string stackId, string unitType, int cell)
    {
        GameBook book = RequireBook();
        if (!Map.Stacks.TryGetValue(stackId, out MapStack? stack)) return $"нет отряда {stackId}";
        if (!book.TryGlobal(unitType, out string? global, out int _)
            || !book.Rules.Units.TryGetValue(global, out UnitType? type)) return $"нет типа {unitType}";
        // Lays the stack's units out over its six cells.
        UnitCells cells = UnitCells.Of(stack.UnitIds, stack.Slots);
        // Any unit that is not small takes a column of two cells.
        bool flank = !type.SizeSmall;
        // A cell outside 0–5 gives the same "occupied" reason as a taken cell.
        if (cell is < 0 or >= 6 || cells.Cells[cell].Length > 0) return $"клетка {cell} занята";
        // A large unit needs an even cell whose partner is free. Cell 2 checks cells 2 and 3, and
        // cell 3 is refused. Because the cell is even and at most 4, cell + 1 stays within 5.
        if (flank && (cell % 2 != 0 || cells.Cells[cell + 1].Length > 0))
            return $"{unitType} большой, колонка {cell} занята";
        // With 5 cells taken and a capacity of 6, a large unit needs 7 and is refused, while a
        // small unit fits.
        return cells.Occupied + (flank ? 2 : 1) > GroupCapacity(stackId) ? "в отряде нет места" : null;
    }
}
