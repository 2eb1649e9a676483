/*
 * Game-session operations that read or rebuild the map state: choosing spell targets, immunity,
 * illusion and invisibility checks, fort footprints, clearing dead stacks, an experience code,
 * construction and hiring. Most state-changing methods copy the dictionaries they need from Map,
 * edit the copies and publish them through With and Retold rather than touching Map's own
 * collections. HireUnit runs HireUnitCheck first and builds the unit only when that returns null.
 * Build returns early unless Economy.CanBuild reports CanBeBuilt. Successful builds and hires are
 * reported to Observer after the state changes.
 */
using D2.Rules.Battle;
using D2.Rules.Magic;
using D2.Rules.Map;
using D2.Rules.Units;

namespace D2.Data.Play;

public sealed partial class GameSession
{
    /// <summary>Цели заклинания: стек на клетке, все стеки карты либо стеки в радиусе.</summary>

    private IEnumerable<(MapStack Stack, int Distance)> Targets(string playerId, Rules.Magic.Spell spell, int x, int y, bool check)
    {
        // Area 1 targets one stack on the clicked cell, WholeMap targets every stack, and any
        // other area is a square radius around the cell.
        if (spell.Area == 1)
        {
            // Plan maps a cell to the ids standing on it; if the cell is absent, nothing is
            // yielded.
            if (!Map.Plan.TryGetValue((x, y), out var ids))
                yield break;
            // Only the first id that still resolves to a stack is yielded, and dangling ids are
            // skipped.
            foreach (var id in ids)
                if (Map.Stacks.TryGetValue(id, out var s))
                { yield return (s, 0); break; }
        }
        else if (spell.Area == WholeMap)
        {
            // When check is false, only the caster's own stacks qualify. The fixed id order keeps
            // the result repeatable.
            foreach (var s in Map.Stacks.Values.Where(s => check || Same(s.Owner, playerId)).OrderBy(s => s.Id, StringComparer.OrdinalIgnoreCase))
                yield return (s, 0);
        }
        else
        {
            // The distance is Chebyshev: with r = 2 and the cell at (10,10), a stack at (12,9) is
            // included at distance 2, while one at (13,10) is not.
            var r = spell.AreaRadius;
            // Stacks with a non-empty Inside are left out of area spells. Results are ordered row
            // by row.
            foreach (var s in Map.Stacks.Values.Where(s => s.Inside.Length == 0 && Math.Abs(s.X - x) <= r && Math.Abs(s.Y - y) <= r).OrderBy(s => s.Y).ThenBy(s => s.X))
                yield return (s, Math.Max(Math.Abs(s.X - x), Math.Abs(s.Y - y)));
        }
    }


    /// <summary>Заклинание со стековым эффектом.</summary>

    private static bool OnStack(Rules.Magic.SpellCategory c)
        => c is Rules.Magic.SpellCategory.Boost or Rules.Magic.SpellCategory.Lower
            or Rules.Magic.SpellCategory.Attack or Rules.Magic.SpellCategory.Heal
            or Rules.Magic.SpellCategory.RestoreMove or Rules.Magic.SpellCategory.GiveWards;


    /// <summary>
    /// The map unit is turned into a battle unit so that the battle immunity rules decide. Only an
    /// Always level counts here, not partial levels.
    /// </summary>
    private bool Immune(MapUnit unit, int source)
        => Rules.Battle.Immunity.LevelsFor(MapBattle.Unit(unit, 0, RequireBook().Rules), source, AttackClass.Damage).BySource == ImmunityLevel.Always;


    /// <summary>Является ли юнит иллюзией.</summary>

    private bool IsIllusion(string unitId)
        => Map.Units.TryGetValue(unitId, out var u) && RequireBook().CategoryOf(u.TypeId) == UnitCategory.Illusion;


    /// <summary>Невидим ли стек (§14 невидимость).</summary>

    internal bool Invisible(string stackId)
    {
        // The set of invisible ids is cached against the current stacks collection by reference
        // and rebuilt only when Looks.Stacks is a different object.
        var stacks = Looks.Stacks;
        if (!ReferenceEquals(_invisible?.Of, stacks)) _invisible = new(stacks, stacks.Where(s => s.Invisible).Select(s => s.Id).ToHashSet(StringComparer.OrdinalIgnoreCase));
        return _invisible.Ids.Contains(stackId);
    }


    /// <summary>
    /// X and Y are the fort's top-left corner. The bounds are half-open, so a capital at (10,10)
    /// covers x and y from 10 to 14.
    /// </summary>
    private static bool Covers(MapSite fort, int x, int y)
    {
        var size = fort.Kind == SiteKind.Capital ? 5 : 4;
        return x >= fort.X && y >= fort.Y && x < fort.X + size && y < fort.Y + size;
    }


    /// <summary>Чистит мёртвых из стеков и гарнизонов. Гибель вожака — по стеку: отряду приказывает вожак (§3).</summary>

    private static MapState WithoutDead(MapState map, IEnumerable<string> ids)
    {
        // Copies are edited, so the incoming map stays as it was until With builds the result.
        var stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        var units = map.Units.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        var plan = map.Plan.ToDictionary(p => p.Key, p => p.Value);
        var sites = map.Sites.ToList();
        var changed = false;

        foreach (var group in ids)
        {
            // Ids that no longer name a stack are ignored, so repeated ids are harmless.
            if (!stacks.TryGetValue(group, out var stack)) continue;
            // A unit missing from the units table counts as dead. A stack with no units is
            // removed.
            if (stack.UnitIds.Any(id => units.TryGetValue(id, out var u) && u.Hp > 0))
            {
                // The stack survives, and only its LeaderAlive flag is kept in step with the
                // leader's hit points.
                var alive = units.TryGetValue(stack.LeaderId, out var leader) && leader.Hp > 0;
                if (alive != stack.LeaderAlive) { stacks[group] = stack with { LeaderAlive = alive }; changed = true; }
                continue;
            }

            changed = true;
            stacks.Remove(group);
            foreach (var id in stack.UnitIds) units.Remove(id);
            // The stack is taken off its cell's list in Plan, and other stacks on that cell stay.
            if (plan.TryGetValue((stack.X, stack.Y), out var on)) plan[(stack.X, stack.Y)] = [.. on.Where(i => !Same(i, group))];
            // Only the first site holding this stack gets its StackId cleared.
            var at = sites.FindIndex(s => Same(s.StackId, group));
            if (at >= 0) sites[at] = sites[at] with { StackId = "" };
        }

        // When nothing changed, the same map instance is returned.
        return changed ? With(map, stacks: stacks, units: units, plan: plan, sites: sites) : map;
    }


    /// <summary>Код опыта: доводит опыт юнитов игрока до порога следующего уровня (или на очко ниже). Обычные и призванные юниты и лидеры на пределе уровня пропускаются.</summary>
    public void CheatExperience(string playerId, bool fullLevel)
    {
        if (playerId is null) throw new ArgumentNullException(nameof(playerId));
        var book = Book ?? throw new InvalidOperationException("код опыта: справочника нет");
        var map = Map;
        // A missing limit means no leader level cap.
        var maxLeader = map.Limits?.MaxLeader ?? int.MaxValue;
        var units = map.Units.ToDictionary(u => u.Key, u => u.Value, StringComparer.OrdinalIgnoreCase);
        var stacks = map.Stacks.ToDictionary(s => s.Key, s => s.Value, StringComparer.OrdinalIgnoreCase);

        foreach (var stack in map.Stacks.Values.Where(s => s.Owner.Equals(playerId, StringComparison.OrdinalIgnoreCase)))
        {
            var changed = false;
            foreach (var unitId in stack.UnitIds)
            {
                // Units missing from the table are skipped without error.
                if (!units.TryGetValue(unitId, out var unit) || SkipsExperienceCode(book, unit, maxLeader)) continue;
                var next = book.XpNextOf(unit.TypeId, unit.Level);
                // Xp is set to the threshold, or one below it, and clamped to 0..next: with next =
                // 0 and fullLevel false, Clamp(-1, 0, 0) gives 0.
                units[unitId] = unit with { Xp = Math.Clamp(next - (fullLevel ? 0 : 1), 0, next) };
                changed = true;
            }
            // A stack that received experience moves from creation level 1 to 2, and other levels
            // are left as they are.
            if (changed && stack.CreationLevel == 1) stacks[stack.Id] = stack with { CreationLevel = 2 };
        }

        State = State with { Looks = Retold(Looks, With(map, units: units, stacks: stacks), Looks.Stacks) };
    }

    private static bool SkipsExperienceCode(GameBook book, MapUnit unit, int maxLeader)
    {
        var cat = book.CategoryOf(unit.TypeId);
        // Soldiers and summons never gain experience this way, and leaders stop at the map's
        // leader cap.
        return cat is UnitCategory.Soldier or UnitCategory.Summon ||
               (cat == UnitCategory.Leader && unit.Level >= maxLeader);
    }
    public BuildStatus Build(string playerId, string buildingId, bool ai = false)
    {
        var book = RequireBook();
        var map = Map;
        var player = map.Players[playerId];
        // An id outside the lord's list is a caller error and throws, whereas rule failures come
        // back as a status.
        if (!Buildable(playerId).Contains(buildingId, StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException($"постройки {buildingId} нет в списке лорда {player.LordId}", nameof(buildingId));

        // A non-positive or absent MaxUnit means no limit. The last argument tells CanBuild
        // whether this player has already built on the current turn.
        var status = Economy.CanBuild(map, playerId, buildingId, book.Economy, ai,
            map.Limits?.MaxUnit is > 0 and var max ? max : int.MaxValue, player.ConstructionTurn == map.Turn);
        if (status != BuildStatus.CanBeBuilt) return status;

        var building = book.Economy.Buildings[buildingId];
        // Cost is waived only for AI builds that AiStrategicRules marks as free.
        var free = ai && AiStrategicRules.IgnoresCost(building);
        SetPlayer(map, player with
        {
            Bank = free ? player.Bank : Treasury.Pay(player.Bank, building.Cost),
            Buildings = [.. player.Buildings, building.Id.ToUpperInvariant()],
            ConstructionTurn = map.Turn
        });
        Observer?.Happened(new(TurnSightKind.Built, playerId, default, default, building.Id));
        return status;
    }

    /// <summary>
    /// A lord with no entry gets an empty list.
    /// </summary>
    public IReadOnlyList<string> Buildable(string playerId)
        => RequireBook().LordBuildings.GetValueOrDefault(Map.Players[playerId].LordId) ?? [];


    /// <summary>Нанимает юнита в гарнизон (§15) после проверки <see cref="HireUnitCheck"/>: возвращает причину отказа либо null.</summary>

    public string? HireUnit(string fortId, string unitType, int? cell = null)
    {
        var reason = HireUnitCheck(fortId, unitType, cell);
        if (reason is not null) return reason;

        var book = RequireBook();
        var map = Map;
        var fort = SiteOf(map, fortId);
        var player = map.Players[fort.Owner];
        var type = book.Rules.Units[unitType];
        var hire = book.Economy.Hire[unitType];
        var cost = Economy.HireCost(unitType, book.Economy);

        // Guard slots hold six cells, and each cell stores the index in Guards of the unit
        // occupying it, or -1. Any layout that is not exactly six cells starts over as empty.
        var slots = fort.GuardSlots.Count == 6 ? fort.GuardSlots.ToList() : [-1, -1, -1, -1, -1, -1];
        var wide = !type.SizeSmall;
        // A cell given by the caller has already been validated by HireUnitCheck.
        var index = cell ?? FirstFit(slots, wide);

        var grown = book.Grown(unitType, hire.Level);
        var idNext = map.IdNext;
        // NewId advances the id counter by reference, and the new value is stored back through
        // With below.
        var unitId = NewId(ref idNext, map.Units.Keys, fortId, "UN");
        var guard = fort.Guards.Count;
        // The new unit's guard index is the current Guards count. For example, with two guards, a
        // wide unit at cell 2 fills cells 2 and 3 with 2.
        slots[index] = guard;
        if (wide) slots[index + 1] = guard;

        var units = map.Units.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        units[unitId] = new() { Id = unitId, TypeId = type.Id.ToUpperInvariant(), Level = grown.Level, Hp = grown.Type.HitPoints };
        // The fort is matched by reference, so only that exact site object is replaced.
        var sites = map.Sites.Select(s => ReferenceEquals(s, fort)
            ? s with { Guards = [.. s.Guards, unitId], GuardSlots = slots }
            : s).ToList();
        var players = map.Players.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        players[player.Id] = player with { Bank = Treasury.Pay(player.Bank, cost) };

        State = State with { Looks = Retold(Looks, With(map, units: units, players: players, sites: sites, idNext: idNext), Looks.Stacks) };
        Observer?.Happened(new(TurnSightKind.Bought, player.Id, default, default, unitId));
        return null;
    }


    /// <summary>Почему не нанять (§15): укрепление, список найма, правила, деньги и место в гарнизоне; null — нанять можно.</summary>
    public string? HireUnitCheck(string fortId, string unitType, int? cell = null)
    {
        var book = RequireBook();
        var map = Map;
        var fort = SiteOf(map, fortId);
        // Only capitals and villages have garrisons to hire into.
        if (fort.Kind is not (SiteKind.Capital or SiteKind.Village)) return $"{fortId} — не укрепление";
        var player = map.Players[fort.Owner];

        if (!Economy.HireList(map, player.Id, book.Economy).Contains(unitType, StringComparer.OrdinalIgnoreCase))
            return $"{unitType} нет в списке найма {player.Id}";
        if (!book.Rules.Units.TryGetValue(unitType, out var type) || !book.Economy.Hire.ContainsKey(unitType))
            return $"{unitType} нет в правилах";
        // The shared ItemCastNoMana text is returned when the bank cannot cover the cost.
        if (Economy.NotEnough(player.Bank, Economy.HireCost(unitType, book.Economy))) return ItemCastNoMana;

        var slots = fort.GuardSlots.Count == 6 ? fort.GuardSlots : (IReadOnlyList<int>)[-1, -1, -1, -1, -1, -1];
        // Village capacity depends on its size, and a missing size counts as 1. A capital always
        // allows 6 cells.
        var capacity = fort.Kind != SiteKind.Capital ? Fortifications.GarrisonCapacity(fort.Size ?? 1) : 6;
        var wide = !type.SizeSmall;
        // Free capacity is counted in occupied cells, so a wide unit already in the garrison uses
        // two.
        if (!AiStrategicRules.Placeable(slots, capacity - slots.Count(c => c >= 0), wide)) return "в гарнизоне нет места";
        var index = cell ?? FirstFit(slots, wide);
        // A wide unit must start on an even cell, giving the pairs 0-1, 2-3 and 4-5, and both of
        // its cells must be empty.
        return index >= 0 && slots[index] < 0 && (!wide || index % 2 == 0 && slots[index + 1] < 0)
            ? null : $"клетка {index} занята";
    }
}
