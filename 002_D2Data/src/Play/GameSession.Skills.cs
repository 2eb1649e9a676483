/*
 * Moves a stack's carried items to another stack or to the fort it stands in. It keeps unit
 * modifiers in step with equipped items, trims and compacts equipment lists, and offers and
 * applies skill picks for a stack's lord. Every public change follows one path: read Map, copy the
 * affected dictionaries with case-insensitive keys, replace entries with record copies, then
 * assign State with Looks rebuilt by Retold on the new map. Item hand-overs call UnequipItem slot
 * by slot before touching the item lists. The skill methods let the rules layer build and check
 * the menu before any unit changes.
 */
using D2.Data.Map;
using D2.Rules.Magic;
using D2.Rules.Map;
using D2.Rules.Units;

namespace D2.Data.Play;

public sealed partial class GameSession
{
    /// <summary>Hand every item a stack carries to the fort it stands in; equipped items
    /// are taken off first.</summary>
    public void GiveFortItems(string stackId)
    {
        // Nothing happens when the stack is unknown, stands in no site (empty Inside), or carries
        // nothing.
        if (!Map.Stacks.TryGetValue(stackId, out var stack) || stack.Inside.Length == 0 || stack.Items.Count == 0) return;
        // Only a Capital or Village site takes the items; any other site kind, or no matching
        // site, leaves the stack untouched.
        if (!Map.Sites.Any(s => Same(s.Id, stack.Inside) && s.Kind is SiteKind.Capital or SiteKind.Village)) return;

        // The items are copied into a list before unequipping, because the loop below replaces the
        // map they were read from; sorting fixes both the unequip order and the order they are
        // appended in.
        var items = stack.Items.Order(StringComparer.OrdinalIgnoreCase).ToList();
        // Slots are read again from Map on every test, so each UnequipItem call is seen by the
        // next check; seven is the slot count this code works with.
        foreach (var item in items)
            for (var slot = 0; slot < 7; slot++)
                if (Same(Equipment.Slots(Map.Stacks[stackId])[slot], item)) UnequipItem(stackId, slot);

        // Map and the stack are read again after unequipping, so the copy starts from the state
        // those calls left.
        var map = Map;
        stack = map.Stacks[stackId];
        var stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        stacks[stackId] = stack with { Items = [] };
        // The items are appended after whatever the site already holds.
        var sites = map.Sites.Select(s => Same(s.Id, stack.Inside) ? s with { Items = [.. s.Items, .. items] } : s).ToList();
        State = State with { Looks = Retold(Looks, map with { Stacks = stacks, Sites = sites }, Looks.Stacks) };
    }

    /// <summary>Hand every item one stack carries to another; equipped items are taken off first.</summary>
    public void GiveItems(string fromStackId, string toStackId)
    {
        // An unknown source or target, or a source with no items, makes this a no-op.
        if (!Map.Stacks.TryGetValue(fromStackId, out var from) || !Map.Stacks.ContainsKey(toStackId) || from.Items.Count == 0) return;

        var items = from.Items.Order(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var item in items)
            for (var slot = 0; slot < 7; slot++)
                if (Same(Equipment.Slots(Map.Stacks[fromStackId])[slot], item)) UnequipItem(fromStackId, slot);

        var map = Map;
        var stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        // Clearing comes before appending, so if both ids are the same the items are emptied and
        // then appended back, and nothing is lost.
        stacks[fromStackId] = stacks[fromStackId] with { Items = [] };
        stacks[toStackId] = stacks[toStackId] with { Items = [.. stacks[toStackId].Items, .. items] };
        State = State with { Looks = Retold(Looks, map with { Stacks = stacks }, Looks.Stacks) };
    }

    // Items carried (or dropped) in the realm change what units do, so the modifiers of every
    // unit involved are rebuilt -- here units joining and leaving a stack.
    private Dictionary<string, MapUnit>? EquipOnMembership(
        IReadOnlyDictionary<string, MapUnit> allUnits,
        MapStack stack,
        IReadOnlyList<string> nowUnits)
    {
        // Only filled equipment slots count; ids that ItemOf does not resolve to an Item are
        // dropped, as are items that are not equippable. With none left, no unit needs a change
        // and null is returned.
        var items = Equipment.Slots(stack).Where(slot => slot.Length > 0).Select(ItemOf).OfType<Item>()
                             .Where(Equipment.Equippable).ToList();
        if (items.Count == 0) return null;

        // These are case-insensitive set differences against the current member list: current
        // [A,B] and now [b,C] give arrived [C] and left [A].
        var arrived = nowUnits.Except(stack.UnitIds, StringComparer.OrdinalIgnoreCase).ToList();
        var left = stack.UnitIds.Except(nowUnits, StringComparer.OrdinalIgnoreCase).ToList();
        if (arrived.Count + left.Count == 0) return null;

        var units = allUnits.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        var changed = false;

        // Arrivals are handled before leavers, and a unit id missing from the table is skipped.
        foreach (var (unitId, gained) in arrived.Select(id => (id, true))
                     .Concat(left.Select(id => (id, false))))
        {
            if (!units.TryGetValue(unitId, out var unit)) continue;
            var modifiers = unit.Modifiers.ToList();
            // A banner reaches the whole stack; any other item only the leader.
            foreach (var item in items.Where(item => item.Category == ItemCategory.Banner || Same(unitId, stack.LeaderId)))
            {
                // Each gain appends one upper-cased copy and each loss removes only the first
                // matching copy, so two sources of the same modifier build up and unwind one at a
                // time.
                if (gained) modifiers.Add(item.EquipModifierId.ToUpperInvariant());
                else
                {
                    var at = modifiers.FindIndex(m => string.Equals(m, item.EquipModifierId, StringComparison.OrdinalIgnoreCase));
                    if (at >= 0) modifiers.RemoveAt(at);
                }
            }
            // A unit whose list came out identical is not rewritten; with only non-banner items
            // and no leader moving, changed stays false.
            if (modifiers.Count == unit.Modifiers.Count && modifiers.SequenceEqual(unit.Modifiers)) continue;

            units[unitId] = unit with { Modifiers = modifiers };
            changed = true;
        }
        // Null tells the caller that no unit changed; otherwise the whole copied unit table is
        // returned.
        return changed ? units : null;
    }

    private void ApplyEquip(MapStack stack, EquipOutcome outcome, bool add)
    {
        var map = Map;
        var units = map.Units.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        // An empty ModifierId leaves every unit as it is, but the stack is still replaced below.
        if (outcome.ModifierId.Length > 0)
            foreach (var unitId in outcome.Bearers)
            {
                if (!units.TryGetValue(unitId, out var unit)) continue;
                var modifiers = unit.Modifiers.ToList();
                // Adding appends even when the modifier is already present, and removing drops
                // only one match, so paired add and remove calls stay balanced.
                if (add) modifiers.Add(outcome.ModifierId.ToUpperInvariant());
                else
                {
                    var at = modifiers.FindIndex(m => Same(m, outcome.ModifierId));
                    if (at >= 0) modifiers.RemoveAt(at);
                }
                units[unitId] = unit with { Modifiers = modifiers };
            }

        var stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        // The passed stack replaces the stored one under its id, so the caller must pass the
        // already edited stack.
        stacks[stack.Id] = stack;
        var now = map with { Units = units, Stacks = stacks };
        State = State with { Looks = Retold(Looks, now, Looks.Stacks) };
    }

    /// <summary>
    /// Every copy of the item leaves Items, while matching equipment slots become empty strings, so
    /// slot positions and slot count are kept.
    /// </summary>
    private static MapStack WithoutItem(MapStack stack, string itemId) => stack with
    {
        Items = new List<string>(stack.Items.Where(i => !Same(i, itemId))),
        Equipment = new List<string>(stack.Equipment.Select(i => Same(i, itemId) ? "" : i)),
    };

    // With the third slot empty and the fourth filled, the fourth item moves up into the third.
    private static MapStack Compacted(MapStack stack)
    {
        // Only a seven-slot list with index 2 empty and index 3 filled changes: [a,b,,d,e,f,g]
        // becomes [a,b,d,,e,f,g]. Any other shape is returned as given.
        if (stack.Equipment.Count != 7 || stack.Equipment[2].Length > 0 || stack.Equipment[3].Length == 0)
            return stack;

        var equipment = stack.Equipment.ToList();
        (equipment[2], equipment[3]) = (equipment[3], "");
        return stack with { Equipment = equipment };
    }

    // ------------------------------------------------------ skill training
    // The rules decide the menu of choices; the session carries the touched unit to the client.

    /// <summary>The skills this stack's lord can pick now (<see cref="LeaderUpgrades.Available"/>).</summary>
    public IReadOnlyList<LeaderUpgrade> SkillOffer(string stackId)
    {
        var book = RequireBook();
        var map = Map;
        // An unknown stack, a dead leader, no upgrades left, or a missing leader unit or owner
        // yields an empty menu.
        if (!map.Stacks.TryGetValue(stackId, out var stack) || !stack.LeaderAlive
            || stack.UpgradeCount <= 0 || !map.Units.TryGetValue(stack.LeaderId, out var leader)
            || !map.Players.TryGetValue(stack.Owner, out var player))
            return [];
        // The menu depends on the owner's lord id, the leader's level, the skills already taken
        // and the innate abilities of the leader's type.
        return LeaderUpgrades.Available(book.LeaderUpgrades, player.LordId, leader.Level,
            Taken(book, leader), D2.Rules.Units.LeaderAbilities.Innate(leader.TypeId, book.InnateAbilities), book.Rules.Modifiers);
    }

    /// <summary>Pick a skill for this stack's lord. The lord gains the skill's modifier; a
    /// Hit Points skill rebuilds the lord's hit points (<see cref="HpMax"/>), a movement skill
    /// the stack's allowance, and a perception skill reveals the land around the stack.</summary>
    public SkillRefusal ChooseSkill(string stackId, string modifId)
    {
        var book = RequireBook();
        var map = Map;
        // Unlike SkillOffer, this method does not check the upgrade count itself;
        // SkillChoice.ByPlayer does, and its refusal is returned unchanged.
        if (!map.Stacks.TryGetValue(stackId, out var stack) || !stack.LeaderAlive
            || !map.Units.TryGetValue(stack.LeaderId, out var leader) || !map.Players.TryGetValue(stack.Owner, out var player))
            return SkillRefusal.NotAvailable;

        var pick = SkillChoice.ByPlayer(book.LeaderUpgrades, player.LordId, leader.Level, stack.UpgradeCount,
            Taken(book, leader), modifId, book.Vars.LeaderMaxAbilities,
            D2.Rules.Units.LeaderAbilities.Innate(leader.TypeId, book.InnateAbilities),
            book.Rules.Modifiers);
        if (pick.Refusal != SkillRefusal.None) return pick.Refusal;

        // The id is upper-cased before it is stored and looked up, the same form EquipOnMembership
        // and ApplyEquip add.
        var gained = pick.Upgrade.ModifId.ToUpperInvariant();
        var units = map.Units.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        var changed = leader with { Modifiers = [.. leader.Modifiers, gained] };
        // A modifier missing from the rules, or no modifier table at all, gives no elements, so
        // none of the follow-up rebuilds run.
        var elements = book.Rules.Modifiers?.GetValueOrDefault(gained)?.Elements ?? Array.Empty<ModifierElement>();
        // Hit points become HpMax of the leader that already holds the new skill; when HpMax gives
        // null, the old value stays.
        if (elements.Any(e => e.Type == ModifierElementType.Hp)
            && HpMax(changed, book) is { } rebuilt)
            changed = changed with { Hp = rebuilt };
        units[leader.Id] = changed;

        var stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        // UpgradeCount takes the pending count computed by the rules rather than a local
        // decrement.
        var updated = stack with { UpgradeCount = pick.Pending };
        if (elements.Any(e => e.Type == ModifierElementType.MoveAllowance))
            updated = updated with { Move = Allowance(map with { Units = units }, updated) };
        stacks[stack.Id] = updated;

        var now = map with { Units = units, Stacks = stacks };
        if (elements.Any(e => e.Type == ModifierElementType.ScoutingRange))
            RevealAround(now, updated, updated.X, updated.Y);
        State = State with { Looks = Retold(Looks, now, Looks.Stacks) };
        return SkillRefusal.None;
    }

    /// <summary>Skill ids the lord already has, among the rules' leader skill modifiers.</summary>
    private static IReadOnlyList<string> Taken(GameBook book, MapUnit leader)
    {
        var skillIds = book.Rules.LeaderUpgradeModifiers;
        // With no leader-skill table, nothing counts as taken; duplicates in the leader's list are
        // kept.
        return leader.Modifiers.Where(id => skillIds?.Contains(id) ?? false).ToArray();
    }
}
