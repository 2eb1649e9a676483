/*
 * Provides the services a fortification offers its owner: hiring a leader into an empty village or
 * capital, growing a village, researching a lord's spell, and healing or reviving units held in a
 * fort. Each public action checks the rule book and the current Map first, and on refusal returns
 * a reason or check result without changing anything. On success it copies the affected
 * dictionaries and site list with case-insensitive keys, builds a new map with With, and replaces
 * State's Looks through Retold in one assignment. It then tells the optional Observer what
 * happened. ResearchSpell takes all its checks and its price from ResearchCheck, and Heal and
 * Revive share Care.
 */
namespace D2.Data.Play;

using D2.Data.Map;
using D2.Rules.Battle;
using D2.Rules.Map;
using D2.Rules.Units;

public sealed partial class GameSession
{
    /// <summary>
    /// Найм лидера в пустое укрепление. Проверяет вид места и что в нём нет отряда. Тип должен быть в
    /// списке лидеров расы владельца и в правилах. Казны должно хватать (<see cref="EconomyRules"/>).
    /// Новый отряд стоит внутри укрепления и обороняется. Возвращает причину отказа или <c>null</c>.
    /// </summary>
    public string? HireLeader(
        string fortId, string leaderType, StackOrder aiOrder = StackOrder.DefendCity, string name = "")
    {
        var book = RequireBook();
        var map = Map;
        // SiteOf throws KeyNotFoundException for an unknown id instead of returning a refusal
        // text.
        var fort = SiteOf(map, fortId);
        if (fort.Kind is not (SiteKind.Village or SiteKind.Capital)) return fortId + " — не укрепление";
        // An empty StackId means no stack is standing in the fort.
        if (fort.StackId.Length > 0) return "в " + fortId + " уже стоит отряд " + fort.StackId;
        var player = map.Players[fort.Owner];
        // A race missing from RaceLeaders gives null and is refused the same way as a type absent
        // from its list; the name match ignores case.
        var leaders = book.RaceLeaders.GetValueOrDefault(player.RaceId);
        if (leaders is null || !leaders.Contains(leaderType, StringComparer.OrdinalIgnoreCase))
            return leaderType + " нет в списке лидеров расы " + player.RaceId;
        // Grown must give stats for the type's base level; its Level and HitPoints set the new
        // unit's level and starting health.
        if (!book.Rules.Units.TryGetValue(leaderType, out var type) ||
            book.Grown(leaderType, type.Level) is not { } grown)
            return leaderType + " нет в правилах";
        var cost = Economy.HireCost(leaderType, book.Economy);
        if (Economy.NotEnough(player.Bank, cost)) return ItemCastNoMana;
        // The id counter is copied and passed by ref, so the two NewId calls advance it in turn;
        // the advanced value reaches the map only through idNext in the final With.
        var ids = map.IdNext;
        var unitId = NewId(ref ids, map.Units.Keys, fortId, "UN");
        var stackId = NewId(ref ids, map.Stacks.Keys, fortId, "KC");
        var slots = LeaderSlots(grown.Type, book.Rules);
        // Copies keep Map unchanged until State is replaced, so an exception before that leaves
        // the session as it was.
        var units = map.Units.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        units[unitId] = new MapUnit
        {
            Id = unitId, TypeId = type.Id.ToUpperInvariant(), Level = grown.Level, Hp = grown.Type.HitPoints,
        };
        var stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        // Order is always DefendCity; the aiOrder argument only sets AiOrder.
        stacks[stackId] = new MapStack
        {
            Id = stackId, Owner = player.Id, Subrace = fort.Subrace, LeaderId = unitId, LeaderAlive = true,
            X = fort.X, Y = fort.Y, Inside = fort.Id, UnitIds = [unitId], Slots = slots, Order = (int)StackOrder.DefendCity,
            AiOrder = (int)aiOrder,
        };
        // The move allowance is computed after the stack record exists, against a map that already
        // holds the new unit, because the unit is not in Map yet.
        stacks[stackId] = stacks[stackId] with { Move = Allowance(With(map, units: units), stacks[stackId]) };
        // ReferenceEquals picks exactly the site instance SiteOf returned and gives it the new
        // stack.
        var sites = map.Sites.Select(x => ReferenceEquals(x, fort) ? x with { StackId = stackId } : x).ToList();
        var plan = map.Plan.ToDictionary(p => p.Key, p => p.Value);
        // The plan maps a cell to the stack ids standing on it; the new id is appended to any
        // already listed, or starts a one-element array.
        plan[(fort.X, fort.Y)] = (plan.GetValueOrDefault((fort.X, fort.Y)) ?? []).Concat([stackId]).ToArray();
        var players = map.Players.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        players[player.Id] = player with { Bank = Treasury.Pay(player.Bank, cost) };
        // The new look is appended to the current stacks so the view shows the hired stack at
        // once.
        var look = new StackLook(
            Id: stackId, X: fort.X, Y: fort.Y, Owner: player.Id, Subrace: fort.Subrace,
            LeaderType: type.Id.ToUpperInvariant(), LeaderAlive: true, AnyAlive: true, Facing: 4,
            Inside: fort.Id, Invisible: false, LeaderName: name);
        State = State with
        {
            Looks = Retold(
                Looks,
                With(map, stacks: stacks, units: units, players: players, plan: plan, sites: sites, idNext: ids),
                [..Looks.Stacks, look]),
        };
        Observer?.Happened(new(TurnSightKind.Hire, player.Id, fort.X, fort.Y, stackId));
        return null;
    }

    /// <summary>
    /// Слоты нового отряда. Лидер встаёт во второй слот, если он большой или бьёт с дальностью 3, иначе —
    /// в третий; большой занимает и третий.
    /// </summary>
    internal static int[] LeaderSlots(UnitType type, GameRules rules)
    {
        // A missing attack entry counts as not reaching 3, so such a small unit goes to the
        // non-center cell.
        var center = !type.SizeSmall ||
            (rules.Attacks.TryGetValue(type.AttackId, out var attack) && attack.Reach == 3);
        // Six cells, -1 meaning empty; 0 is the leader's index in UnitIds. A big leader gives
        // {-1,-1,0,0,-1,-1}, a small melee one {-1,-1,-1,0,-1,-1}.
        var slots = new[] { -1, -1, -1, -1, -1, -1 };
        slots[center ? 2 : 3] = 0;
        if (!type.SizeSmall) slots[3] = 0;
        return slots;
    }

    /// <summary>Первая свободная клетка для юнита; большому нужна свободная пара.</summary>
    private static int FirstFit(IReadOnlyList<int> cells, bool big)
    {
        // A big unit steps by two, so only pairs starting at 0, 2 or 4 are tried. With cells
        // {0,-1,-1,-1,-1,-1} a small unit gets 1 and a big one gets 2.
        for (var c = 0; c < cells.Count; c += big ? 2 : 1)
            if (cells[c] < 0 && (!big || cells[c + 1] < 0)) return c;
        return -1;
    }

    /// <summary>
    /// Рост городка. Все циферки — <see cref="EconomyRules"/>, все случаи — <see cref="Fortifications.CheckGrow"/>.
    /// </summary>
    public CityGrowCheck GrowCity(string villageId)
    {
        var book = RequireBook();
        var map = Map;
        var village = SiteOf(map, villageId);
        var player = map.Players[village.Owner];
        // A null Size counts as 1; the price depends on race, current size and the lord's
        // category.
        var price = Treasury.CityGrowthPrice(book.Economy, player.RaceId, village.Size ?? 1, book.LordCategory(player.LordId));
        // Null RiotTurn and GrowthTurn are passed as 0.
        var check = Fortifications.CheckGrow(village.Size ?? 1, village.RiotTurn ?? 0, village.GrowthTurn ?? 0, map.Turn, player.Bank, price);
        // Any result other than Allowed is returned before payment or growth.
        if (check != CityGrowCheck.Allowed) return check;
        // Only the matched village instance is grown, stamped with the current turn.
        var sites = map.Sites.Select(s => ReferenceEquals(s, village) ? Fortifications.Grow(s, map.Turn) : s).ToList();
        var players = map.Players.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        players[player.Id] = player with { Bank = Treasury.Pay(player.Bank, price) };
        var next = With(map, sites: sites, players: players);
        State = State with
        {
            Looks = Retold(Looks, next, Looks.Stacks) with
            {
                Forts = [.. Looks.Forts.Select(f => f.Id.Equals(villageId, StringComparison.OrdinalIgnoreCase) ? f with { Level = f.Level + 1 } : f)],
            },
        };
        Observer?.Happened(new(TurnSightKind.CityGrown, player.Id, village.X, village.Y, village.Id));
        return check;
    }

    /// <summary>
    /// Исследование заклинания лордом: можно ли прямо сейчас. Заклинание должно быть в списке этого лорда
    /// и ещё не известно, сегодня ещё не исследовали (<see cref="MapPlayer.ResearchTurn"/>), казны хватает.
    /// Второе — цена выучки.
    /// </summary>
    public (string? Refused, Bank Price) ResearchCheck(string playerId, string spellId)
    {
        var book = RequireBook();
        var player = Map.Players[playerId];
        // learnable is null both when the lord has no research list and when the spell is not on
        // it.
        var learnable = book.LordResearch.GetValueOrDefault(player.LordId)?.FirstOrDefault(
            r => r.Spell.Equals(spellId, StringComparison.OrdinalIgnoreCase)).Spell;
        if (learnable is null) return (spellId + " нет в списке лорда " + player.LordId, Bank.Zero);
        // The price is found before the known-spell and turn checks, so those refusals still
        // report it.
        var price = Treasury.SpellResearchPrice(
            book.LordResearch[player.LordId].First(r => r.Spell.Equals(learnable, StringComparison.OrdinalIgnoreCase)).Research,
            book.LordCategory(player.LordId));
        if (player.KnownSpells.Contains(spellId, StringComparer.OrdinalIgnoreCase)) return ("уже известно", price);
        // «Сегодня» — `Map.Turn`, и только после первого хода: у свежего состояния ход 0.
        if (player.ResearchTurn >= Map.Turn && Map.Turn > 0) return ("сегодня уже исследовали", price);
        if (Economy.NotEnough(player.Bank, price)) return (ItemCastNoMana, price);
        return (null, price);
    }

    /// <summary>
    /// Pays the price, sets ResearchTurn to the current turn so a second request this turn is
    /// refused, and appends the spell id in upper case.
    /// </summary>
    public string? ResearchSpell(string playerId, string spellId)
    {
        var (refused, price) = ResearchCheck(playerId, spellId);
        if (refused is not null) return refused;
        var map = Map;
        var player = map.Players[playerId];
        var players = map.Players.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        players[player.Id] = player with
        {
            Bank = Treasury.Pay(player.Bank, price),
            ResearchTurn = map.Turn,
            KnownSpells = [.. player.KnownSpells, spellId.ToUpperInvariant()],
        };
        State = State with { Looks = Retold(Looks, With(map, players: players), Looks.Stacks) };
        Observer?.Happened(new(TurnSightKind.Researched, playerId, 0, 0, spellId));
        return null;
    }

    /// <summary>
    /// Лечение юнита в укреплении за казну владельца; воскрешение — отдельной кнопкой, оно же оживляет
    /// лидера отряда. Ход не переводится. Возвращает причину отказа или <c>null</c>.
    /// </summary>
    public string? Heal(string fortId, string unitId) => Care(fortId, unitId, revive: false);

    /// <summary>
    /// Same path as Heal with revive set, which also lets LeaderRevived mark a dead leader alive.
    /// </summary>
    public string? Revive(string fortId, string unitId) => Care(fortId, unitId, revive: true);

    private string? Care(string fortId, string unitId, bool revive)
    {
        var book = RequireBook();
        var map = Map;
        var fort = SiteOf(map, fortId);
        // The unit must be one of the fort's Guards or belong to the stack standing in it.
        var held = fort.Guards.Contains(unitId, StringComparer.OrdinalIgnoreCase)
            || (fort.StackId.Length > 0 && map.Stacks.TryGetValue(fort.StackId, out var garrison)
                && garrison.UnitIds.Contains(unitId, StringComparer.OrdinalIgnoreCase));
        if (!held) return unitId + " не в " + fortId;
        var player = map.Players[fort.Owner];
        var unit = map.Units[unitId];
        // Heal and revive prices come from the treasury entry for the unit's type; a type without
        // one is refused.
        if (!book.Treasury.Units.TryGetValue(unit.TypeId, out var costs)) return "нет цен типа " + unit.TypeId;
        var church = Healing.HasTemple(player.Buildings, book.Economy.Buildings);
        // Healing returns either a refusal or the new Hp and purse; healing is capped by HpMax,
        // reviving uses RevivePrice, and both take the temple flag.
        var result = revive
            ? Healing.Revive(unit.Hp, Treasury.RevivePrice(costs), player.Bank, church, insideFort: true)
            : Healing.Heal(unit.Hp, HpMax(unit), costs.Heal, player.Bank, church, insideFort: true);
        if (result.Refused is { } refused) return refused;
        var units = map.Units.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        units[unitId] = unit with { Hp = result.Hp };
        var players = map.Players.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        players[player.Id] = player with { Bank = result.Purse };
        var next = With(map, units: units, players: players);
        // LeaderRevived changes the map only when some stack has this unit as a dead leader.
        if (revive) next = LeaderRevived(next, unitId);
        State = State with { Looks = Retold(Looks, next, Looks.Stacks) };
        Observer?.Happened(new(revive ? TurnSightKind.Revived : TurnSightKind.Healed, player.Id, 0, 0, unitId));
        return null;
    }

    /// <summary>Потолок здоровья юнита — его статистика с модификаторами.</summary>
    public int HpMax(MapUnit unit)
    {
        var book = RequireBook();
        // Without grown stats the current Hp serves as the ceiling.
        if (book.Grown(unit.TypeId, unit.Level) is not { } grown) return unit.Hp;
        // Unknown modifier ids, or a missing modifier table, give null and are dropped by OfType.
        var mods = unit.Modifiers.Select(m => book.Rules.Modifiers is null ? null : book.Rules.Modifiers.GetValueOrDefault(m))
            .OfType<Modifier>().ToList();
        return EffectiveStats.Of(grown.Type, mods, 0, 0, 0, 0).HitPoints;
    }

    private static MapState LeaderRevived(MapState map, string unitId)
    {
        // Only the first stack led by this unit is checked.
        var stack = map.Stacks.Values.FirstOrDefault(
            s => s.LeaderId.Equals(unitId, StringComparison.OrdinalIgnoreCase));
        if (stack is null || stack.LeaderAlive) return map;
        var stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        stacks[stack.Id] = stack with { LeaderAlive = true };
        return With(map, stacks: stacks);
    }

    /// <summary>
    /// Replaces one player record and commits it straight to State.
    /// </summary>
    private void SetPlayer(MapState map, MapPlayer player)
    {
        var players = map.Players.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        players[player.Id] = player;
        State = State with { Looks = Retold(Looks, With(map, players: players), Looks.Stacks) };
    }

    private static MapSite SiteOf(MapState map, string id) =>
        map.Sites.FirstOrDefault(s => s.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
        ?? throw new KeyNotFoundException("объекта " + id + " нет на карте");

    /// <summary>
    /// Every service calls this first, so a session without rules throws InvalidOperationException
    /// rather than returning a refusal.
    /// </summary>
    internal GameBook RequireBook() => Book ?? throw new InvalidOperationException("партия без правил");
}
