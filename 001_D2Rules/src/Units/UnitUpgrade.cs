using D2.Rules.Battle;

namespace D2.Rules.Units;

/// <summary>
/// Повышение юнитов: рост уровня по порогу опыта и переход в тип-потомок.
/// </summary>
public static class UnitUpgrade
{
    /// <summary>Кого даёт юнит при повышении: типы с PrevId, равным нашему Id, по порядку Id.</summary>
    public static IReadOnlyList<UnitType> Successors(IReadOnlyDictionary<string, UnitType> units, string typeId) =>
        units.Values.Where(u => u.PrevId.Equals(typeId, StringComparison.OrdinalIgnoreCase))
             .OrderBy(u => u.Id, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Потомки юнита уровня <paramref name="level"/>. Юнит, выросший сверх уровня своего типа,
    /// потомков не имеет и растёт только по опыту.
    /// </summary>
    public static IReadOnlyList<UnitType> Successors(IReadOnlyDictionary<string, UnitType> units, string typeId, int level) =>
        IsGrown(units, typeId, level) ? [] : Successors(units, typeId);

    /// <summary>
    /// Юнит вырос сверх базового уровня своего типа: <c>level &gt; Level</c> типа.
    /// </summary>
    public static bool IsGrown(IReadOnlyDictionary<string, UnitType> units, string typeId, int level)
    {
        // Only units is checked. A typeId missing from units counts as not grown, so its
        // successors are still looked up by PrevId.
        ArgumentNullException.ThrowIfNull(units);
        return units.TryGetValue(typeId, out var def) && level > def.Level;
    }

    /// <summary>
    /// Здания, которые открывают потомков юнита (по <paramref name="upgradeBuilding"/>); у юнита с
    /// <see cref="UnitProgress.DynLevel"/> — пусто.
    /// </summary>
    public static IReadOnlyList<string> SuccessorBuildings(
        IReadOnlyDictionary<string, UnitType> units, IReadOnlyDictionary<string, string> upgradeBuilding, UnitProgress unit) =>
        unit.DynLevel ? [] :
        Successors(units, unit.TypeId, unit.Level).Select(s => upgradeBuilding.GetValueOrDefault(s.Id, ""))
            .Where(b => b.Length > 0).ToList();

    /// <summary>
    /// Повышение по порогу <c>xpNextOf(TypeId, Level)</c>. Без потомков юнит растёт на уровень с обнулением
    /// опыта; с открытым потомком становится им. Если ни один потомок не открыт, опыт останавливается на
    /// пороге − 1, а в исходе — здания, нужные для потомков. Не сошлось за 100 шагов — исключение.
    /// </summary>
    public static UpgradeOutcome Apply(UnitProgress unit, Func<string, int, int> xpNextOf,
        IReadOnlyDictionary<string, UnitType> units, IReadOnlyDictionary<string, string> upgradeBuilding,
        IReadOnlySet<string> built)
    {
        const int MaxSteps = 100;
        for (var step = 0; step < MaxSteps; step++)
        {
            var need = xpNextOf(unit.TypeId, unit.Level);
            // A non-positive threshold means the unit cannot advance, so it comes back unchanged
            // with no buildings listed.
            if (need <= 0 || unit.Xp < need)
                return new UpgradeOutcome(unit, []);

            // Units with DynLevel never turn into another type; they only gain levels.
            var succ = unit.DynLevel ? [] : Successors(units, unit.TypeId, unit.Level);
            if (succ.Count == 0)
            {
                // Experience resets to zero and the surplus is lost: Xp 150 at threshold 100 gives
                // Level + 1 and Xp 0.
                unit = unit with { Level = unit.Level + 1, Xp = 0 };
                continue;
            }

            // Successors arrive sorted by Id, so the first open one in that order is taken,
            // whatever the dictionary order.
            var chosen = succ.FirstOrDefault(s => IsOpen(s, upgradeBuilding, built));
            // With nothing open, Level stays and Xp is held one below the threshold (100 gives
            // 99), so the unit waits just short of promotion until a successor opens.
            if (chosen == null)
                return new UpgradeOutcome(unit with { Xp = need - 1 }, SuccessorBuildings(units, upgradeBuilding, unit));

            // The new type starts at its own base Level, not at the old level + 1.
            unit = unit with { TypeId = chosen.Id, Level = chosen.Level, Xp = 0 };
        }

        throw new InvalidOperationException(
            $"повышение юнита {unit.TypeId} не сошлось за {MaxSteps} шагов — порог не растёт");
    }

    private static bool IsOpen(UnitType successor, IReadOnlyDictionary<string, string> upgradeBuilding, IReadOnlySet<string> built)
    {
        // A successor with no building entry, or an empty one, is always open.
        var building = upgradeBuilding.GetValueOrDefault(successor.Id, "");
        return building.Length == 0 || built.Contains(building);
    }

    /// <summary>
    /// Дневной опыт лидера. Живой лидер получает опыт через <see cref="Experience.LeaderXpAfter"/>, погибший
    /// (<paramref name="alive"/> = false) — нет; затем уровень растёт до <paramref name="maxLeader"/>.
    /// </summary>
    public static UnitProgress ApplyDailyLeader(UnitProgress leader, int amount, Func<string, int, int> xpNextOf, int maxLeader,
        bool alive = true, bool nextTierCreated = false)
    {
        ArgumentNullException.ThrowIfNull(xpNextOf);
        // A dead leader keeps its Xp unchanged but still goes through LevelUpLeader below.
        var xp = alive
            ? Experience.LeaderXpAfter(leader.Xp, amount, xpNextOf(leader.TypeId, leader.Level), nextTierCreated)
            : leader.Xp;
        // Thresholds for every level use the leader's current TypeId. Only Level and Xp change
        // here, never the type.
        var r = Experience.LevelUpLeader(new LeaderProgress(leader.Level, xp, 0), l => xpNextOf(leader.TypeId, l), maxLeader);
        return leader with { Level = r.Level, Xp = r.Xp };
    }

    /// <summary>
    /// Дневной опыт юнита. Путь открыт, если раса позволяет и у юнита нет потомков либо хотя бы один открыт;
    /// тогда следует <see cref="Apply"/>. Погибший (<paramref name="alive"/> = false) опыта не получает.
    /// </summary>
    public static UpgradeOutcome ApplyDaily(UnitProgress unit, int amount, Func<string, int, int> xpNextOf,
        IReadOnlyDictionary<string, UnitType> units, IReadOnlyDictionary<string, string> upgradeBuilding,
        IReadOnlySet<string> built, bool raceAllows, bool alive = true)
    {
        var succ = unit.DynLevel ? [] : Successors(units, unit.TypeId, unit.Level);
        // raceAllows = false closes the path even for a unit without successors.
        var open = raceAllows && (succ.Count == 0 || succ.Any(s => IsOpen(s, upgradeBuilding, built)));
        var xp = alive
            ? Experience.LeaderXpAfter(unit.Xp, amount, xpNextOf(unit.TypeId, unit.Level), open)
            : unit.Xp;
        var acted = unit with { Xp = xp };
        // When open, Apply runs even for a dead unit, so stored experience can still promote it. A
        // closed path lists no buildings, unlike ApplyBattle.
        return open ? Apply(acted, xpNextOf, units, upgradeBuilding, built) : new UpgradeOutcome(acted, []);
    }

    /// <summary>
    /// Опыт за бой. При открытом пути опыт прибавляется целиком и следует <see cref="Apply"/>; иначе опыт
    /// ограничивается порогом, а в исходе — здания для потомков (если раса позволяет).
    /// </summary>
    public static UpgradeOutcome ApplyBattle(UnitProgress unit, int amount, Func<string, int, int> xpNextOf,
        IReadOnlyDictionary<string, UnitType> units, IReadOnlyDictionary<string, string> upgradeBuilding,
        IReadOnlySet<string> built, bool raceAllows)
    {
        ArgumentNullException.ThrowIfNull(xpNextOf);
        var succ = unit.DynLevel ? [] : Successors(units, unit.TypeId, unit.Level);
        var open = raceAllows && (succ.Count == 0 || succ.Any(s => IsOpen(s, upgradeBuilding, built)));
        // Negative battle experience is ignored. The amount is added uncapped before Apply checks
        // thresholds.
        if (open) return Apply(unit with { Xp = unit.Xp + Math.Max(amount, 0) }, xpNextOf, units, upgradeBuilding, built);

        // On a closed path, a zero or negative amount leaves Xp untouched. Otherwise LeaderXpAfter
        // applies the threshold with the closed flag.
        var xp = amount > 0 ? Experience.LeaderXpAfter(unit.Xp, amount, xpNextOf(unit.TypeId, unit.Level), false) : unit.Xp;
        // When the race forbids promotion, no buildings are listed, because building them would
        // not open the path.
        return new UpgradeOutcome(unit with { Xp = xp }, !raceAllows ? [] : SuccessorBuildings(units, upgradeBuilding, unit));
    }
}

/// <summary>Проверка расы для повышения в <see cref="UnitUpgrade.ApplyDaily"/> и
/// <see cref="UnitUpgrade.ApplyBattle"/>.</summary>
public static class UpgradeRace
{
    /// <summary>
    /// An owner equal to this id is treated like an empty owner.
    /// </summary>
    private const string EmptyId = "G000000000";

    /// <summary>
    /// Владелец расы с подрасой <paramref name="subrace"/>; <c>null</c>, если такой расы нет.
    /// </summary>
    public static string? RacePlayer(IReadOnlyDictionary<string, int> subraces, IReadOnlyDictionary<string, string> subraceOwners, int subrace)
    {
        ArgumentNullException.ThrowIfNull(subraces);
        ArgumentNullException.ThrowIfNull(subraceOwners);
        // The first subrace entry with a matching value wins. A race absent from subraceOwners
        // also gives null.
        foreach (var (race, value) in subraces)
            if (value == subrace)
                return subraceOwners.GetValueOrDefault(race);
        return null;
    }

    /// <summary>
    /// Запрещено, если раса владеет землёй на карте, а владелец юнита задан, не пуст (<c>EmptyId</c>)
    /// и отличается от неё.
    /// </summary>
    public static bool Allows(Map.MapState map, IReadOnlyDictionary<string, string> subraceOwners, string owner, int subrace)
    {
        ArgumentNullException.ThrowIfNull(map);
        var race = RacePlayer(map.Subraces, subraceOwners, subrace);
        // A null or empty race never counts as occupying land, so promotion is allowed.
        var raceOccupied = race is { Length: > 0 } && map.Sites.Any(s => s.Kind == Map.SiteKind.Capital &&
            string.Equals(s.Owner, race, StringComparison.OrdinalIgnoreCase));
        return !(raceOccupied && !string.IsNullOrEmpty(owner) &&
            !string.Equals(owner, EmptyId, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(owner, race, StringComparison.OrdinalIgnoreCase));
    }
}
