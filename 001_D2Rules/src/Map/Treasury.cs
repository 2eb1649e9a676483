using D2.Rules.Magic;

namespace D2.Rules.Map;

/// <summary>Сундучок: доступность и цены строк меню, плюс правила, которые берут из него деньги.</summary>
public static class Treasury
{
    /// <summary>Категория здания, после которой гильдия доступна Верховному магу.</summary>
    public const int GuildmasterCategory = 2;

    public const int MageCategory = 0;

    /// <summary>Категория здания мага, после которой строится башня.</summary>
    public const int MagicTowerCategory = 2;

    /// <summary>Заряды талисмана по умолчанию при оценке его цены.</summary>
    public const int TalismanValueChargesDefault = 5;

    /// <summary>Казна после сделки — <see cref="Economy.Clamp"/>.</summary>
    public static Bank Apply(Bank purse, Bank change) => Economy.Clamp(purse + change);

    /// <summary>Оплата цены; хватает ли денег, проверяют вызывающие.</summary>
    public static Bank Pay(Bank purse, Bank price) => Apply(purse, Bank.Zero - price);

    /// <summary>Доход игрока-компьютера: золото целиком идёт в казну, ресурсы — половина в казну,
    /// остаток в заклинательное хранилище. Сплит сохраняет сумму.</summary>
    public static (Bank Purse, Bank Spells) AiIncome(Bank purse, Bank spellBank, Bank income)
    {
        // Odd resource amounts round down into the purse, so 7 Infernal gives 3 here and 4 to the
        // spell bank.
        Bank toGold = new(income.Gold, income.Infernal / 2, income.Life / 2, income.Death / 2, income.Runic / 2, income.Grove / 2);
        // The spell share is taken as income minus the purse share, so no unit is lost to rounding
        // before clamping.
        return (Apply(purse, toGold), Apply(spellBank, income - toGold));
    }

    /// <summary>«Читы с ресурсами» компьютера: из казны вычитается полный доход и возвращается его
    /// <paramref name="percent"/> %.</summary>
    public static Bank AiResourceCheat(Bank purse, Bank income, int percent) =>
        Apply(Pay(purse, income), Scale(income, percent));

    /// <summary>Доля <paramref name="percent"/> % от каждой строки банка.</summary>
    public static Bank Share(Bank b, int percent) => Scale(b, percent);

    /// <summary>
    /// Multiplies before dividing, and each row rounds down: 55 gold at 30 % gives 1650 / 100 = 16.
    /// </summary>
    private static Bank Scale(Bank b, int percent) => new(
        b.Gold * percent / 100, b.Infernal * percent / 100, b.Life * percent / 100,
        b.Death * percent / 100, b.Runic * percent / 100, b.Grove * percent / 100);

    /// <summary>Закупочная цена вещи.</summary>
    public static Bank ItemBuyPrice(Item item) => ItemValue(item);

    /// <summary>Продажная цена вещи — доля <paramref name="sellRatio"/> % от оценочной.</summary>
    public static Bank ItemSellPrice(Item item, int sellRatio, int? talismanCharges = null) =>
        Scaled(ItemValue(item, talismanCharges), sellRatio);

    /// <summary>Оценочная цена имущества: у талисмана золото умножается на заряды
    /// (по умолчанию <see cref="TalismanValueChargesDefault"/>).</summary>
    public static Bank ItemValue(Item item, int? talismanCharges = null) => item.Category != ItemCategory.Talisman
        ? item.Value
        : item.Value with { Gold = item.Value.Gold * (talismanCharges ?? TalismanValueChargesDefault) };

    /// <summary>Закупочная цена заклинания.</summary>
    public static Bank SpellBuyPrice(Spell spell) => spell.BuyCost;

    /// <summary>Цена исследований в гильдии — маг платит половину.</summary>
    public static Bank SpellResearchPrice(Bank research, int lordCategory) =>
        lordCategory == MageCategory ? Halved(research) : research;

    /// <summary>Цена воскрешения юнита.</summary>
    public static Bank RevivePrice(UnitCosts unit) => unit.Revive;

    /// <summary>Цена постройки.</summary>
    public static Bank BuildingPrice(BuildingType building) => building.Cost;

    /// <summary>Стартовые здания: у мага — здания категории <see cref="GuildmasterCategory"/>, у остальных нет.</summary>
    public static IReadOnlyList<string> StartBuildings(
        int lordCategory, IEnumerable<BuildingType> lordBuildings) =>
        lordCategory != MageCategory
            ? []
            : [.. lordBuildings.Where(b => b.Category == GuildmasterCategory).Select(b => b.Id)];

    /// <summary>Цена жезла.</summary>
    public static Bank RodPrice(TreasuryRules rules) => rules.RodCost;

    /// <summary>Цена роста города: строка GcityInf расы (размер <paramref name="size"/> зажимается в 1..5 — в таблице
    /// есть только они); лорд категории <see cref="GuildmasterCategory"/> платит вдвое меньше.</summary>
    public static Bank CityGrowthPrice(EconomyRules rules, string raceId, int size, int lordCategory)
    {
        // The table only has sizes 1 to 5, so size 7 is priced as 5 and size 0 as 1.
        var clamped = Math.Clamp(size, 1, 5);
        // The race id matches regardless of case. A missing row throws rather than pricing the
        // growth as free.
        var city = rules.Cities.FirstOrDefault(c => c.RaceId.Equals(raceId, StringComparison.OrdinalIgnoreCase) && c.Size == clamped)
            ?? throw new ArgumentException($"в GcityInf нет строки расы {raceId} размера {clamped}", nameof(raceId));
        // Halving rounds each row down, so 75 gold becomes 37.
        return lordCategory == GuildmasterCategory ? Halved(city.Growth) : city.Growth;
    }

    /// <summary>Лечение: покупка недостающих очков здоровья, сколько позволяет казна.</summary>
    public static Purchase Heal(Bank rate, int missingHp, Bank purse) => Buy(rate, Math.Max(missingHp, 0), purse);

    /// <summary>Обучение: <c>need = xp_next − 1 − xp</c>, точки 1..need, доступные по деньгам.</summary>
    public static Purchase Training(Bank rate, int xpNext, int xp, Bank purse) =>
        Buy(rate, Math.Max(xpNext - 1 - xp, 0), purse);

    /// <summary>Сколько раз по ставке <paramref name="rate"/> хватает казны (считаются строки с положительной ставкой).</summary>
    public static int Affordable(Bank purse, Bank rate)
    {
        // Starting at int.MaxValue means rows with a zero or negative rate never limit the count.
        // A rate with no positive row gives int.MaxValue.
        long count = int.MaxValue;
        var have = Values(purse);
        var per = Values(rate);
        for (var i = 0; i < have.Length; i++)
        {
            if (per[i] > 0)
            {
                // A negative holding counts as zero, so the result is never negative. For example,
                // gold 250 at 100 allows 2 and life 30 at 20 allows 1, so the answer is 1.
                count = Math.Min(count, Math.Max(have[i], 0) / per[i]);
            }
        }

        // The count never exceeds its int.MaxValue start, so the cast cannot overflow.
        return (int)count;
    }

    /// <summary>Дань золотом: отдающий платит из своей казны, берущий получает.</summary>
    public static (Bank PayerTreasury, Bank RecipientTreasury) Tribute(Bank payer, Bank recipient, long gold)
    {
        // Only the gold row carries tribute.
        var sum = Economy.Currency(0, gold);
        // The payer is charged whether or not the purse covers the sum.
        return (Pay(payer, sum), Apply(recipient, sum));
    }

    /// <summary>Захват столицы завершает игру победой, если владелец столицы — человек вне мультиплеера,
    /// либо если соперник остался один, а у сценария нет события победы.</summary>
    public static bool CaptureEndsInVictory(
        int liveOpponents, bool scenarioHasWinEvent, bool capitalOwnerIsHuman, bool multiplayer) =>
        (capitalOwnerIsHuman && !multiplayer) || (liveOpponents == 1 && !scenarioHasWinEvent);

    /// <summary>Казна после захвата: без победы победитель забирает казну проигравшего целиком.</summary>
    public static (Bank Winner, Bank Loser) CapitalCapture(Bank winner, Bank loser, bool victory) =>
        victory ? (winner, loser) : (Apply(winner, loser), Bank.Zero);

    private static Purchase Buy(Bank rate, int wanted, Bank purse)
    {
        // A zero or negative need from Heal or Training is already raised to 0, so the count stays
        // within 0..wanted.
        var count = Math.Min(wanted, Affordable(purse, rate));
        // The charge is the rate times the count actually bought, so buying nothing costs nothing.
        return new Purchase(count, Times(rate, count));
    }

    private static long[] Values(Bank b) => [b.Gold, b.Infernal, b.Life, b.Death, b.Runic, b.Grove];

    private static Bank Times(Bank b, long n) => new(
        b.Gold * n, b.Infernal * n, b.Life * n, b.Death * n, b.Runic * n, b.Grove * n);

    private static Bank Halved(Bank b) => new(
        b.Gold / 2, b.Infernal / 2, b.Life / 2, b.Death / 2, b.Runic / 2, b.Grove / 2);

    private static Bank Scaled(Bank b, int percent) => new(
        b.Gold * percent / 100, b.Infernal * percent / 100, b.Life * percent / 100,
        b.Death * percent / 100, b.Runic * percent / 100, b.Grove * percent / 100);
}
