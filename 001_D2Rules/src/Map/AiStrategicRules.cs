using D2.Rules.Rng;

namespace D2.Rules.Map;

/// <summary>
/// Выбор стратегического хода ИИ: приоритетная цепь вместо оценки.
/// Крепость → средства → оружие по долям → города → исследование.
/// </summary>
public static class AiStrategicRules
{
    /// <summary>
    /// Слот профиля лидеров стратега: категория лорда, проценты выбора по ролям,
    /// пределы найма по ролям.
    /// </summary>
    public sealed record AiLeaderShares(
        int Category, int PctFighter, int PctRod, int PctThief,
        int FighterMin, int FighterMax,
        int ThiefMin, int ThiefMax,
        int RodMin, int RodMax);

    /// <summary>Категория лорда роты.</summary>
    private const int RodLeaderCategory = 4;

    /// <summary>С какого уровня лорда стратег берёт пределы лидеров высокого уровня.</summary>
    public const int LeaderLimitsFromLevel = 10;

    /// <summary>Категория, чьи пределы берутся для лордов высокого уровня.</summary>
    public const int HighLevelLimitsCategory = 0;

    /// <summary>Категория лорда-дипломата.</summary>
    public const int DiplomatLordCategory = 2;

    /// <summary>Сокращённый бюджет этапа.</summary>
    public const int ShortBudgetBase = 90;

    /// <summary>Полный бюджет этапа.</summary>
    public const int FullBudgetBase = 100;

    /// <summary>
    /// Юнит, которому до следующего уровня осталось меньше этого запаса опыта,
    /// учитывается при выборе улучшения.
    /// </summary>
    private const int XpMargin = 5;

    /// <summary>
    /// ИИ изучает новое заклинание раз в 5 ходов; перебор — по уровням, внутри
    /// уровня — категории: призыв, атака, исцеление, усиление, ослабление;
    /// не больше 12 известных (15 — у мага).
    /// </summary>
    private const int ResearchPeriod = 5;

    private const int KnownLimit = 12;

    private const int KnownLimitMage = 15;

    private const int MaxResearchLevel = 4;

    /// <summary>ИИ-категория заклинания, которое не изучается.</summary>
    private const int AiSpellNone = 2;

    /// <summary>Стоимость ухода за ранеными: лечение плюс оживление, если оно возможно; null — ухода не нужно.</summary>
    public static Bank? CareCost(AiCareUnit unit)
    {
        ArgumentNullException.ThrowIfNull(unit);
        if (!unit.CanRevive && !unit.CanHeal) return null;
        // When revival is possible the heal cost is included even if CanHeal is false.
        return unit.HealCost + (unit.CanRevive ? unit.ReviveCost : Bank.Zero);
    }

    /// <summary>
    /// Улучшение с наибольшим числом побед; при ничьей — первое по порядку.
    /// </summary>
    public static string? PickUpgrade(IReadOnlyList<(string Building, int Wins)> upgrades)
    {
        ArgumentNullException.ThrowIfNull(upgrades);
        (string Building, int Wins)? best = null;
        foreach (var candidate in upgrades)
            if (best is null || candidate.Wins > best.Value.Wins) best = candidate;
        return best?.Building;
    }

    /// <summary>
    /// Отбор наёмных юнитов на свободные места: малый рукопашник, если его нет,
    /// затем большой, если его нет, остальные места — выбором <c>pick</c> из всех вариантов.
    /// </summary>
    public static IReadOnlyList<AiHireOption> PickUnits(
        int freeSlots, bool hasSmallMelee, bool hasBig,
        IReadOnlyList<AiHireOption> options,
        Func<IReadOnlyList<AiHireOption>, AiHireOption> pick)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(pick);
        var chosen = new List<AiHireOption>();
        var available = freeSlots;
        // The small melee unit is filled before the big one, so with one free slot the big unit is
        // skipped.
        if (available > 0 && !hasSmallMelee)
        {
            var melee = options.Where(o => o.SmallMelee).ToList();
            if (melee.Count > 0) { chosen.Add(pick(melee)); available--; }
        }
        if (available > 0 && !hasBig)
        {
            var bigs = options.Where(o => o.Big).ToList();
            if (bigs.Count > 0) { chosen.Add(pick(bigs)); available--; }
        }
        // The same option may be picked more than once. The result never holds more than freeSlots
        // entries, and a non-positive freeSlots gives an empty list.
        while (available > 0 && options.Count > 0) { chosen.Add(pick(options)); available--; }
        return chosen;
    }

    /// <summary>
    /// Равновероятный выбор по генератору CRT.
    /// </summary>
    public static Func<IReadOnlyList<AiHireOption>, AiHireOption> CrtPicker(CrtRand rand)
    {
        ArgumentNullException.ThrowIfNull(rand);
        // An empty pool makes the modulus zero and throws DivideByZeroException, so callers must
        // pass at least one option.
        return pool => pool[rand.Next() % pool.Count];
    }

    /// <summary>
    /// Есть ли место в строю: для малого — любая пустая клетка, для большого —
    /// пара пустых клеток.
    /// </summary>
    public static bool Placeable(IReadOnlyList<int> cells, int freeSlots, bool big)
    {
        ArgumentNullException.ThrowIfNull(cells);
        if (freeSlots < (big ? 2 : 1)) return false;
        // A negative cell value marks an empty cell.
        if (!big) return cells.Any(c => c < 0);
        // Big units need an aligned pair (0,1), (2,3) and so on. An odd trailing cell is never
        // used.
        for (var index = 0; index + 1 < cells.Count; index += 2)
            if (cells[index] < 0 && cells[index + 1] < 0) return true;
        return false;
    }

    /// <summary>
    /// Порядок городов: меньше важность — раньше; ранг — отставание от
    /// наибольшей важности.
    /// </summary>
    public static IReadOnlyList<(string City, int Rank)> RankCities(
        IEnumerable<(string City, double Importance)> cities)
    {
        ArgumentNullException.ThrowIfNull(cities);
        // Importance is truncated before sorting, so 3.9 and 3.1 tie. OrderBy is stable, so tied
        // cities keep their input order. Example: 3.9 and 7.2 become 3 and 7, with ranks 4 and 0.
        var sorted = cities.Select(c => (c.City, Value: (int)c.Importance)).OrderBy(c => c.Value).ToList();
        var max = sorted.Count == 0 ? 0 : sorted[^1].Value;
        return sorted.Select(c => (c.City, Rank: max - c.Value)).ToList();
    }

    /// <summary>
    /// Выбор варианта по долям: доля недоступного варианта делится пополам
    /// между остальными; выбирается первый, чья фактическая доля ниже целевой.
    /// </summary>
    public static int PickByShare(
        IReadOnlyList<bool> allowed,
        IReadOnlyList<int> counts,
        IReadOnlyList<float> shares,
        IReadOnlyList<int> answers)
    {
        ArgumentNullException.ThrowIfNull(allowed);
        ArgumentNullException.ThrowIfNull(counts);
        ArgumentNullException.ThrowIfNull(shares);
        ArgumentNullException.ThrowIfNull(answers);
        if (allowed.Count != 3 || counts.Count != 3 || shares.Count != 3 || answers.Count != 3)
            throw new ArgumentException("выбор по долям — ровно три варианта");
        bool meleeOk = allowed[0], rangedOk = allowed[1], siegeOk = allowed[2];
        // With melee and ranged both disallowed, answers[2] is returned whether or not siege is
        // allowed.
        if (!meleeOk && !rangedOk) return answers[2];
        if (meleeOk && !rangedOk && !siegeOk) return answers[0];
        if (!meleeOk && !siegeOk) return answers[1];
        var total = counts[0] + counts[1] + counts[2];
        // With no units counted, the shares cannot be measured, so the first option is taken.
        if (total == 0) return answers[0];
        var share0 = (float)counts[1] / total;
        var share1 = (float)counts[2] / total;
        // Each option is measured by its own count over the total, so share2 pairs with option 0.
        // Example: counts 2, 1, 1 and shares 0.4, 0.4, 0.1 give 0.5 (not below 0.4), then 0.25
        // below 0.4, so answers[1] is returned.
        var share2 = (double)counts[0] / total;
        Span<float> percent = stackalloc float[3];
        percent[0] = shares[0];
        percent[1] = shares[1];
        percent[2] = shares[2];
        // The order matters: share moved into an option handled by a later call is passed on again
        // if that option is disallowed too.
        Redistribute(meleeOk, percent, 0, dividend1: 1, dividend2: 2);
        Redistribute(rangedOk, percent, 1, dividend1: 0, dividend2: 2);
        Redistribute(siegeOk, percent, 2, dividend1: 0, dividend2: 1);
        if (share2 < percent[0]) return answers[0];
        if (share0 < percent[1]) return answers[1];
        if (share1 < percent[2]) return answers[2];
        return answers[0];
    }

    /// <summary>
    /// Half of a disallowed option's share goes to each other option. If one of them is already
    /// zero, both halves go to the nonzero one; if both are zero, all of it goes to dividend2.
    /// Example: 0.4, 0.4, 0.1 with siege disallowed becomes 0.45, 0.45, 0.
    /// </summary>
    private static void Redistribute(bool allowed, Span<float> p, int self, int dividend1, int dividend2)
    {
        if (allowed) return;
        var half = p[self] * 0.5f;
        p[self] = 0f;
        if (p[dividend1] != 0f) p[dividend1] += half; else p[dividend2] += half;
        if (p[dividend2] != 0f) p[dividend2] += half; else p[dividend1] += half;
    }

    /// <summary>
    /// Роль лорда по категории: 4 — рота, 5 — воровская ветка, прочие — боевая роль.
    /// </summary>
    public static AiLeaderRole RoleOf(int leaderCategory) => leaderCategory switch
    {
        4 => AiLeaderRole.Rod,
        5 => AiLeaderRole.Thief,
        _ => AiLeaderRole.Fighter
    };

    /// <summary>
    /// Покупка лорда под роль из тех, на кого хватает денег: с подсказкой — с
    /// наибольшим ходом, иначе случайный; никого — null.
    /// </summary>
    public static AiLeaderOption? PickLeader(
        IReadOnlyList<AiLeaderOption> options, AiLeaderRole role, Bank purse, bool assist, Rng.IRng rng)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(rng);
        var available = options.Where(o => o.Role == role && !Economy.NotEnough(purse, o.Cost)).ToList();
        if (available.Count == 0) return null;
        // OrderBy is stable, so among leaders with equal maximum Move the last one in the list
        // wins.
        if (assist) return available.OrderBy(o => o.Move).Last();
        return available[rng.Next(available.Count)];
    }

    /// <summary>
    /// Пределы лидеров: на высоком уровне берутся из строки высокого уровня
    /// (если её нет — из своей); дипломат получает ещё одно место вора.
    /// </summary>
    public static AiLeaderShares LeaderLimits(
        AiLeaderShares own, AiLeaderShares? highLevelRow, bool highLevel, bool diplomat)
    {
        ArgumentNullException.ThrowIfNull(own);
        if (!highLevel) return own;
        // Only the hire limits are copied. Category and role percentages always stay from the own
        // row, and the extra thief place for a diplomat applies only at high level.
        var leaders = highLevelRow ?? own;
        return own with
        {
            FighterMin = leaders.FighterMin, FighterMax = leaders.FighterMax,
            ThiefMin = leaders.ThiefMin, ThiefMax = leaders.ThiefMax + (diplomat ? 1 : 0),
            RodMin = leaders.RodMin, RodMax = leaders.RodMax
        };
    }

    /// <summary>
    /// Бюджет покупки лидера: без боевых лидеров — полный; при нехватке до
    /// нижних пределов — сокращённый; до верхних пределов — заданный; иначе 0.
    /// </summary>
    public static int LeaderBudgetBase(
        int fighters, int rods, int thieves, AiLeaderShares shares,
        bool rodOk, bool thiefOk, bool highLevel, int bLeaders)
    {
        ArgumentNullException.ThrowIfNull(shares);
        if (fighters == 0) return FullBudgetBase;
        if (fighters < shares.FighterMin || (thieves < shares.ThiefMin && thiefOk)
            || (rods < shares.RodMin && rodOk))
            return ShortBudgetBase;
        // && binds tighter than ||, so highLevel gates only the thief and rod upper limits. A
        // fighter count below FighterMax returns bLeaders at any level.
        if (fighters < shares.FighterMax || highLevel
            && ((thieves < shares.ThiefMax && thiefOk) || (rods < shares.RodMax && rodOk)))
            return bLeaders;
        return 0;
    }

    /// <summary>
    /// Бюджет капитальных этапов: заданный — при храме и лидерах в поле,
    /// иначе сокращённый.
    /// </summary>
    public static int CapitalBudgetBase(bool hasTemple, int fieldLeaders, int bCapital) =>
        hasTemple && fieldLeaders != 0 ? bCapital : ShortBudgetBase;

    /// <summary>
    /// Бюджет найма юнитов: на ходу 1 — полный.
    /// </summary>
    public static int HireUnitBudgetBase(int day, int bUnits) => day == 1 ? FullBudgetBase : bUnits;

    /// <summary>
    /// Постройки вне категории 3 бюджетом не ограничиваются.
    /// </summary>
    public static bool IgnoresCost(BuildingType building) => building.Category != 3;

    /// <summary>
    /// Выбор постройки: с храмом — сначала улучшения, затем служебные; без
    /// храма — наоборот.
    /// </summary>
    public static BuildingType? PickBuilding(
        IReadOnlyList<BuildingType> available, bool hasTemple, IReadOnlyList<AiCapitalUnit> units, string sideshowBuilding)
    {
        ArgumentNullException.ThrowIfNull(available);
        ArgumentNullException.ThrowIfNull(units);
        ArgumentNullException.ThrowIfNull(sideshowBuilding);
        if (available.Count == 0) return null;
        return hasTemple
            ? Upgrades(available, units) ?? Utility(available, sideshowBuilding)
            : Utility(available, sideshowBuilding) ?? Upgrades(available, units);
    }

    private static readonly int[] UtilityOrder = [1, 2, 0];

    /// <summary>
    /// Utility categories are tried in order 1, 2, 0. The sideshow building is matched by id,
    /// ignoring case, only when none of them is available.
    /// </summary>
    private static BuildingType? Utility(IReadOnlyList<BuildingType> available, string sideshowBuilding) =>
        UtilityOrder.Select(cat => available.FirstOrDefault(b => b.Category == cat)).FirstOrDefault(b => b is not null)
        ?? available.FirstOrDefault(b => b.Id.Equals(sideshowBuilding, StringComparison.OrdinalIgnoreCase));

    private static BuildingType? Upgrades(IReadOnlyList<BuildingType> available, IReadOnlyList<AiCapitalUnit> units)
    {
        BuildingType? best = null;
        var bestNumber = 0;
        foreach (var building in available)
        {
            // Example: with XpNext 100, a unit counts only from 96 experience up.
            var number = units.Count(u => u.Xp > u.XpNext - XpMargin
                && u.UpgradeBuildings.Contains(building.Id, StringComparer.OrdinalIgnoreCase));
            // Strict comparison keeps the first building on a tie. Because bestNumber starts at 0,
            // a building that no unit wants is never returned, and the result is null so
            // PickBuilding falls back to the other chain.
            if (number > bestNumber)
            {
                best = building;
                bestNumber = number;
            }
        }
        return best;
    }

    /// <summary>Допуск капитального шага.</summary>
    public static bool CapitalAllowed(BuildingType building, BuildStatus status, AiBudget budget)
    {
        ArgumentNullException.ThrowIfNull(building);
        ArgumentNullException.ThrowIfNull(budget);
        return status == BuildStatus.CanBeBuilt
            && (IgnoresCost(building) || budget.Allows(AiStepType.Capital, building.Cost));
    }

    /// <summary>
    /// Постройки лорда, которые игрок может возвести.
    /// </summary>
    public static IReadOnlyList<BuildingType> Available(
        MapState map, string playerId, IEnumerable<string> lordBuildings, EconomyRules rules,
        int maxUnitLevel = int.MaxValue)
    {
        ArgumentNullException.ThrowIfNull(lordBuildings);
        ArgumentNullException.ThrowIfNull(rules);
        return lordBuildings
            .Where(id => rules.Buildings.ContainsKey(id)
                         && Economy.CanBuild(map, playerId, id, rules, true, maxUnitLevel) == BuildStatus.CanBeBuilt)
            .Select(id => rules.Buildings[id])
            .ToList();
    }

    /// <summary>Кандидаты на рост городов, допущенные бюджетом.</summary>
    public static IReadOnlyList<string> GrowCandidates(
        IEnumerable<(string City, bool NeedsGrow, Bank Cost)> villages, AiBudget budget)
    {
        ArgumentNullException.ThrowIfNull(villages);
        ArgumentNullException.ThrowIfNull(budget);
        return villages.Where(v => v.NeedsGrow && budget.Allows(AiStepType.GrowCities, v.Cost))
            .Select(v => v.City)
            .ToList();
    }

    /// <summary>
    /// Известно меньше половины предела заклинаний.
    /// </summary>
    public static bool ResearchReserve(int known, LordCategory lord) =>
        known < (lord == LordCategory.Mage ? KnownLimitMage : KnownLimit) / 2;

    /// <summary>
    /// Выбор заклинания для изучения в ход ИИ: раз в 5 ходов, пока не достигнут
    /// предел известных; первое изучаемое по уровню и порядку категорий.
    /// </summary>
    public static AiSpellOption? PickResearch(
        int day, int known, LordCategory lord, IReadOnlyList<AiSpellOption> spells)
    {
        ArgumentNullException.ThrowIfNull(spells);
        // Day 0 also passes this check.
        if (day % ResearchPeriod != 0) return null;
        if (known >= (lord == LordCategory.Mage ? KnownLimitMage : KnownLimit)) return null;
        // Spells above level 4 are never chosen.
        for (var level = 1; level <= MaxResearchLevel; level++)
            foreach (var category in ResearchOrder)
            {
                var candidate = spells.FirstOrDefault(s => s.Researchable
                    && s.AiCategory != AiSpellNone && s.Level == level && s.Category == category);
                if (candidate is not null) return candidate;
            }
        return null;
    }

    public static readonly IReadOnlyList<float> FighterOrderShares = [0.4f, 0.4f, 0.1f];

    public static readonly IReadOnlyList<float> ThiefOrderShares = [0.5f, 0.3f, 0.2f];

    private static readonly Magic.SpellCategory[] ResearchOrder =
    [
        Magic.SpellCategory.Summon, Magic.SpellCategory.Attack, Magic.SpellCategory.Heal,
        Magic.SpellCategory.Boost, Magic.SpellCategory.Lower
    ];
}
