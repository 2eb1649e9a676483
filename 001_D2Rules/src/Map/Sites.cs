using System.Collections.Immutable;
using D2.Rules.Magic;

namespace D2.Rules.Map;

/// <summary>Result of visiting one object.</summary>
public sealed record VisitResult(
    Bank Gained,
    IReadOnlyList<string> ItemsGained,
    IReadOnlyList<string> UnitsHired,
    int XpGained,
    string Blocked,
    bool Captured = false
) {
    /// <summary>A denial: nothing gained, nothing hired.</summary>
    public static VisitResult Blocks(string why) => new(Bank.Zero, [], [], 0, why);

    /// <summary>
    /// Blocked is null here, so AfterVisit treats this as a success. Trade sites and captures
    /// therefore still update the site.
    /// </summary>
    public static readonly VisitResult Nothing = new(Bank.Zero, [], [], 0, null!);
}

/// <summary>
/// Visiting map objects: ruin visit, bag pickup, and conquest of Village/Capital;
/// other kinds raise <see cref="NotSupportedException"/> with the object's identity.
/// Pure data -> data: the caller applies <see cref="AfterVisit"/>.
/// </summary>
public static class Sites
{
    /// <summary>
    /// Visit an object with a stack: result + (caller applies) the new site state. Throws
    /// <see cref="NotSupportedException"/> naming the object for kinds outside the subset.
    /// </summary>
    public static VisitResult Visit(
        MapState map, MapStack stack, MapSite site, EconomyRules rules, bool battleWon = false)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(stack);
        ArgumentNullException.ThrowIfNull(site);
        ArgumentNullException.ThrowIfNull(rules);

        if (site.Gone)
            return VisitResult.Blocks($"объекта {site.Id} на карте больше нет");

        // A dead leader can only loot: a bag, or a ruin whose battle was just won.
        if (!stack.LeaderAlive && site.Kind != SiteKind.Bag
            && !(battleWon && site.Kind == SiteKind.Ruin))
        {
            return VisitResult.Blocks(
                $"лидер отряда {stack.Id} пал: из объектов доступен только мешок");
        }

        // The order of the arms matters. A guarded ruin is refused before the looted check. A city
        // that already belongs to the visitor is refused as owned before its garrison is checked.
        return site.Kind switch
        {
            // A guarded ruin is won in battle, not by a visit.
            SiteKind.Ruin when site.Guards.Count > 0 => VisitResult.Blocks(
                $"руину {site.Id} стережёт отряд из {site.Guards.Count} "
                + "юнитов: добыча достаётся победителю боя"),
            SiteKind.Ruin when site.LooterId.Length > 0 => VisitResult.Blocks(
                $"руина {site.Id} уже разграблена ({site.LooterId})"),
            // The ruin's gold and item, handed over once.
            SiteKind.Ruin => new VisitResult(site.Cash, Items(site.ItemId), [], 0, null!),
            // A bag hands over all of its items.
            SiteKind.Bag => new VisitResult(Bank.Zero, site.Items, [], 0, null!),
            SiteKind.Crystal =>
                VisitResult.Blocks(
                    $"жила {site.Id} платит дневным доходом владельца земли "
                    + "(Economy.DailyIncome), а не за посещение"),
            SiteKind.Rod =>
                VisitResult.Blocks(
                    $"жезл {site.Id} не посещается: постановка — Rods.Place, "
                    + "снос — Rods.Break (отдельная команда, отряд не двигается)"),
            SiteKind.Capital or SiteKind.Village
                when site.Owner.Equals(stack.Owner, StringComparison.OrdinalIgnoreCase) =>
                VisitResult.Blocks($"город {site.Id} уже принадлежит {stack.Owner}"),
            // A garrisoned city is entered only after its defenders are beaten.
            SiteKind.Capital or SiteKind.Village when site.Guards.Count > 0 =>
                VisitResult.Blocks($"город {site.Id} защищает гарнизон из {site.Guards.Count} "
                    + "юнитов: вход решается боем"),
            SiteKind.Capital or SiteKind.Village => VisitResult.Nothing with { Captured = true },
            // Trade sites: the visit itself yields nothing; trading goes through SiteTrade.
            SiteKind.Merchant or SiteKind.Mercenaries or SiteKind.Trainer or SiteKind.Mage =>
                VisitResult.Nothing,
            _ => throw new NotSupportedException(
                $"посещение объекта {site.RawKind} ({site.Kind}, id {site.Id}) "
                + "не реализовано: в подмножество контрольной карты С4 этот вид не входит (задача 8 плана Ф5)"),
        };
    }

    /// <summary>Apply a result to the site (what <see cref="Visit"/> doesn't touch):
    /// a looted ruin and a picked-up bag are emptied, a captured village changes hands,
    /// a captured capital loses its garrison; other sites remember the visitor.</summary>
    public static MapSite AfterVisit(MapSite site, MapStack stack, VisitResult result)
    {
        ArgumentNullException.ThrowIfNull(site);
        ArgumentNullException.ThrowIfNull(stack);
        ArgumentNullException.ThrowIfNull(result);
        // A refusal leaves the site as it was. Only results with a null Blocked change it.
        if (result.Blocked is not null) return site;

        return site.Kind switch
        {
            SiteKind.Ruin => site with
            {
                Cash = Bank.Zero,
                ItemId = "",
                LooterId = stack.Owner,
                VisitorId = stack.Id,
            },
            SiteKind.Bag => site with { Items = [], VisitorId = stack.Id, Gone = true },
            SiteKind.Village => result.Captured
                ? Fortifications.Capture(site, stack) with { VisitorId = stack.Id }
                : site,
            SiteKind.Capital => result.Captured
                ? site with { Guards = [] }
                : site,
            _ => site with
            {
                VisitorId = stack.Id,
                Visitors = site.Visitors.Contains(stack.Owner, StringComparer.OrdinalIgnoreCase)
                    ? site.Visitors
                    : [.. site.Visitors, stack.Owner],
            },
        };
    }

    /// <summary>Entrance cell from footprint: opposite corner of the footprint.</summary>
    public static (int X, int Y) Entrance(int x, int y, int sizeX, int sizeY)
        => (x + sizeX - 1, y + sizeY - 1);

    /// <summary>A ruin's reward item as the visit result's list (the bag holds a list).</summary>
    private static IReadOnlyList<string> Items(string id)
        => id.Length == 0 ? [] : [id];
}

/// <summary>Result of one trade: the new state, the purse, and the refusal if any.</summary>
public sealed record Trade<T>(T State, Bank Purse, string? Refused = null)
{
    /// <summary>Settled without refusal.</summary>
    public bool Done => Refused is null;
}

/// <summary>
/// A tower's spells offered for sale and the spells the player already knows.
/// </summary>
public sealed record SpellBooks(IReadOnlyList<string> Site, IReadOnlyList<string> Known);

/// <summary>
/// Trading at sites: a merchant's stock, a tower's spells, a mercenary camp's roster,
/// and paid training. Pure data -> data: the roster and the grant are the caller's edit.
/// </summary>
public static class SiteTrade
{
    /// <summary>The most cells a stack can fill.</summary>
    public const int MaxCells = 6;

    /// <summary>The leader's discount: only the gold part of the cost is lowered by the percent.</summary>
    public static Bank LeaderDiscount(Bank cost, int lowerCostPercent)
    {
        ArgumentNullException.ThrowIfNull(cost);
        // Integer division rounds down: gold 155 at 10% becomes 155 * 90 / 100 = 139. The other
        // resources are left as they are, and 100% makes gold free.
        return lowerCostPercent == 0 ? cost : cost with { Gold = cost.Gold * (100 - lowerCostPercent) / 100 };
    }

    /// <summary>The whole cost lowered by the given percent.</summary>
    public static Bank Discounted(Bank cost, int lowerCostPercent)
    {
        ArgumentNullException.ThrowIfNull(cost);
        return lowerCostPercent == 0 ? cost : Treasury.Share(cost, 100 - lowerCostPercent);
    }

    /// <summary>Buy one item from a merchant's stock: price = <see cref="Treasury.ItemBuyPrice"/>
    /// discounted, the row's count decremented, empty rows dropped.</summary>
    public static Trade<IReadOnlyList<MerchantStock>> BuyItem(
        IReadOnlyList<MerchantStock> stock, Item item, Bank purse, int lowerCostPercent = 0)
    {
        // Only a row that still has stock counts. Ids are compared without regard to case.
        var row = stock.FirstOrDefault(s => Same(s.Item, item.Id) && s.Count > 0);
        if (row is null) return new(stock, purse, $"у торговца нет {item.Id}");
        var price = Discounted(Treasury.ItemBuyPrice(item), lowerCostPercent);
        // Affordable below 1 means the purse can't cover even one unit of the price.
        if (Treasury.Affordable(purse, price) < 1)
            return new(stock, purse, $"казны не хватает на {item.Id}");
        // Matching by reference decrements only the row found above, even if another row holds the
        // same item. Any row left at zero, including one that was already zero, is dropped.
        var rest = stock.Select(s => ReferenceEquals(s, row) ? s with { Count = s.Count - 1 } : s)
            .Where(s => s.Count > 0).ToList();
        return new(rest, Treasury.Pay(purse, price));
    }

    /// <summary>Sell an item to the merchant at its sell ratio; special-category items
    /// are not bought.</summary>
    public static Trade<IReadOnlyList<MerchantStock>> SellItem(
        IReadOnlyList<MerchantStock> stock, Item item, int sellRatio, Bank purse, int? talismanCharges = null)
    {
        // Special items are refused before any price is worked out.
        if (item.Category == ItemCategory.Special)
            return new(stock, purse, $"{item.Id} — L_SPECIAL: торговец такие предметы не покупает");
        return new(stock, Treasury.Apply(purse,
            Treasury.ItemSellPrice(item, sellRatio, talismanCharges)));
    }

    /// <summary>Buy a spell from a tower: listed and not yet known; the bought spell
    /// leaves the tower's list and joins the known ones.</summary>
    public static Trade<SpellBooks> BuySpell(SpellBooks books, Spell spell, Bank purse, int lowerCostPercent = 0)
    {
        if (!books.Site.Contains(spell.Id, StringComparer.OrdinalIgnoreCase))
            return new(books, purse, $"у башни нет {spell.Id}");
        if (books.Known.Contains(spell.Id, StringComparer.OrdinalIgnoreCase))
            return new(books, purse, $"{spell.Id} уже известно игроку");
        var price = Discounted(Treasury.SpellBuyPrice(spell), lowerCostPercent);
        if (Treasury.Affordable(purse, price) < 1) return new(books, purse, $"казны не хватает на {spell.Id}");
        // Every listed copy of the spell is removed, compared without regard to case.
        var site = books.Site.Where(s => !Same(s, spell.Id)).ToList();
        return new(new(site, [.. books.Known, spell.Id]), Treasury.Pay(purse, price));
    }

    /// <summary>
    /// Hire a mercenary: a unique offer leaves the roster, common ones stay;
    /// a big unit needs two free cells.
    /// </summary>
    public static Trade<IReadOnlyList<MercenaryOffer>> HireUnit(
        IReadOnlyList<MercenaryOffer> roster, string unitType, bool sizeSmall,
        int free, Bank price, Bank purse)
    {
        if (roster.Count == 0) return new(roster, purse, "X005TA0514: наёмнику нечего предложить");
        // Space is checked before the offer lookup, so a full stack is refused even for a unit the
        // camp doesn't have.
        if (free <= 0) return new(roster, purse, "X005TA0247: не хватает свободного места в отряде");
        var offer = roster.FirstOrDefault(o => Same(o.UnitType, unitType));
        if (offer is null) return new(roster, purse, $"у наёмника нет {unitType}");
        // free is already at least 1 here. A big unit needs a second free cell.
        if (!sizeSmall && free < 2) return new(roster, purse, $"X005TA0501: {unitType} большой, место — на малого");
        if (Treasury.Affordable(purse, price) < 1) return new(roster, purse, $"казны не хватает на {unitType}");
        // Common offers stay in the roster and can be hired again and again.
        var rest = !offer.Unique ? roster : SwapRemove(roster, offer);
        return new(rest, Treasury.Pay(purse, price));
    }

    /// <summary>
    /// Paid training: as many experience points as the purse affords, up to the course's end.
    /// </summary>
    public static Trade<int> Train(int xp, int xpNext, Bank rate, Bank purse)
    {
        var grant = Treasury.Training(rate, xpNext, xp, purse);
        // The refusal tells a finished course (xp already at xpNext − 1 or more) apart from an
        // empty purse.
        return grant.Points == 0
            ? new(xp, purse, xp >= xpNext - 1 ? "курс пройден: опыт на XP_NEXT − 1" : "казны не хватает ни на одно очко")
            : new(xp + grant.Points, Treasury.Pay(purse, grant.Cost));
    }

    /// <summary>
    /// Training for the AI: the grant and price adjusted by <see cref="AiTraining"/>,
    /// experience capped at the next level's mark.
    /// </summary>
    public static Trade<int> TrainAi(int xp, int xpNext, Bank rate, Bank purse, bool highLevel, int difficulty)
    {
        var grant = Treasury.Training(rate, xpNext, xp, purse);
        // An empty grant goes through Train so the refusal text is the same in both paths.
        if (grant.Points == 0) return Train(xp, xpNext, rate, purse);
        var (price, points) = AiTraining(grant.Cost, grant.Points, highLevel, difficulty);
        // The bonus points can go past the course's end, so experience is capped at xpNext. Plain
        // Train stops one point short of it.
        return new(Math.Min(xp + points, xpNext), Treasury.Pay(purse, price));
    }

    /// <summary>
    /// The AI's training bonus: on difficulty 1/2/3 with a high level the points grow to
    /// 125/150/200% and the price is <see cref="AiPrice"/>; otherwise nothing changes.
    /// </summary>
    public static (Bank Cost, int Points) AiTraining(Bank cost, int points, bool highLevel, int difficulty)
    {
        ArgumentNullException.ThrowIfNull(cost);
        // Zero points, a low level or a difficulty outside 1..3 returns the inputs unchanged, so
        // the switch below only sees 1, 2 or 3.
        if (points == 0 || !highLevel || difficulty is < 1 or > 3) return (cost, points);
        var percent = difficulty switch { 1 => 125, 2 => 150, _ => 200 };
        // The points are also rounded down: 10 points on difficulty 2 give 15, and 3 points on
        // difficulty 1 give 3 * 125 / 100 = 3.
        return (AiPrice(cost, highLevel, difficulty), points * percent / 100);
    }

    /// <summary>
    /// The AI's price: on difficulty 1/2/3 with a high level it pays 75/50/25% of the cost;
    /// a resource that cost anything still costs at least 1.
    /// </summary>
    public static Bank AiPrice(Bank cost, bool highLevel, int difficulty)
    {
        ArgumentNullException.ThrowIfNull(cost);
        if (!highLevel || difficulty is < 1 or > 3) return cost;
        var percent = difficulty switch { 1 => 75, 2 => 50, _ => 25 };
        var shared = Treasury.Share(cost, percent);
        // Keeps a positive cost from being shared down to nothing: a resource that cost more than
        // 0 costs at least 1. A resource that cost 0 stays 0.
        static long Floor(long v, long was) => was > 0 ? Math.Max(v, 1) : v;
        return new(Floor(shared.Gold, cost.Gold), Floor(shared.Infernal, cost.Infernal),
            Floor(shared.Life, cost.Life), Floor(shared.Death, cost.Death),
            Floor(shared.Runic, cost.Runic), Floor(shared.Grove, cost.Grove));
    }

    /// <summary>Empty cells for new arrivals: available leadership minus occupied cells.</summary>
    public static int FreeCells(int leadership, int occupied) => Math.Max(0, Math.Min(leadership, MaxCells) - occupied);

    private static List<MercenaryOffer> SwapRemove(IReadOnlyList<MercenaryOffer> roster, MercenaryOffer offer)
    {
        var list = roster.ToList();
        var i = list.FindIndex(o => ReferenceEquals(o, offer));
        // Swap-remove: the last offer fills the hired offer's slot, so the roster's order changes
        // after a unique hire. The index always exists because the offer was taken from this
        // roster.
        list[i] = list[^1];
        list.RemoveAt(list.Count - 1);
        return list;
    }

    /// <summary>
    /// Ordinal comparison that ignores case, used for every id match in trading.
    /// </summary>
    private static bool Same(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);
}
