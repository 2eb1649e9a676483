/*
 * Builds a battle on the global map between an attacking stack and either another stack or a
 * fortification's guards, then carries the outcome back into the map. Build resolves the defender
 * with GroupOf, turns each group's units into BattleUnits through UnitsOf and Unit, gives the
 * leaders their battle items, and fills each side's flags from SideOf. After the fight, SpendItems
 * removes consumed items and Apply writes back hit points and experience and deletes wiped-out
 * stacks and guards; both return a new map built from copied collections. PlaceOf chooses the
 * background art from the defender's fortification or tile.
 */
using D2.Rules.Battle;
using D2.Rules.Magic;
using D2.Rules.Map;
using D2.Rules.Units;

namespace D2.Data.Play;

/// <summary>
/// Бой на глобальной карте: сборка боя из стэков и охраны крепостей
/// и перенос его исхода обратно на карту.
/// </summary>
public static class MapBattle
{
    /// <summary>
    /// The attacker id must be a key of map.Stacks, because the indexer throws otherwise; the
    /// defender id may name a stack or a site. A difficulty of 0 counts as easy, and the value is
    /// cast to Difficulty for the AI power shift.
    /// </summary>
    public static BattleState Build(MapState map, string attackerId, string defenderId,
        GameBook book, int difficulty, int attackerMove, bool duel = false)
    {
        var rules = book.Rules;
        var attacker = map.Stacks[attackerId];
        var defender = GroupOf(map, defenderId);
        var fort = defender.Fort;
        // Only a capital or village gives armor, whether it is the attacked site or the site the
        // defending stack stands in; ruins and open ground give 0. A missing modifier table
        // becomes an empty one, and an unknown owner becomes an empty race id.
        var fortArmor = fort is not null && fort.Kind is SiteKind.Capital or SiteKind.Village
            ? Fortifications.Protection(book.Economy, rules.Modifiers ?? new Dictionary<string, Modifier>(), fort,
                map.Players.GetValueOrDefault(fort.Owner)?.RaceId ?? "")
            : 0;

        var units = new List<BattleUnit>();
        // The attacker is wrapped in a Group with no fort and gets 0 fortification armor, so the
        // bonus only ever goes to defenders.
        units.AddRange(UnitsOf(map, new Group(attacker.Id, attacker.Owner, attacker.UnitIds, attacker.Slots, attacker, null),
            rules, isAttacker: true, fortArmor: 0));
        units.AddRange(UnitsOf(map, defender, rules, isAttacker: false, fortArmor));
        // This runs after both groups are added, because it looks the leader up by id in the
        // combined list. Guards without a stack get no items.
        EquipLeader(units, map, attacker, book);
        var defenderStack = defender.Stack;
        if (defenderStack is not null)
            EquipLeader(units, map, defenderStack, book);

        // When guards defend, defender.Stack is null, so the attacker's leader is the only visible
        // unit.
        if (duel)
        {
            // В дуэли сражаются только командиры.
            foreach (var unit in units)
                unit.Hidden = !unit.Id.Equals(attacker.LeaderId, StringComparison.OrdinalIgnoreCase)
                    && !unit.Id.Equals(defender.Stack?.LeaderId, StringComparison.OrdinalIgnoreCase);
        }

        // The attacker's movement comes from the caller, while the defender's is read from its
        // stack, or 0 for guards.
        var attackerSide = SideOf(map, attacker.Owner, attacker, attackerMove);
        var defenderSide = SideOf(map, defender.Owner, defender.Stack, defender.Stack?.Move ?? 0);
        var easy = difficulty == 0;

        // Human sides get a power shift of 0. Only AI sides get Formulas.AiPowerShift for the
        // chosen difficulty.
        return new BattleState
        {
            Units = units,
            AttackerGroup = attacker.Id,
            DefenderGroup = defender.Id,
            Round = 0,
            Rules = rules,

            // Если ни одну из сторон не ведёт человек, число раундов ограничено.
            LimitRounds = !attackerSide.IsHuman && !defenderSide.IsHuman,

            AttackersHumanOnEasy = easy && attackerSide.IsHuman,
            DefendersHumanOnEasy = easy && defenderSide.IsHuman,
            AttackersPowerShift = attackerSide.IsHuman ? 0 : Formulas.AiPowerShift((Difficulty)difficulty),
            DefendersPowerShift = defenderSide.IsHuman ? 0 : Formulas.AiPowerShift((Difficulty)difficulty),

            // Отступать может только стэк защитника, стоящий вне крепости.
            DefendersCanRetreat = defender.Stack?.Inside is not null and { Length: 0 },

            AttackerSide = attackerSide,
            DefenderSide = defenderSide,
        };
    }

    /// <summary>Боевые предметы стэка: экипировка в слотах 2 и 3, известная книге предметов.</summary>
    public static IReadOnlyList<string> BattleSlots(MapState map, MapStack stack, GameBook book)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(stack);
        ArgumentNullException.ThrowIfNull(book);
        // Equipment must hold exactly 7 entries, or there are no battle items. Slot 2 comes before
        // slot 3 and empty ids are dropped. The position in this list is the index that SpendItems
        // reads from UsedItems: if slot 2 is "" and slot 3 holds X, the list is [X] and index 0
        // means slot 3.
        return stack.Equipment.Count != 7 ? [] : [.. new[] { stack.Equipment[2], stack.Equipment[3] }
            .Where(id => id.Length > 0 && map.ItemTypes.TryGetValue(id, out var type) && book.Items.ContainsKey(type))];
    }

    private static void EquipLeader(List<BattleUnit> units, MapState map, MapStack stack, GameBook book)
    {
        // A leader that wasn't placed on the field, such as one with no cell in Slots, gets
        // nothing.
        var leader = units.FirstOrDefault(u => u.Id.Equals(stack.LeaderId, StringComparison.OrdinalIgnoreCase));
        if (leader is null) return;
        // Both lookups succeed because BattleSlots has already kept only ids whose type is in
        // map.ItemTypes and book.Items.
        foreach (var id in BattleSlots(map, stack, book))
            leader.BattleItems.Add(book.Items[map.ItemTypes[id]]);
    }

    /// <summary>
    /// Предметы, использованные в бою: разрушаемые и разряженные талисманы
    /// убираются из предметов и экипировки стэка.
    /// </summary>
    public static MapState SpendItems(MapState map, BattleState battle, GameBook book)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(battle);
        ArgumentNullException.ThrowIfNull(book);
        // With nothing used, the same map instance is returned.
        if (battle.UsedItems.Count == 0)
            return map;

        // Case-insensitive copies, so the input map's dictionaries are left untouched.
        var stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        var talismans = map.TalismanCharges.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        // Only groups that are stacks carry items; guard groups are skipped by the lookup below.
        foreach (var groupId in new[] { battle.AttackerGroup, battle.DefenderGroup })
        {
            if (!stacks.TryGetValue(groupId, out var stack))
                continue;
            // The slot list is computed once, before any item is blanked, so indices keep matching
            // the list EquipLeader built even after earlier removals.
            var slots = BattleSlots(map, stack, book);
            // Only uses by this stack's leader count. The HashSet removes repeated uses of one
            // index, and out-of-range indices are ignored below.
            var used = battle.UsedItems.Where(u => u.UnitId.Equals(stack.LeaderId, StringComparison.OrdinalIgnoreCase))
                .Select(u => u.Index).ToHashSet();
            foreach (var index in used.Where(i => i >= 0 && i < slots.Count).Order())
            {
                var id = slots[index];
                var item = book.Items[map.ItemTypes[id]];
                // Ordinary items follow the item's own rule; for talismans the charge count below
                // replaces this result.
                var destroyed = item.IsDestroyedAfterBattle(true);
                if (item.Category is ItemCategory.Talisman)
                {
                    // A talisman with no stored count starts from book.Vars.TalismanCharges. When
                    // it runs out, its entry is removed; otherwise the new count is stored.
                    var charges = Charges.TalismanAfterBattle(
                        talismans.GetValueOrDefault(id, book.Vars.TalismanCharges), true);
                    destroyed = Charges.Destroyed(charges);
                    if (destroyed) talismans.Remove(id);
                    else talismans[id] = charges;
                }

                if (destroyed)
                    stack = stack with
                    {
                        Items = [.. stack.Items.Where(x => !x.Equals(id, StringComparison.OrdinalIgnoreCase))],
                        Equipment = [.. stack.Equipment.Select(x => x.Equals(id, StringComparison.OrdinalIgnoreCase) ? "" : x)],
                    };
            }
            // The stack is written back even when nothing was destroyed.
            stacks[groupId] = stack;
        }
        return map with { Stacks = stacks, TalismanCharges = talismans };
    }

    /// <summary>Кто защищает цель: сам стэк, стэк в крепости или живая охрана крепости.</summary>
    public static string? DefenderOf(MapState map, string targetId) =>
        map.Stacks.ContainsKey(targetId) ? targetId
            : map.Sites.FirstOrDefault(s => s.Id.Equals(targetId, StringComparison.OrdinalIgnoreCase)) is not { } fort ? null
            : fort.Kind is SiteKind.Capital or SiteKind.Village && fort.StackId.Length > 0 && map.Stacks.ContainsKey(fort.StackId) ? fort.StackId
            : AliveGuards(map, fort) > 0 ? fort.Id : null;

    /// <summary>
    /// Guards whose unit record is missing from map.Units are not counted as alive.
    /// </summary>
    private static int AliveGuards(MapState map, MapSite site) =>
        site.Guards.Count(id => map.Units.TryGetValue(id, out var u) && u.Hp > 0);

    /// <summary>
    /// A common shape for a stack or a site's guards; Slots lists cell positions, each holding the
    /// index into UnitIds of the unit standing there.
    /// </summary>
    private sealed record Group(string Id, string Owner, IReadOnlyList<string> UnitIds,
        IReadOnlyList<int> Slots, MapStack? Stack, MapSite? Fort);

    /// <summary>
    /// A stack id wins over a site id. A stack inside a site gets that site as Fort, or null if no
    /// site has that id. An id matching neither throws KeyNotFoundException.
    /// </summary>
    private static Group GroupOf(MapState map, string id)
    {
        if (map.Stacks.TryGetValue(id, out var stack))
        {
            var fort = stack.Inside.Length == 0 ? null
                : map.Sites.FirstOrDefault(s => s.Id.Equals(stack.Inside, StringComparison.OrdinalIgnoreCase));
            return new Group(stack.Id, stack.Owner, stack.UnitIds, stack.Slots, stack, fort);
        }
        var site = map.Sites.FirstOrDefault(s => s.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException("группы " + id + " нет на карте");
        return new Group(site.Id, site.Owner, site.Guards, site.GuardSlots, Stack: null, Fort: site);
    }

    private static IEnumerable<BattleUnit> UnitsOf(MapState map, Group group, GameRules rules,
        bool isAttacker, int fortArmor)
    {
        // Units are yielded from the last index to the first, so the output is in reverse order of
        // UnitIds.
        for (var index = group.UnitIds.Count - 1; index >= 0; index--)
        {
            // Example: with Slots [1, 0, -1], unit 0 stands in cell 1 and unit 1 in cell 0, while
            // unit 2 has no cell and is skipped. Units missing from map.Units are skipped too.
            var cell = FirstCell(group.Slots, index);
            if (cell < 0 || !map.Units.TryGetValue(group.UnitIds[index], out var unit)) continue;

            var fighter = Unit(unit, cell, rules, isAttacker, index);
            fighter.FortificationArmor = fortArmor;
            yield return fighter;
        }
    }

    /// <summary>Клетка юнита — первая позиция в слотах, где записан его номер; -1, если нет.</summary>
    private static int FirstCell(IReadOnlyList<int> slots, int index)
    {
        // If an index appears in several cells, the lowest cell wins.
        for (var cell = 0; cell < slots.Count; cell++)
            if (slots[cell] == index) return cell;
        return -1;
    }

    public static BattleUnit Unit(MapUnit unit, int cell, GameRules rules,
        bool isAttacker = false, int groupIndex = -1)
    {
        ArgumentNullException.ThrowIfNull(unit);
        ArgumentNullException.ThrowIfNull(rules);

        // A unit above its type's level fights as the generator's type for that level.
        var typeId = unit.TypeId;
        // The type is swapped only when the unit's level is above its type's level and the
        // generator returns a non-empty id.
        if (rules.Units.TryGetValue(unit.TypeId, out var unitType)
            && unit.Level > unitType.Level
            && rules.Generator?.GeneratedId(unit.TypeId, unit.Level) is { Length: > 0 } generated)
            typeId = generated;

        // Fall back to the recorded type when the generated one is unknown.
        var impl = rules.ImplOf(typeId) ?? rules.ImplOf(unit.TypeId)
            ?? throw new InvalidDataException(
                $"юнит {unit.Id}: тип {unit.TypeId} не найден в правилах");
        // A type without a primary attack cannot fight, so it throws; Attack2 may be null.
        var attack = impl.Attack
            ?? throw new InvalidDataException(
                $"юнит {unit.Id}: у типа {unit.TypeId} нет атаки");
        // The modifiers are applied to the base type to get effective stats. Current Hp is capped
        // at the effective maximum, so 120 recorded hit points against a maximum of 100 start the
        // battle at 100.
        var modifiers = Chain(unit, rules);
        var stats = EffectiveStats.Of(impl.Type, modifiers);
        return new BattleUnit
        {
            Id = unit.Id,
            Type = impl.Type,
            Attack = attack,
            Attack2 = impl.Attack2,
            Attacker = isAttacker,
            Slot = cell,
            GroupIndex = groupIndex,
            HpMax = stats.HitPoints,
            Hp = Math.Min(unit.Hp, stats.HitPoints),
            Xp = unit.Xp,
            Modifiers = modifiers,
        };
    }

    /// <summary>Цепочка модификаторов юнита из таблицы правил.</summary>
    private static IReadOnlyList<Modifier> Chain(MapUnit unit, GameRules rules)
    {
        // Empty ids and the id compared here are dropped before any lookup, so they never require
        // a modifier table.
        var ids = unit.Modifiers.Where(id => id.Length > 0 && !id.Equals("G000000000", StringComparison.OrdinalIgnoreCase)).ToList();
        if (ids.Count == 0)
            return [];
        // The table is required only when the unit actually has modifiers to look up.
        if (rules.Modifiers is null)
            throw new InvalidDataException("правила собраны без таблицы модификаторов");
        // One unknown modifier id throws, which makes the whole Build fail.
        return [.. ids.Select(id => rules.Modifiers.TryGetValue(id, out var mod)
            ? mod
            : throw new InvalidDataException($"модификатор {id} юнита {unit.Id} не найден в правилах"))];
    }

    /// <summary>
    /// An owner missing from map.Players gives a side with Known, IsHuman and PlayableRace all
    /// false.
    /// </summary>
    private static BattleSide SideOf(MapState map, string ownerId, MapStack? stack, int movement)
    {
        var player = map.Players.GetValueOrDefault(ownerId);
        return new BattleSide
        {
            Known = player is not null,
            IsStack = stack is not null,
            IsHuman = player?.IsHuman ?? false,
            PlayableRace = player is not null && !player.RaceId.EndsWith("RR0004", StringComparison.OrdinalIgnoreCase),
            // Приказы берутся у стэка; у охраны крепости без стэка приказов нет.
            Order = (StackOrder)(stack?.Order ?? 0),
            OrderTarget = stack?.OrderTarget ?? "",
            AiOrder = (StackOrder)(stack?.AiOrder ?? 0),
            Movement = movement,
        };
    }

    /// <summary>Оффер «надеть доспехи»: только свой стэк атакующего, пока в нём есть живые.</summary>
    public static bool PaperdollOffered(BattleState state, bool ownAttackerStack)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Any attacker unit with Hp above 0 is enough.
        return ownAttackerStack && state.Units.Any(u => u.Attacker && u.Hp > 0);
    }

    /// <summary>True when the attacking stack belongs to <paramref name="viewer"/>.</summary>
    public static bool OwnsAttackerStack(MapState map, string attackerGroup, string? viewer)
    {
        ArgumentNullException.ThrowIfNull(map);
        // A null viewer counts as the owner; an attackerGroup that is not a stack gives false.
        return map.Stacks.TryGetValue(attackerGroup, out var stack)
            && (viewer is null || stack.Owner.Equals(viewer, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Фон боя: по крепости защитника, иначе по рельефу его клетки.
    /// </summary>
    public static string PlaceOf(MapState map, string defenderId)
    {
        // GroupOf throws for an id that is neither a stack nor a site.
        var group = GroupOf(map, defenderId);
        // Столицы — своя картинка на расу, город — CITY.
        if (group.Fort is { Kind: SiteKind.Capital } capital)
            return "CAP_" + RaceArt(map.Players.GetValueOrDefault(capital.Owner)?.RaceId ?? "");
        if (group.Fort is { Kind: SiteKind.Village })
            return "CITY";
        if (group.Fort is { Kind: SiteKind.Ruin })
            return "RUIN";
        // A site without a stack that is not a capital, village or ruin falls through to the tile
        // at (0, 0).
        var (x, y) = group.Stack is { } stack ? (stack.X, stack.Y) : (0, 0);
        // Coordinates outside the map give the neutral background.
        if (!map.Contains(x, y))
            return "NEUTRAL";
        var tile = map.At(x, y);
        // Water wins over terrain; only terrain codes 1 to 4 and 6 have their own art, and every
        // other code is neutral.
        return tile.Ground == Ground.Water
            ? "WATER"
            : tile.Terrain switch
            {
                1 => "HUMAN",
                2 => "DWARF",
                3 => "HERETIC",
                4 => "UNDEAD",
                6 => "ELF",
                _ => "NEUTRAL",
            };
    }

    /// <summary>Раса владельца столицы → имя расы в названии картинки.</summary>
    private static string RaceArt(string raceId) => raceId.ToUpperInvariant() switch
    {
        "G000RR0000" => "HUMAN",
        "G000RR0001" => "DWARF",
        "G000RR0002" => "HERETIC",
        "G000RR0003" => "UNDEAD",
        "G000RR0005" => "ELF",
        _ => "HUMAN",
    };

    /// <summary>Исход → состояние карты: выжившие и погибшие.</summary>
    public static MapState Apply(MapState map, BattleState battle)
    {
        // These are copies, so the caller's map is not changed; plan keys are (x, y) tuples
        // compared with the default comparer.
        var units = map.Units.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        var stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        var plan = map.Plan.ToDictionary(p => p.Key, p => p.Value);
        var sites = map.Sites.ToList();

        foreach (var battleUnit in battle.Units)
        {
            // Battle units without a map record, such as ids the map no longer holds, are skipped;
            // negative battle Hp is stored as 0.
            if (!units.TryGetValue(battleUnit.Id, out var unit)) continue;
            units[battleUnit.Id] = unit with { Hp = Math.Max(0, battleUnit.Hp), Xp = battleUnit.Xp };
        }

        foreach (var group in new[] { battle.AttackerGroup, battle.DefenderGroup })
        {
            if (stacks.TryGetValue(group, out var stack))
            {
                // This reads the updated copy, so it sees the battle's results.
                var alive = stack.UnitIds.Any(id => units.TryGetValue(id, out var u) && u.Hp > 0);
                if (!alive)
                {
                    // Вымерший стэк убирается с карты, из плана клетки и из крепости.
                    stacks.Remove(group);
                    // Every unit of the dead stack is removed, not only those that took part.
                    foreach (var id in stack.UnitIds)
                        units.Remove(id);
                    // The stack's id is filtered out of the plan entry for its cell, leaving the
                    // other ids there.
                    if (plan.TryGetValue((stack.X, stack.Y), out var ids))
                        plan[(stack.X, stack.Y)] = [.. ids.Where(i => !i.Equals(group, StringComparison.OrdinalIgnoreCase))];
                    // Only the first site that points at the stack has its StackId cleared.
                    var site = sites.FindIndex(s => s.StackId.Equals(group, StringComparison.OrdinalIgnoreCase));
                    if (site >= 0) sites[site] = sites[site] with { StackId = "" };
                }
                else
                {
                    // Стэк жив, но командир мог погибнуть.
                    var leaderAlive = units.TryGetValue(stack.LeaderId, out var leader) && leader.Hp > 0;
                    // The stack is only rewritten when the leader's state actually changed.
                    if (leaderAlive != stack.LeaderAlive) stacks[group] = stack with { LeaderAlive = leaderAlive };
                }
                continue;
            }
            // An id that is neither a stack nor a site is ignored.
            var index = sites.FindIndex(s => s.Id.Equals(group, StringComparison.OrdinalIgnoreCase));
            if (index < 0) continue;
            var guards = sites[index];
            // Охрана ещё жива — крепость остаётся как есть.
            if (guards.Guards.Any(id => units.TryGetValue(id, out var g) && g.Hp > 0))
                continue;
            // Охрана перебита — убираем её с карты.
            foreach (var id in guards.Guards) units.Remove(id);
            // The site itself stays on the map with its owner, and only its guard list and slots
            // are emptied.
            sites[index] = guards with { Guards = [], GuardSlots = [] };
        }

        // The result is assembled through GameSession.With from the four edited copies.
        return GameSession.With(map, stacks: stacks, units: units, plan: plan, sites: sites);
    }
}
