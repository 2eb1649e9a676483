using System;
using System.Collections.Generic;
using System.Linq;
using D2.Rules.Units;

namespace D2.Rules.Map;

/// <summary>
/// Состояние карты и правил, по которому проверяются условия событий <c>Gevent.txt</c>.
/// </summary>
internal sealed class EventWorld(MapState map, EventRules rules, ScenarioEventSet set)
{
    public MapState Map { get; } = map;
    public EventRules Rules { get; } = rules;
    public ScenarioEventSet Set { get; } = set;

    /// <summary>Код расы 4 — нейтрал.</summary>
    public const int NeutralRace = 4;

    /// <summary>
    /// This is null when the player or their race is unknown, and every condition that uses it then
    /// fails.
    /// </summary>
    public int? RaceType(string playerId) =>
        Map.Players.TryGetValue(playerId, out var p) && Rules.Races.TryGetValue(p.RaceId, out var race)
            ? race.RaceType : null;

    /// <summary>Событие действует на игрока: его код расы стоит в поле Races события.</summary>
    public bool Affects(ScenarioEvent e, string playerId) =>
        RaceType(playerId) is { } type && ScenarioEvents.RaceFlag(e.Races, type);

    /// <summary>Нейтральный игрок карты или пустая строка.</summary>
    public string NeutralPlayer => Map.Players.Values.FirstOrDefault(
        p => Rules.Races.TryGetValue(p.RaceId, out var r) && r.RaceType == NeutralRace)?.Id ?? "";

    public EventZone? Zone(string id) => Set.Zones.GetValueOrDefault(id);

    /// <summary>Стак в локации: стак внутри города не учитывается.</summary>
    public bool InZone(MapStack stack, string zoneId)
    {
        // A stack inside a city is never in a zone, even if its coordinates fall within the
        // radius.
        if (stack.Inside.Length > 0) return false;
        var z = Zone(zoneId);
        // The zone is a square, not a circle. Radius 2 around (10,10) covers 8..12 on both axes,
        // which is 25 tiles. An unknown zone id gives false.
        return z != null && Math.Abs(stack.X - z.X) <= z.Radius && Math.Abs(stack.Y - z.Y) <= z.Radius;
    }

    /// <summary>
    /// Стаки по условию: идентификатор стака даёт сам стак,
    /// идентификатор шаблона — все стаки этого шаблона любого игрока.
    /// </summary>
    public IEnumerable<MapStack> StacksOf(string id) => IsStack(id)
        ? Map.Stacks.TryGetValue(id, out var s) ? new[] { s } : Array.Empty<MapStack>()
        : Map.Stacks.Values.Where(x => x.TemplateId.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Идентификатор стака содержит «KC» в позициях 4–5.</summary>
    public static bool IsStack(string id) => id.Length >= 6 && id.AsSpan(4, 2).Equals("KC", StringComparison.OrdinalIgnoreCase);

    public MapSite? Site(string id) => Map.Sites.FirstOrDefault(s => s.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Тип предмета по его экземпляру; неизвестный экземпляр считается типом.</summary>
    public string ItemType(string instance) =>
        Map.ItemTypes.GetValueOrDefault(instance) ?? instance;

    public bool Holds(IEnumerable<string> instances, string type) =>
        instances.Any(i => i.Length > 0 && ItemType(i).Equals(type, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Проверка условий событий по видам условия.
/// </summary>
public static class EventConditions
{
    /// <summary>
    /// Unlisted condition kinds give false. Frequency counts only for the same player and never
    /// fires at 0. Frequency 3 fires on turns 0, 3, 6 and so on. A kill with no killer is credited
    /// to the neutral player, or to an empty id if the map has none.
    /// </summary>
    internal static bool Holds(EventCondition condition, ScenarioEvent e, EventWorld w, EventProgress progress,
        string candidate, bool samePlayer, MapStack? triggerer) => condition switch
    {
        FrequencyCondition f => samePlayer && f.Frequency > 0 && w.Map.Turn % f.Frequency == 0,
        ZoneCondition z => triggerer != null && w.Affects(e, triggerer.Owner) && w.InZone(triggerer, z.LocationId),
        EnterCityCondition c => w.Site(c.CityId) is { StackId.Length: > 0 } site && w.Affects(e, site.Owner),
        OwnCityCondition c => OwnsCity(c, e, w),
        KillStackCondition k => w.Map.Destroyed.Any(d =>
            (d.StackId.Equals(k.StackId, StringComparison.OrdinalIgnoreCase)
                || d.TemplateId.Equals(k.StackId, StringComparison.OrdinalIgnoreCase))
            // Без убийцы убийство засчитывается нейтральному игроку.
            && w.Affects(e, d.KillerId.Length > 0 ? d.KillerId : w.NeutralPlayer)),
        OwnItemCondition o => OwnsItem(o.ItemType, e, w),
        LeaderOwnItemCondition l => w.StacksOf(l.StackId).Any(s => w.Holds(s.Items.Concat(s.Equipment), l.ItemType)),
        DiplomacyCondition d => SameBand(d, w),
        AllianceCondition a => w.RaceType(a.Player1) is { } t1 && w.RaceType(a.Player2) is { } t2
            && Diplomacy.AreAllies(w.Map.Relations, t1, t2),
        LootRuinCondition l => w.Site(l.RuinId) is { LooterId: { Length: > 0 } lt } && w.Affects(e, lt),
        TransformLandCondition t => LandShare(t, e, w),
        VisitSiteCondition v => w.Site(v.SiteId) is { } site
            && site.Visitors.Any(p => w.Affects(e, p)),
        LeaderToZoneCondition l => triggerer != null && LeaderInZone(l, w, candidate),
        LeaderToCityCondition l => w.Site(l.CityId) is { StackId: { Length: > 0 } sid }
            && (sid.Equals(l.StackId, StringComparison.OrdinalIgnoreCase)
                || (!EventWorld.IsStack(l.StackId) && w.Map.Stacks.TryGetValue(sid, out var stk)
                    && stk.TemplateId.Equals(l.StackId, StringComparison.OrdinalIgnoreCase))),
        ItemToZoneCondition i => triggerer != null && w.Affects(e, triggerer.Owner) && w.InZone(triggerer, i.LocationId)
            && w.Holds(triggerer.Items.Concat(triggerer.Equipment), i.ItemType),
        StackExistsCondition s => w.StacksOf(s.StackId).Any() == (s.Mode == 0),
        VariableInRangeCondition v => VariablesInRange(v, progress),
        _ => false
    };

    private static bool OwnsCity(OwnCityCondition c, ScenarioEvent e, EventWorld w)
    {
        var city = w.Site(c.CityId);
        if (city == null) return false;
        // For a non-city site the owner is tested directly. For a city of a captured owner, the
        // capturer is tested instead of the owner.
        if (city.Kind != SiteKind.Village)
            return w.Affects(e, city.Owner);
        // Город побеждённого игрока засчитывается его победителю.
        if (w.Map.Players.TryGetValue(city.Owner, out var host) && host.CapturedBy.Length > 0)
            return w.Affects(e, host.CapturedBy);
        return w.Affects(e, city.Owner);
    }

    /// <summary>
    /// Предмет у игрока — в стаке этого игрока (в вещах или снаряжении)
    /// или в его городе либо руине.
    /// </summary>
    private static bool OwnsItem(string type, ScenarioEvent e, EventWorld w) =>
        w.Map.Stacks.Values.Any(s => w.Holds(s.Items.Concat(s.Equipment), type) && w.Affects(e, s.Owner))
        || w.Map.Sites.Any(s => s.Kind is SiteKind.Capital or SiteKind.Village or SiteKind.Ruin && w.Holds(s.Items, type)
            && w.Affects(e, s.Owner));

    /// <summary>
    /// Текущее отношение двух игроков попадает в ту же полосу (война, нейтралитет, дружба),
    /// что и отношение из условия.
    /// </summary>
    private static bool SameBand(DiplomacyCondition d, EventWorld w)
    {
        if (w.RaceType(d.Player1) is not { } t1 || w.RaceType(d.Player2) is not { } t2)
            return false;
        // Band limits are inclusive. With War = -50 and Neutral = 50, -50 is war, 50 is neutral
        // and 51 is friendship.
        int band(int v) => v <= w.Rules.Diplomacy.War ? 0
            : v <= w.Rules.Diplomacy.Neutral ? 1
            : 2;
        return band(Diplomacy.Current(w.Map.Relations, t1, t2)) == band(d.Relation);
    }

    /// <summary>
    /// Земля нужной расы занимает не меньше заданной доли всех клеток суши.
    /// </summary>
    private static bool LandShare(TransformLandCondition t, ScenarioEvent e, EventWorld w)
    {
        // Terrain values index an eight-slot array, so they must lie in 0..7.
        var counts = new int[8];
        int land = 0;
        for (int x = 0; x < w.Map.Size; x++)
            for (int y = 0; y < w.Map.Size; y++)
            {
                var tile = w.Map.Tiles[x, y];
                // Only Plain tiles count, both toward the land total and toward a race's share.
                if (tile.Ground != Ground.Plain) continue;
                land++;
                counts[tile.Terrain]++;
            }
        // The product is taken in long and then truncated. For example, 1000 land tiles at 33%
        // need 330 tiles. At 0% any matching race passes.
        long need = (long)land * t.Percent / 100;
        // Only playable races flagged on the event are considered, and one of them reaching the
        // share is enough.
        return w.Rules.Races.Values
            .Where(r => r.Playable && ScenarioEvents.RaceFlag(e.Races, r.RaceType))
            .Any(r => counts[Economy.TerrainOfRace(r.RaceType)] >= need);
    }

    /// <summary>
    /// Лидер в локации: по идентификатору стака — сам стак, по шаблону — стак
    /// этого шаблона, принадлежащий проверяемому игроку.
    /// </summary>
    private static bool LeaderInZone(LeaderToZoneCondition l, EventWorld w, string candidate)
    {
        if (EventWorld.IsStack(l.StackId))
        {
            // A stack id is looked up directly, whoever owns it. A template id matches only the
            // candidate player's stacks.
            return w.Map.Stacks.TryGetValue(l.StackId, out var s) && w.InZone(s, l.LocationId);
        }
        return w.Map.Stacks.Values.Any(s => s.TemplateId.Equals(l.StackId, StringComparison.OrdinalIgnoreCase)
            && s.Owner.Equals(candidate, StringComparison.OrdinalIgnoreCase)
            && w.InZone(s, l.LocationId));
    }

    /// <summary>Две переменные в своих диапазонах; седьмое значение задаёт связку: 1 — и, 2 — или, иначе только первая.</summary>
    private static bool VariablesInRange(VariableInRangeCondition v, EventProgress progress)
    {
        // Fewer than seven values always fail.
        if (v.Values.Count < 7) return false;
        bool Cmp(int id, int lo, int hi)
        {
            // An unset variable reads as 0, so any range that includes 0 accepts it. Both bounds
            // are inclusive.
            var value = progress.Variables.GetValueOrDefault(id);
            return value >= lo && value <= hi;
        }
        var first = Cmp(v.Values[0], v.Values[1], v.Values[2]);
        var second = Cmp(v.Values[3], v.Values[4], v.Values[5]);
        return v.Values[6] switch
        {
            1 => first && second,
            2 => first || second,
            _ => first
        };
    }
}
