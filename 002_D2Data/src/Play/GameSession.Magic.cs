using D2.Rules.Magic;
using D2.Rules.Map;
using D2.Rules.Units;

namespace D2.Data.Play;

// Предметы: заклинания предметов, зелья, снаряжение, сокровищница форта.
public sealed partial class GameSession
{
    // Применяет заклинание предмета из отряда `stackId` на клетку. Расходуемый предмет оплачивается и записывается
    // в касты хода, иначе предмет уходит из сумки отряда. Возвращает null, если применение принято, иначе - причину
    // фразой. `summonTarget` - у призыва.
    public string? CastItem(string stackId, string itemId, int x, int y, string? summonTarget = null)
    {
        var book = RequireBook();
        var item = ItemOf(itemId);
        var spell = item is null ? null : ItemUse.SpellOf(item, book.Spells);
        if (spell is null) return "у предмета нет заклинания";
        // Призыв - на клетку, которую подберёт SummonCell; нет её - отказ.
        if (spell.Category == SpellCategory.Summon)
        {
            var summon = SummonCell(x, y, spell.SummonUnitId);
            if (summon is null) return "некуда призвать";
            (x, y) = summon.Value;
        }
        // The check runs after the summon branch, so it judges the cell SummonCell picked and not
        // the one the player clicked.
        var refusal = ItemCastRefusal(stackId, itemId, x, y);
        if (refusal is not null) return refusal;
        var map = Map;
        var stack = map.Stacks[stackId];
        var caster = stack.Owner;
        // Copies with case-insensitive keys, so that ids in any letter case hit the same entry
        // when the new map is built.
        var players = map.Players.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        var stacksNow = map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        var casts = map.ItemCasts;
        // Такой предмет остаётся в сумке: плата с казны владельца и запись каста на этот ход.
        if (item!.Category == ItemCategory.Wand)
        {
            // A wand stays in the bag. Its price comes from the owner's bank, and the cast is
            // recorded with the turn stop for this turn.
            players[caster] = players[caster] with { Bank = ItemUse.Pay(players[caster].Bank, item) };
            casts = [.. casts, new CastRecord(caster, itemId, SpellCast.TurnStop(map.Turn))];
        }
        else
        {
            // Any other item is removed from the stack's bag by instance id.
            stacksNow[stackId] = stack with { Items = [.. stack.Items.Where(i => !Same(i, itemId))] };
        }
        // The map is rewritten before ApplySpell runs, so the spell starts from a map where the
        // item is already paid for or gone.
        State = State with { Looks = Retold(Looks, With(map, stacks: stacksNow, players: players, itemCasts: casts), Looks.Stacks) };
        Observer?.Happened(new TurnSight(TurnSightKind.Spell, caster, x, y, spell.Id, false));
        ApplySpell(caster, spell, x, y, summonTarget);
        return null;
    }

    // Новым амулетам с заклинанием - полный запас зарядов из переменных книги.
    private void ChargeNewTalismans(IReadOnlyList<string> instances)
    {
        var book = RequireBook();
        var map = Map;
        var arrived = instances.Where(i => map.ItemTypes.TryGetValue(i, out var typeId)
            && book.Items.TryGetValue(typeId, out var it) && it.Category == ItemCategory.Talisman).ToList();
        // With no new talismans the state is left untouched.
        if (arrived.Count == 0) return;
        var charges = map.TalismanCharges.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        // Each arriving talisman gets the full charge count from the book's variables, replacing
        // any count it already had.
        foreach (var i in arrived) charges[i] = book.Vars.TalismanCharges;
        State = State with { Looks = Retold(Looks, With(map, talismanCharges: charges), Looks.Stacks) };
    }

    // Предмет по номеру экземпляра; неизвестный экземпляр или тип - null.
    public Item? ItemOf(string instanceId)
        => Map.ItemTypes.TryGetValue(instanceId, out var typeId) && RequireBook().Items.TryGetValue(typeId, out var item)
            ? item : null;

    // Способности командира отряда: врождённые и с его модификаторов.
    public System.Collections.Generic.IReadOnlySet<int> LeaderAbilitiesOf(MapStack stack)
    {
        ArgumentNullException.ThrowIfNull(stack);
        var book = RequireBook();
        // Неизвестный модификатор в цепочке ничего не даёт. Нет командира среди юнитов - способностей нет.
        if (!Map.Units.TryGetValue(stack.LeaderId, out var leader)) return new HashSet<int>();
        // Modifiers missing from the book are dropped, and so are all of them when the book has no
        // modifier table.
        var modifiers = leader.Modifiers.Select(m => book.Rules.Modifiers?.GetValueOrDefault(m)).OfType<Modifier>();
        return D2.Rules.Units.LeaderAbilities.Innate(leader.TypeId, book.InnateAbilities)
            .Concat(D2.Rules.Units.LeaderAbilities.FromChain(modifiers))
            .ToHashSet();
    }

    // Хождение и иммунитеты командира - из его типа с модификаторами и бонусов хождения карты. Без командира - пусто.
    public LeaderEffects LeaderEffectsOf(MapStack stack)
    {
        ArgumentNullException.ThrowIfNull(stack);
        var book = RequireBook();
        if (!Map.Units.TryGetValue(stack.LeaderId, out var leader)) return LeaderEffects.None;
        // The leader is built as a battle unit only to read its type and modifiers. The zeros add
        // no extra bonuses.
        var battle = MapBattle.Unit(leader, 0, book.Rules, false);
        var stats = EffectiveStats.Of(battle.Type, battle.Modifiers, 0, 0, 0, 0);
        // Only the first move-bonus entry whose unit matches the leader's type counts; with no
        // match there are no grounds.
        var grounds = Art.MoveBonuses.FirstOrDefault(b => b.Unit.Equals(leader.TypeId, StringComparison.OrdinalIgnoreCase))?.Grounds ?? [];
        return new LeaderEffects(stats.MoveAbilities.Concat(grounds).ToHashSet(), [.. battle.Type.ImmunitiesBySource ?? [], .. stats.Immunities], [.. battle.Type.ImmunitiesByClass ?? [], .. stats.ClassImmunities]);
    }

    // Выпить зелье из сумки отряда или форта. Отказ - причина фразой; успех - предмет расходуется, юнит лечится,
    // оживает или получает модификатор зелья.
    public string? DrinkPotion(string holderId, string itemId, string unitId)
    {
        var map = Map;
        if (!map.Units.TryGetValue(unitId, out var unit) || !IsHolder(holderId))
            return "нет отряда или юнита";
        var item = ItemOf(itemId);
        if (item is null) return "нет предмета";
        var hpMax = HpMax(unit);
        // A potion with no modifier id never counts as already applied.
        var already = item.PotionModifierId.Length > 0
            && unit.Modifiers.Contains(item.PotionModifierId, StringComparer.OrdinalIgnoreCase);
        var refusal = ItemUse.CanApplyPotion(item, Holds(holderId, itemId), unit.Hp, hpMax, already);
        if (refusal != PotionResult.Ok) return refusal.ToString();
        var result = item.Category switch
        {
            ItemCategory.PotionHeal => unit with { Hp = unit.Hp + ItemUse.HealAmount(item, unit.Hp, hpMax) },
            ItemCategory.PotionRevive => unit with { Hp = 1 },
            _ => unit with { Modifiers = [.. unit.Modifiers, item.PotionModifierId.ToUpperInvariant()] }
        };
        var units = map.Units.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        units[unitId] = result;
        var effects = map.SpellEffects;
        // IsHolder has already passed, so a holder that is not a stack is a site and First finds
        // it.
        var potionOwner = map.Stacks.TryGetValue(holderId, out var holderStack)
            ? holderStack.Owner : map.Sites.First(s => Same(s.Id, holderId)).Owner;
        // Зелье с модификатором записывается как эффект на юните со сроком хода.
        if (item.Category == ItemCategory.PotionBoost && item.PotionModifierId.Length > 0)
            effects = [.. effects, new SpellEffectRecord(unitId, item.Id.ToUpperInvariant(),
                item.PotionModifierId.ToUpperInvariant(), potionOwner, SpellCast.TurnStop(map.Turn))];
        var stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        var sites = map.Sites.ToList();
        // holderStack is set only when the holder is a stack. Otherwise the item leaves the site's
        // treasury.
        if (holderStack is not null) stacks[holderId] = WithoutItem(holderStack, itemId);
        else
        {
            var index = sites.FindIndex(s => Same(s.Id, holderId));
            sites[index] = sites[index] with { Items = [.. sites[index].Items.Where(i => !Same(i, itemId))] };
        }
        // Оживлённый командир снова ведёт свой отряд.
        MapStack? leaderStack = null;
        // Only a revive potion looks for a stack led by this unit. That stack is compacted and
        // marked as led again.
        if (item.Category == ItemCategory.PotionRevive
            && (leaderStack = stacks.Values.FirstOrDefault(s => Same(s.LeaderId, unitId))) is not null)
            stacks[leaderStack.Id] = Compacted(leaderStack) with { LeaderAlive = true };
        State = State with { Looks = Retold(Looks, With(map, stacks: stacks, units: units, spellEffects: effects, sites: sites), Looks.Stacks) };
        return null;
    }

    // Держатель предметов - отряд или не исчезнувший форт либо башня.
    private bool IsHolder(string holderId)
        => Map.Stacks.ContainsKey(holderId)
            || Map.Sites.Any(s => Same(s.Id, holderId) && (s.Kind is SiteKind.Capital or SiteKind.Village) && !s.Gone);

    /// <summary>
    /// A stack checks its carried items through Equipment. A site must be a live fort or tower that
    /// lists the instance.
    /// </summary>
    public bool Holds(string holderId, string itemId)
        => Map.Stacks.TryGetValue(holderId, out var stack)
            ? Equipment.Carried(stack, itemId)
            : IsHolder(holderId) && ItemsOf(holderId) is { } items && items.Contains(itemId, StringComparer.OrdinalIgnoreCase);

    // Надеть предмет из общей сумки на слот. Возвращает причину отказа или Ok.
    public D2.Rules.Magic.EquipRefusal EquipItem(string stackId, string itemId, int slot)
    {
        var book = RequireBook();
        var refuse = EquipCheck(stackId, itemId, slot);
        if (refuse != D2.Rules.Magic.EquipRefusal.Ok) return refuse;
        var stack = Map.Stacks[stackId];
        var item = ItemOf(itemId);
        // Whether the leader is alive is read from HP above zero, before any unequip.
        var leaderAlive = Map.Units.TryGetValue(stack.LeaderId, out var wearer) && wearer.Hp > 0;
        // Занятый слот сперва освобождается: прежний предмет уходит в сумку.
        if (Equipment.Slots(stack)[slot].Length > 0) UnequipItem(stackId, slot);
        stack = Map.Stacks[stackId];
        var outcome = D2.Rules.Magic.Equipment.Equip(stack, item, itemId, slot, LeaderAbilitiesOf(stack), leaderAlive, book.Rules.Modifiers, has: LeaderEffectsOf(stack));
        ApplyEquip(stack with { Equipment = outcome.Slots }, outcome, true);
        return outcome.Refusal;
    }

    // Причина отказа надевания без его совершения.
    public D2.Rules.Magic.EquipRefusal EquipCheck(string stackId, string itemId, int slot, bool checkEffect = true)
    {
        if (!Map.Stacks.TryGetValue(stackId, out var stack) || ItemOf(itemId) is not { } item)
            return D2.Rules.Magic.EquipRefusal.NotEquippable;
        var leaderAlive = Map.Units.TryGetValue(stack.LeaderId, out var wearer) && wearer.Hp > 0;
        // With checkEffect false no modifier table is passed, so the check leaves out modifier
        // effects.
        return D2.Rules.Magic.Equipment.Check(item, slot, LeaderAbilitiesOf(stack), leaderAlive, checkEffect ? RequireBook().Rules.Modifiers : null, LeaderEffectsOf(stack));
    }

    // Снять предмет со слота в общую сумку.
    public void UnequipItem(string stackId, int slot)
    {
        if (!Map.Stacks.TryGetValue(stackId, out var stack)) return;
        var instance = Equipment.Slots(stack)[slot];
        // An empty slot, or an instance with an unknown type, leaves everything as it was.
        if (instance.Length == 0 || ItemOf(instance) is not { } item) return;
        var outcome = D2.Rules.Magic.Equipment.Unequip(stack, slot, item);
        ApplyEquip(stack with { Equipment = outcome.Slots }, outcome, false);
    }

    // Забрать сокровищницу форта или башни, в которых стоит отряд: всё уходит в сумку отряда.
    public void TakeFortItems(string stackId)
    {
        var map = Map;
        // An empty Inside means the stack is in no site.
        if (!map.Stacks.TryGetValue(stackId, out var stack) || stack.Inside.Length == 0) return;
        var sites = map.Sites.ToList();
        var index = sites.FindIndex(s => Same(s.Id, stack.Inside) && s.Kind is SiteKind.Capital or SiteKind.Village);
        if (index < 0 || sites[index].Items.Count == 0) return;
        var taken = sites[index];
        // The site is emptied. Its items go to the end of the bag, sorted by id ignoring case.
        sites[index] = taken with { Items = [] };
        var stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        stacks[stackId] = stack with { Items = [.. stack.Items, .. taken.Items.Order(StringComparer.OrdinalIgnoreCase)] };
        State = State with { Looks = Retold(Looks, With(map, stacks: stacks, sites: sites), Looks.Stacks) };
    }
}
