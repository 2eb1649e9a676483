using System.Collections.Generic;
using D2.Rules.Battle;
using D2.Rules.Rng;
using D2.Rules.Units;

namespace D2.Rules.Map;

/// <summary>
/// Крепости (столица и городки): захват, гарнизон, рост, бунт и защита стен.
/// RiotTurn городка — ход, на котором бунт кончается; 0 или null — бунта нет.
/// </summary>
public static class Fortifications
{
    /// <summary>Наибольший размер городка (в GcityInf есть размеры 1..5).</summary>
    public const int MaxVillageSize = 5;

    /// <summary>
    /// Крепость переходит к владельцу отряда: подраса — его, гарнизон снят (его юниты побеждены
    /// или ушли с подкупом), прежний отряд больше её не держит. Бунт, размер, вещи остаются.
    /// </summary>
    public static MapSite Capture(MapSite fort, MapStack stack)
    {
        ArgumentNullException.ThrowIfNull(fort);
        ArgumentNullException.ThrowIfNull(stack);
        return fort with
        {
            Owner = stack.Owner,
            Subrace = stack.Subrace,
            Guards = [],
            GuardSlots = [],
            StackId = "",
        };
    }

    /// <summary>Бунтует ли городок: задан ход конца бунта.</summary>
    public static bool Rioting(int? riotTurn) => riotTurn is > 0;

    /// <summary>Кончается ли бунт к ходу <paramref name="turn"/>: ход конца наступил или прошёл.</summary>
    public static bool RiotEndsAt(int riotTurn, int turn) => riotTurn > 0 && riotTurn <= turn;

    /// <summary>Ход конца нового бунта: текущий ход плюс RiotMin..RiotMax ходов.</summary>
    public static int RiotEnd(ThiefRules rules, int turn, IRng rng)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(rng);
        // With RiotMin 1 and RiotMax 4, a riot started on turn 10 ends on turn 11 to 14.
        return turn + rules.RiotMin + rng.Next(Math.Max(rules.RiotMax - rules.RiotMin, 0) + 1);
    }

    /// <summary>Снимает бунт, если он кончается к ходу <paramref name="turn"/>; иначе крепость как была.</summary>
    public static MapSite EndRiot(MapSite fort, int turn)
    {
        ArgumentNullException.ThrowIfNull(fort);
        return fort.RiotTurn is { } riot && RiotEndsAt(riot, turn) ? fort with { RiotTurn = 0 } : fort;
    }

    /// <summary>
    /// Сколько клеток гарнизона у городка данного размера: размер плюс одна, не больше шести
    /// (городок наибольшего размера вмещает столько же, сколько столица).
    /// </summary>
    public static int GarrisonCapacity(int size) => Math.Clamp(size + 1, 1, UnitCells.Count);

    /// <summary>
    /// Можно ли растить городок: не наибольший, не бунтует, сегодня не рос, казны хватает на
    /// <paramref name="cost"/>. Проверки идут в этом порядке, первый отказ — ответ.
    /// </summary>
    public static CityGrowCheck CheckGrow(int size, int riotTurn, int growthTurn, int turn, Bank bank, Bank cost)
    {
        if (size >= MaxVillageSize) return CityGrowCheck.MaxSize;
        if (riotTurn > turn) return CityGrowCheck.Riot;
        if (growthTurn == turn) return CityGrowCheck.GrewToday;
        return Economy.NotEnough(bank, cost) ? CityGrowCheck.NotEnoughBank : CityGrowCheck.Allowed;
    }

    /// <summary>Городок вырос на ступень; ход роста запомнен. Размер без значения считается единицей.</summary>
    public static MapSite Grow(MapSite village, int turn)
    {
        ArgumentNullException.ThrowIfNull(village);
        return village with { Size = (village.Size ?? 1) + 1, GrowthTurn = turn };
    }

    /// <summary>
    /// Может ли лидер взять крепость: не дворянин, не призванный и не иллюзия (категория юнита),
    /// не вор (категория лидера <see cref="Thieves.LeaderCategory"/>).
    /// </summary>
    public static bool CanCapture(int category, int leaderCategory) =>
        category != UnitCategory.Noble && !UnitCategory.IsSummonImpl(category)
        && leaderCategory != Thieves.LeaderCategory;

    /// <summary>
    /// Броня стен для защитников крепости: сумма элементов Armor её модификаторов защиты —
    /// у столицы модификатор расы, у городка строка GcityInf расы и размера плюс собственная
    /// прибавка места (ProtectBonus). Неизвестные id пропускаются; итог в пределах брони.
    /// </summary>
    public static int Protection(EconomyRules economy, IReadOnlyDictionary<string, Modifier> modifiers, MapSite fort, string raceId)
    {
        ArgumentNullException.ThrowIfNull(economy);
        ArgumentNullException.ThrowIfNull(modifiers);
        ArgumentNullException.ThrowIfNull(fort);
        var ids = new List<string>();
        if (fort.Kind == SiteKind.Capital)
        {
            if (economy.Races.TryGetValue(raceId, out var race)) ids.Add(race.ProtectionId);
        }
        else if (fort.Kind == SiteKind.Village)
        {
            var size = fort.Size ?? 1;
            var city = economy.Cities.FirstOrDefault(c => c.RaceId.Equals(raceId, StringComparison.OrdinalIgnoreCase) && c.Size == size);
            if (city is not null) ids.Add(city.ProtectionId);
            ids.Add(fort.ProtectBonus);
        }
        var armor = 0;
        foreach (var id in ids)
        {
            if (string.IsNullOrEmpty(id) || !modifiers.TryGetValue(id, out var modifier)) continue;
            foreach (var e in modifier.Elements)
                if (e.Type == ModifierElementType.Armor) armor += e.Number ?? 0;
        }
        return Math.Clamp(armor, EffectiveStats.ArmorMin, EffectiveStats.ArmorMax);
    }
}
