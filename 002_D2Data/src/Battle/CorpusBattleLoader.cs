/*
 * Builds a BattleState from one corpus battle. TryLoad pairs each unit of the battle start event
 * with its battle_units identity by id, resolves its type and attack through GameRules, and builds
 * its modifier chain from the save snapshots. It then fills a BattleUnit from the start record's
 * flags and status bits. Per-side data comes next: easy-difficulty flags and AI power shift from
 * damage-buff events and saves, retreat eligibility, and BattleSide records from saved stacks,
 * overridden by AI order events. Leaders are equipped last, and any missing piece returns false
 * with a reason.
 */
using D2.Data.Corpus;
using D2.Rules.Battle;
using D2.Rules.Magic;
using D2.Rules.Map;
using D2.Rules.Units;

namespace D2.Data.Battle;

/// <summary>
/// Собирает <see cref="BattleState"/> из затравки корпуса: события
/// <c>battle_units</c> описывают юнитов боя с их боевыми статами, соответствие
/// <c>start.Units</c> ↔ <c>Units</c> идёт по <see cref="UnitIdentity.Id"/>.
/// Погибшие в затравке юниты остаются в списке (<c>Hp = 0</c>).
/// </summary>
public static class CorpusBattleLoader
{
    /// <summary>
    /// Status bits are read from start.St. start.Flags holds the side in its 8 bit and the slot in
    /// its low three bits, so Flags = 13 means an attacker in slot 5.
    /// </summary>
    private const int SummonedStatusBit = 27;
    private const int HiddenStatusBit = 30;
    private const long AttackerFlag = 8;
    private const long SlotMask = 7;

    /// <summary>
    /// Пробует собрать состояние боя.
    /// false — не хватает данных (тип юнита не опознан зондом и т.п.), причина
    /// в <paramref name="reason"/>.
    /// </summary>
    public static bool TryLoad(
        Corpus.Battle battle,
        GameRules rules,
        out BattleState? state,
        out string reason,
        IReadOnlyList<Modifier>? onAttackers = null,
        IReadOnlyList<Modifier>? onDefenders = null,
        SaveSnapshots? saves = null,
        int turn = 0,
        IReadOnlyDictionary<string, Item>? items = null,
        MapEffectTables? spells = null,
        IReadOnlyList<AiOrderEvent>? orders = null)
    {
        // state stays null on every failure path, because only the final block assigns it.
        state = null;
        // затравка этого боя — сохранение на момент его начала
        saves = saves?.At(battle.Start.Seq);
        if (battle.Units is not { } started)
        {
            reason = "нет события battle_units (журнал схемы v1 или бой оборван)";
            return false;
        }
        // Ids are matched without regard to case, and ToDictionary throws if battle_units repeats
        // an id under this comparison.
        var byId = started.ToDictionary(u => u.Id, StringComparer.OrdinalIgnoreCase);
        var groupOf = GroupOrder(battle);
        var units = new List<BattleUnit>();
        // Units keep the start event's order, and the first unmatched, untyped or unknown unit
        // aborts the whole load.
        foreach (var start in battle.Start.Units)
        {
            if (!byId.TryGetValue(start.Id, out var identity))
            {
                reason = $"юнит {start.Id} отсутствует в battle_units";
                return false;
            }
            if (identity.Type is null)
            {
                reason = $"юнит {start.Id}: тип не опознан зондом (скрытый/дуэль), type=null";
                return false;
            }
            if (rules.ImplOf(identity.Type) is not { } unitImpl)
            {
                reason = $"тип {identity.Type} не найден ни в Gunits, ни как порождённый прокачкой";
                return false;
            }
            var unitType = unitImpl.Type;
            if (unitImpl.Attack is not { } attack)
            {
                reason = $"у типа {identity.Type} нет атаки {unitType.AttackId} в Gattacks";
                return false;
            }
            var attacker = (start.Flags & AttackerFlag) != 0;
            // Chain sets reason itself, so a failure is passed on unchanged.
            if (!Chain(saves, turn, start.Id, identity.Level, rules, battle.Start.Seq, spells, out var chain2, out reason))
            {
                return false;
            }
            // Modifiers list the saved chain first, then the caller's list for this unit's side,
            // and a null list adds nothing. HpMax falls back to the type's HitPoints when the
            // identity has none, and units missing from GroupOrder get GroupIndex -1.
            units.Add(new BattleUnit
            {
                Id = start.Id,
                Type = unitType,
                Attack = attack,
                Attack2 = unitImpl.Attack2,
                Modifiers = [.. chain2, .. ((attacker ? onAttackers : onDefenders) ?? [])],
                HpMax = (int)(identity.HpMax ?? unitType.HitPoints),
                Hp = (int)start.Hp,
                Xp = (int)start.Xp,
                ShatteredArmor = (int)start.Shattered,
                FortificationArmor = (int)start.Fort,
                Attacker = attacker,
                Slot = (int)(start.Flags & SlotMask),
                Hidden = (start.St >> HiddenStatusBit & 0x1) != 0,
                GroupIndex = groupOf.GetValueOrDefault(start.Id, -1),
                Summoned = (start.St >> SummonedStatusBit & 0x1) != 0,
            });
        }
        // Ids of units named in Easy damage-buff events; a side counts as human on easy if any of
        // its units is in this set.
        var easy = battle.Events.OfType<DamageBuffsEvent>().Where(e => e.Easy).Select(e => e.Unit)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        state = new BattleState
        {
            Units = units,
            AttackerGroup = battle.Start.AttackerGroup,
            DefenderGroup = battle.Start.DefenderGroup,
            Round = (int)battle.Start.Round,
            Rules = rules,
            AttackersHumanOnEasy = units.Any(u => u.Attacker && easy.Contains(u.Id)),
            DefendersHumanOnEasy = units.Any(u => !u.Attacker && easy.Contains(u.Id)),
            AttackersPowerShift = PowerShift(battle, saves, turn, battle.Start.AttackerGroup, units, attackers: true),
            DefendersPowerShift = PowerShift(battle, saves, turn, battle.Start.DefenderGroup, units, attackers: false),
            DefendersCanRetreat = DefendersCanRetreat(battle.Start),
            AttackerSide = WithOrders(SideOf(battle.Start.AttackerGroup, saves, turn,
                                  saves?.AttackerMovement(battle.Start.AttackerGroup,
                                      battle.Start.AttackerPlayer, battle.Start.Tid, battle.Start.Seq)),
                                  battle.Start.AttackerGroup, orders, battle.Start.Seq),
            DefenderSide = WithOrders(SideOf(battle.Start.DefenderGroup, saves, turn, null,
                                  saves?.FreshStackOf(turn, battle.Start.DefenderGroup, battle.Start.DefenderPlayer)),
                                  battle.Start.DefenderGroup, orders, battle.Start.Seq),
        };
        // This runs after the state exists because it finds each leader through state.Unit.
        EquipLeaders(state, battle, saves, turn, items);
        reason = "";
        return true;
    }

    // порядок боевых юнитов в группе берётся из событий AiStrengthUnits;
    // учитывается только первое событие каждого стека
    private static Dictionary<string, int> GroupOrder(Corpus.Battle battle)
    {
        // Maps a unit id to its position in the first AiStrengthUnits event seen for its stack,
        // and located records stacks already handled. For example, stack A listed as [u1, null,
        // u2] gives u1→0 and u2→2, and a later event for A is ignored.
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var located = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in battle.Events.OfType<AiStrengthUnitsEvent>())
        {
            var stack = e.Stack;
            if (stack is null || !located.Add(stack))
            {
                continue;
            }
            for (var i = 0; i < e.Units.Count; i++)
            {
                var id = e.Units[i].Id;
                if (id is not null)
                {
                    // TryAdd keeps the first index when the same id shows up under two stacks.
                    result.TryAdd(id, i);
                }
            }
        }
        return result;
    }

    // командующий каждой стороны получает боевые предметы своего стека
    private static void EquipLeaders(BattleState state, Corpus.Battle battle, SaveSnapshots? saves, int turn,
        IReadOnlyDictionary<string, Item>? items)
    {
        // Without items or snapshots, the leaders' item lists are left untouched.
        if (items is null || saves is null || saves.Count == 0)
        {
            return;
        }
        foreach (var group in new[] { state.AttackerGroup, state.DefenderGroup })
        {
            var stack = saves.StackOf(turn, group);
            // A group is skipped when it has no saved stack or its leader is not among the battle
            // units.
            if (stack is null || state.Unit(stack.LeaderId) is not { } leader)
            {
                continue;
            }
            // если журнал описывает оба боевых слота (2 и 3) — берём их оттуда,
            // иначе — комплект из сохранения
            var consumed = battle.Events.OfType<ItemConsumeEvent>()
                .Where(e => string.Equals(e.Group, group, StringComparison.OrdinalIgnoreCase)
                    && e.Slot is >= 2 and <= 3)
                .OrderBy(e => e.Slot)
                .Select(e => e.ItemType is null or "null" ? "" : e.ItemType)
                .ToList();
            // Journal items are used only when exactly two slot-2/3 consume events are found,
            // sorted so slot 2 comes first. A null item type or the text "null" becomes an empty
            // name.
            var slots = consumed.Count == 2 ? consumed : stack.BattleItems;
            foreach (var name in slots)
            {
                // Names missing from the item table are skipped without error.
                if (items.TryGetValue(name, out var item))
                {
                    leader.BattleItems.Add(item);
                }
            }
        }
    }

    // сдвиг силы ИИ по сложности: «комп на лёгком» виден из журнала,
    // иначе сторона и её сложность берутся из сохранения
    private static int PowerShift(Corpus.Battle battle, SaveSnapshots? saves, int turn,
        string groupId, IReadOnlyList<BattleUnit> units, bool attackers)
    {
        // Holds the ids of the units on the requested side, compared without regard to case.
        var side = units.Where(u => u.Attacker == attackers)
            .Select(u => u.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var random = battle.Events.OfType<DamageBuffsEvent>().Where(e => e.Random).ToList();
        // The easy shift needs two things among random buff events: at least one easy event
        // anywhere, and one non-easy event for a unit of this side.
        if (random.Any(e => e.Easy) && random.Any(e => !e.Easy && side.Contains(e.Unit)))
        {
            return Formulas.AiPowerShift(Difficulty.Easy);
        }
        if (saves is null || saves.Count == 0)
        {
            return 0;
        }
        // Owners are looked up for the group id and for each unit id, and duplicates are dropped.
        // The player of this side is used only when none of them resolves.
        var ids = side.Prepend(groupId).Select(id => saves.SideOf(turn, id));
        var owners = ids.OfType<SavedSide>().Distinct().ToList();
        if (owners.Count == 0 && saves.PlayerSide(turn, attackers
                ? battle.Start.AttackerPlayer : battle.Start.DefenderPlayer) is { } own)
        {
            owners.Add(own);
        }
        // A shift applies only to a single non-human owner, so mixed or human ownership gives 0.
        return owners.Count == 1 && !owners[0].Human
            ? Formulas.AiPowerShift((Difficulty)owners[0].Difficulty) : 0;
    }

    /// <summary>
    /// Защита может отступить, только если её группа не типа FT/RU
    /// и ни у одного её юнита нет укрепления.
    /// </summary>
    public static bool DefendersCanRetreat(BattleStartEvent start)
    {
        // Characters 4–5 of the group id name its type. Ids shorter than six characters yield an
        // empty type and are never treated as FT/RU.
        var typeId = start.DefenderGroup.Length >= 6
            ? start.DefenderGroup.Substring(4, 2) : "";
        var siege = typeId is "FT" or "RU";
        // A defender here is a unit with the attacker flag (8) clear.
        return !siege && !start.Units.Any(u => (u.Flags & AttackerFlag) == 0 && u.Fort > 0);
    }

    /// <summary>
    /// Known stays false when there are no snapshots or no stack to use. The fresh stack stands in
    /// only for KC groups, and a non-null movement overrides the saved Move value.
    /// </summary>
    private static BattleSide SideOf(
        string groupId, SaveSnapshots? saves, int turn, int? movement,
        SavedStack? fresh = null)
    {
        // для групп-стеков (KC) без записи в сохранении берётся свежий стек
        var isStack = groupId.Length >= 6 && groupId[4..6].Equals("KC", StringComparison.OrdinalIgnoreCase);
        if (saves is null || saves.Count == 0
            || (saves.StackOf(turn, groupId) ?? (isStack ? fresh : null)) is not { } have)
        {
            return new BattleSide { IsStack = isStack };
        }
        var side = new BattleSide
        {
            Known = true,
            IsStack = isStack,
            // раса на RR0004 — не играбельная
            IsHuman = have.Human,
            PlayableRace = !have.RaceId.EndsWith("RR0004", StringComparison.OrdinalIgnoreCase),
            Order = (StackOrder)have.Order,
            OrderTarget = have.OrderTarget,
            AiOrder = (StackOrder)have.AiOrder,
            Movement = movement ?? have.Move,
        };
        return side;
    }

    // приказы стека, применённые до начала боя, перекрывают сохранённые
    private static BattleSide WithOrders(BattleSide side, string groupId,
        IReadOnlyList<AiOrderEvent>? orders, long before)
    {
        // Unknown sides are returned as they are, so orders never fill in a side that has no save
        // data.
        if (!side.Known || orders is null)
        {
            return side;
        }
        // Events are applied in list order, so among matching events the last one wins. An event
        // counts only if it came before the battle, has Ret and Apply set, and has non-negative
        // order values.
        foreach (var e in orders)
        {
            if (e.Seq < before && e.Ret && e.Apply && e.OrderAfter >= 0 && e.AiOrderAfter >= 0
                && string.Equals(e.Stack, groupId, StringComparison.OrdinalIgnoreCase))
            {
                // When Flag is set, the previous target is kept.
                side = side with { Order = (StackOrder)e.OrderAfter, AiOrder = (StackOrder)e.AiOrderAfter,
                    // «G000000000» — пустая цель
                    OrderTarget = e.Flag ? side.OrderTarget
                        : e.Target.Equals("G000000000", StringComparison.OrdinalIgnoreCase) ? "" : e.Target };
            }
        }
        return side;
    }

    /// <summary>
    /// Resolves the unit's saved modifier ids into Modifier objects. Orphan saves fail, while
    /// absent or empty snapshots succeed with an empty chain. A single unresolved id fails the
    /// whole chain, and chain stays empty on every failure.
    /// </summary>
    private static bool Chain(SaveSnapshots? saves, int turn, string unitId, long? level,
        GameRules rules, long battleSeq, MapEffectTables? spells,
        out IReadOnlyList<Modifier> chain, out string reason)
    {
        chain = [];
        if (saves?.Orphan == true)
        {
            reason = "загрузка карты без своих сохранений — цепочку модификаторов взять неоткуда";
            return false;
        }
        if (saves is null || saves.Count == 0)
        {
            reason = "";
            return true;
        }
        if (!saves.TryChain(turn, unitId, level, rules.LeaderUpgradeModifiers, out var ids, out reason, battleSeq, spells))
        {
            return false;
        }
        // An empty id list succeeds even when rules.Modifiers is not filled.
        if (ids.Count == 0)
        {
            reason = "";
            return true;
        }
        if (rules.Modifiers is not { } modifiers)
        {
            reason = $"цепочка юнита {unitId} есть в сохранении, а GameRules.Modifiers не заполнен";
            return false;
        }
        var list = new List<Modifier>(ids.Count);
        foreach (var id in ids)
        {
            if (!modifiers.TryGetValue(id, out var modifier))
            {
                reason = $"модификатор {id} юнита {unitId} из сохранения не найден в Gmodif.dbf";
                return false;
            }
            list.Add(modifier);
        }
        chain = list;
        reason = "";
        return true;
    }
}
