#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using D2.Rules.Units;

namespace D2.Rules.Map;

/// <summary>
/// Правила экономики: дневной приход игрока, цены и перечень найма, проверка постройки.
/// Дневной приход игрока = доход его расы + прибавка за каждый кристалл под его землёй.
/// </summary>
public static class Economy
{
    /// <summary>Category: 3 — здание юнитов; 0 — пост гильдии.</summary>
    public const int UnitBuildingCategory = 3;
    public const int GuildCategory = 0;

    /// <summary>Потолок каждого ресурса банка.</summary>
    public const int CurrencyMax = 9999;

    /// <summary>Код кристалла среди объектов карты.</summary>
    private const string CrystalKind = "CR";

    /// <summary>Есть ли у игрока хоть один пост гильдии (category 0).</summary>
    public static bool HasGuild(IEnumerable<string> buildings, IReadOnlyDictionary<string, BuildingType> catalog)
        => buildings.Any(b => catalog.TryGetValue(b, out var t) && t.Category == GuildCategory);

    /// <summary>Дневной приход игрока: доход расы
    /// + прибавка за каждый кристалл под его землёй, затем надбавка по сложности.</summary>
    public static Bank DailyIncome(
        MapState map, string playerId, EconomyRules rules,
        Difficulty difficulty = Difficulty.Average,
        IReadOnlySet<(int X, int Y)>? ownLand = null)
    {
        var player = PlayerOf(map, playerId);
        // An unknown race throws here, before the Playable check. A known but unplayable race, or
        // a captured player, gets zero income even if crystals lie on their land.
        if (!rules.Races.TryGetValue(player.RaceId, out var race))
            throw new ArgumentException($"расы {player.RaceId} нет в Grace.dbf", nameof(playerId));
        if (!race.Playable)
            return Bank.Zero;                                  // непригодные расы приход не дают
        if (player.CapturedBy.Length > 0)
            return Bank.Zero;                                  // побеждённый игрок дохода не получает

        var income = Clamp(race.Income);
        var terrain = TerrainOfRace(race.RaceType);
        foreach (var obj in map.Objects.Values)               // каждый кристалл под землёй игрока
        {
            if (!obj.Kind.Equals(CrystalKind, StringComparison.OrdinalIgnoreCase)) continue;
            // Out-of-bounds objects are skipped before At is called.
            if (!map.Contains(obj.X, obj.Y)) continue;
            var tile = map.At(obj.X, obj.Y);
            // Only crystals on Plain or Guarded ground count, even when the tile is own land.
            if (tile.Ground is not (Ground.Plain or Ground.Guarded))
                continue;
            // When ownLand is given, only the listed coordinates decide ownership and terrain is
            // ignored. Without it, any crystal on the race's terrain counts.
            var own = ownLand == null
                ? tile.Terrain == terrain                          // без явного списка земля определяется видом клетки
                : ownLand.Contains((obj.X, obj.Y));
            if (!own) continue;
            // The total is clamped after each crystal, so no resource ever passes 9999. A resource
            // number outside 0..5 adds nothing, because Currency returns Bank.Zero.
            income = Clamp(income + Currency(obj.Resource, rules.CrystalProfit));
        }
        // The bonus is applied once, after all crystals, and integer division truncates each
        // resource separately. For example, 150 gold at 15% gives 150 + 22 = 172. A negative
        // percent lowers income, but not below 0.
        return Scale(income, rules.BonusPercent(difficulty));
    }

    /// <summary>Вид земли, на который положена раса.</summary>
    public static int TerrainOfRace(int raceType) => raceType switch
    {
        0 => 1,
        1 => 4,
        2 => 3,
        3 => 2,
        5 => 6,
        _ => 5
    };

    /// <summary>Банк с суммой в одном ресурсе по его номеру.</summary>
    public static Bank Currency(int resource, long amount) => resource switch
    {
        0 => new Bank(amount, 0, 0, 0, 0, 0),
        1 => new Bank(0, amount, 0, 0, 0, 0),
        2 => new Bank(0, 0, amount, 0, 0, 0),
        3 => new Bank(0, 0, 0, amount, 0, 0),
        4 => new Bank(0, 0, 0, 0, amount, 0),
        5 => new Bank(0, 0, 0, 0, 0, amount),
        _ => Bank.Zero
    };

    /// <summary>Цена найма по Gunits.dbf</summary>
    public static Bank HireCost(string unitTypeId, EconomyRules rules)
    {
        if (!rules.Hire.TryGetValue(unitTypeId, out var hire))
            throw new ArgumentException($"юнита {unitTypeId} нет в Gunits.dbf", nameof(unitTypeId));
        return hire.Cost;
    }

    /// <summary>
    /// Цена найма с учётом уровня: базовая цена плюс цена первого и второго
    /// динамического апгрейда за каждый шаг роста.
    /// </summary>
    public static Bank HireCost(UnitHire hire, int level, int dynUpgLevel, DynUpgrade? first, DynUpgrade? second)
    {
        ArgumentNullException.ThrowIfNull(hire);
        // A level below the hire's own level is raised to it, so steps never count from below the
        // base.
        var steps = UnitGrowth.StepsFor(hire.Level, dynUpgLevel, Math.Max(level, hire.Level));
        // Each upgrade's cost is clamped as it is added, so every intermediate sum stays within
        // 0..9999.
        var cost = Clamp(hire.Cost + Times(first?.EnrollCost, steps.First));
        return Clamp(cost + Times(second?.EnrollCost, steps.Second));
    }

    /// <summary>
    /// A missing upgrade, or zero or negative steps, adds nothing. For example, 50 gold over 3
    /// steps adds 150.
    /// </summary>
    private static Bank Times(Bank? bank, int steps) => bank == null || steps <= 0 ? Bank.Zero
        : Clamp(new Bank(bank.Gold * steps, bank.Infernal * steps, bank.Life * steps,
            bank.Death * steps, bank.Runic * steps, bank.Grove * steps));

    /// <summary>Перечень нанимаемых игроку: боец доступен, если его здание построено или не требуется.</summary>
    public static IReadOnlyList<string> HireList(MapState map, string playerId, EconomyRules rules)
    {
        var player = PlayerOf(map, playerId);
        // Building ids are matched case-insensitively, here and in CanBuild.
        var built = new HashSet<string>(player.Buildings, StringComparer.OrdinalIgnoreCase);
        // An unknown race gives an empty list instead of throwing. Soldiers absent from Hire are
        // dropped, and an empty BuildingId means no building is needed.
        var soldiers = rules.Races.TryGetValue(player.RaceId, out var race) ? race.Soldiers : Array.Empty<string>();
        return soldiers
            .Where(id => rules.Hire.TryGetValue(id, out var hire)
                && (hire.BuildingId.Length == 0 || built.Contains(hire.BuildingId)))
            .ToList();
    }

    /// <summary>
    /// Можно ли построить здание: проверяются потолок уровня, повтор постройки,
    /// достаточность банка, постройка за этот день, требуемое здание и соседнее
    /// здание юнитов той же ветви и уровня.
    /// <paramref name="maxUnitLevel"/> — потолок уровня здания юнитов.
    /// </summary>
    public static BuildStatus CanBuild(MapState map, string playerId, string buildingId, EconomyRules rules,
        bool ignoreCost = false, int maxUnitLevel = int.MaxValue, bool builtThisDay = false)
    {
        var player = PlayerOf(map, playerId);
        if (!rules.Buildings.TryGetValue(buildingId, out var building))
            throw new ArgumentException($"постройки {buildingId} нет в Gbuild.DBF", nameof(buildingId));
        var built = new HashSet<string>(player.Buildings, StringComparer.OrdinalIgnoreCase);
        // The checks run in a fixed order and the first failure is returned. A unit building that
        // is both above the cap and already built reports ExceedsMaxLevel. The level cap applies
        // only to unit buildings.
        if (building.Category == UnitBuildingCategory && building.Level > maxUnitLevel)
            return BuildStatus.ExceedsMaxLevel;
        if (built.Contains(building.Id))
            return BuildStatus.AlreadyBuilt;
        if (!ignoreCost && Economy.NotEnough(player.Bank, building.Cost))
            return BuildStatus.InsufficientBank;
        // ignoreCost also lifts the one-building-per-day rule.
        if (!ignoreCost & builtThisDay)
            return BuildStatus.AlreadyBuiltThisDay;
        if (building.RequiredId.Length > 0 && !built.Contains(building.RequiredId))
            return BuildStatus.NoRequiredBuilding;
        // Здание юнитов той же ветви и уровня уже построено.
        if (building.Category == UnitBuildingCategory && rules.Buildings.Values.Any(b =>
            b.Category == UnitBuildingCategory && b.Branch == building.Branch
                && b.Level == building.Level && built.Contains(b.Id)))
            return BuildStatus.SiblingUnitBuilding;
        return BuildStatus.CanBeBuilt;
    }

    /// <summary>Нехватка хотя бы одного ресурса.</summary>
    public static bool NotEnough(Bank purse, Bank cost) =>
        purse.Gold < cost.Gold || purse.Infernal < cost.Infernal || purse.Life < cost.Life
        || purse.Death < cost.Death || purse.Runic < cost.Runic || purse.Grove < cost.Grove;

    /// <summary>
    /// An unknown player throws in every public method that looks it up.
    /// </summary>
    private static MapPlayer PlayerOf(MapState map, string playerId)
        => map.Players.TryGetValue(playerId, out var player) ? player
            : throw new ArgumentException($"игрока {playerId} нет на карте", nameof(playerId));

    /// <summary>Каждый ресурс ограничивается диапазоном 0..9999.</summary>
    public static Bank Clamp(Bank bank) => new(
        Math.Clamp(bank.Gold, 0, CurrencyMax),
        Math.Clamp(bank.Infernal, 0, CurrencyMax),
        Math.Clamp(bank.Life, 0, CurrencyMax),
        Math.Clamp(bank.Death, 0, CurrencyMax),
        Math.Clamp(bank.Runic, 0, CurrencyMax),
        Math.Clamp(bank.Grove, 0, CurrencyMax));

    // Надбавка в процентах, каждый ресурс банка независимо.
    private static Bank Scale(Bank b, int percent) => Clamp(new Bank(
        b.Gold + b.Gold * percent / 100,
        b.Infernal + b.Infernal * percent / 100,
        b.Life + b.Life * percent / 100,
        b.Death + b.Death * percent / 100,
        b.Runic + b.Runic * percent / 100,
        b.Grove + b.Grove * percent / 100));
}
