using System.Runtime.CompilerServices;
using D2.Data.Battle;
using D2.Data.Play;
using D2.Rules.Magic;
using D2.Rules.Map;
using D2.Rules.Units;

namespace D2.Data.Diagnostics;

/// <summary>
/// Map-wide consistency checks.
///
/// <para>They take a <see cref="GameBook"/> for what only the rules know — how
/// many units a stack holds, how much health a leveled unit has. Without one
/// those checks mean nothing (whose rules?) and are skipped, so the structural
/// ones stay callable on a map alone.</para>
/// </summary>
public static class MapInvariants
{
    private const int Cells = 6;
    private const int RelationMax = 100;

    /// <summary>
    /// Every place units gather — an outside stack or a visited building's
    /// garrison. What the capacity and groups checks both go over.
    /// </summary>
    private static IEnumerable<Group> AllGroups(MapState map, GameBook? book)
    {
        foreach (MapStack s in map.Stacks.Values)
            yield return new(s.Id, s.UnitIds, s.Slots, StackCapacity(map, s, book));
        foreach (MapSite site in map.Sites.Where(s => !s.Gone &&
            s.Kind is SiteKind.Merchant or SiteKind.Village or SiteKind.Ruin))
        {
            // A village's garrison size comes from the rules by its size, with no size
            // counted as 1. Merchants and ruins get the whole grid.
            int max = site.Kind == SiteKind.Village
                ? Fortifications.GarrisonCapacity(site.Size ?? 1)
                : 6;
            yield return new(site.Id, site.Guards, site.GuardSlots, max);
        }
    }

    /// <summary>
    /// Everything wrong with the map. Overcrowding is named only where there is
    /// a <paramref name="before"/> to compare with, and only where it got worse.
    /// </summary>
    public static IReadOnlyList<Violation> Check(MapState map, GameBook? book,
        MapState? before = null)
    {
        ArgumentNullException.ThrowIfNull(map);
        List<Violation> found = [];
        Groups(map, book, found);
        if (before != null)
            Capacity(map, before, book, found);
        Units(map, book, found);
        Stacks(map, found);
        Sites(map, found);
        Players(map, found);
        Items(map, book, found);
        Relations(map, found);
        return found;
    }

    private static void Capacity(MapState map, MapState before, GameBook? book,
        List<Violation> found)
    {
        // Group ids in the earlier map must be unique ignoring case, across stacks and sites
        // alike; a duplicate makes ToDictionary throw.
        var was = AllGroups(before, book).ToDictionary(
            g => g.Id, g => g.Occupied, StringComparer.OrdinalIgnoreCase);
        foreach (Group g in AllGroups(map, book))
        {
            // An overcrowded group whose count <b>grew</b> is reported. One that
            // was already overcrowded and only lost units or swapped them around
            // is left alone.
            //
            // Nothing remembered means the group is new: there is nothing to
            // regress from, so nothing is said.
            if (g.Occupied > g.Capacity && was.TryGetValue(g.Id, out int occupied)
                && g.Occupied > occupied)
                found.Add(new("capacity", g.Id,
                    $"занято клеток {occupied} → {g.Occupied}, вмещает {g.Capacity}; " +
                    $"юниты {string.Join(",", g.UnitIds)}"));
        }
    }

    /// <summary>
    /// How many cells this stack may fill by its commander's leadership, at most
    /// the whole 2×3 grid. Without rules or a leader, the whole grid.
    /// </summary>
    private static int StackCapacity(MapState map, MapStack stack, GameBook? book)
    {
        if (book == null || !map.Units.TryGetValue(stack.LeaderId, out MapUnit? leader))
            return 6;
        // A leader type unknown to the rules gives leadership 0. Modifier ids the rules lack, or a
        // rules set with no modifiers, fall out through OfType.
        int leadership = book.TryGlobal(leader.TypeId, out string? code, out _) &&
            book.Extras.Units.TryGetValue(code, out RulesLoader.UnitExtra? extra) ? extra.Leadership : 0;
        var mods = leader.Modifiers.Select(m => book.Rules.Modifiers?.GetValueOrDefault(m))
            .OfType<Modifier>().ToList();
        // Whatever the rules grant, a stack never holds more than the grid.
        return Math.Min(EffectiveStats.OfStack(mods, 0, 0,
            leadership).Leadership, Cells);
    }

    private static void Groups(MapState map, GameBook? book, List<Violation> found)
    {
        var place = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Group g in AllGroups(map, book))
        {
            var in_group = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string id in g.UnitIds)
            {
                if (!map.Units.ContainsKey(id))
                    found.Add(new("unit_missing", g.Id, "юнита " + id + " нет на карте"));
                // A repeat within one group is reported once per repeat and never claims a place.
                // Across groups, the first group to list a unit keeps it, and each later one is
                // named beside it.
                if (!in_group.Add(id))
                    found.Add(new("unit_shared", id, "дважды в группе " + g.Id));
                else if (place.TryGetValue(id, out string? other))
                    found.Add(new("unit_shared", id, "в группах " + other + " и " + g.Id));
                else
                    place[id] = g.Id;
            }
            Slots(g, found);
        }
        // A unit that a group lists but the map lacks is reported above; this catches the reverse,
        // a map unit no group lists.
        foreach (string id in map.Units.Keys.Where(id => !place.ContainsKey(id)))
            found.Add(new("unit_orphan", id, "юнит ни в одной группе"));
    }

    private static void Slots(Group g, List<Violation> found)
    {
        // A group with neither cells nor units is valid. Cells with no units still go through the
        // checks below.
        if (g.Slots.Count == 0 && g.UnitIds.Count == 0)
            return;               // nothing to place
        // Without exactly six cells, cell numbers and pairs mean nothing, so no further layout
        // checks run for this group.
        if (g.Slots.Count != Cells)
        {
            found.Add(new("slots", g.Id, $"клеток {g.Slots.Count}, а не {Cells}"));
            return;
        }
        // Where each unit stands. A large unit fills both cells of one pair;
        // more cells, or two from different pairs, is a broken layout.
        Dictionary<int, List<int>> at = [];
        for (int cell = 0; cell < Cells; cell++)
        {
            int i = g.Slots[cell];
            if (i < 0)
                continue;
            // Negative entries are free cells. An index past the list is reported and not counted
            // as that unit's cell.
            if (i >= g.UnitIds.Count)
                found.Add(new("slots", g.Id, $"клетка {cell} → индекс {i}, юнитов {g.UnitIds.Count}"));
            else
                (at.TryGetValue(i, out List<int>? cells) ? cells : at[i] = []).Add(cell);
        }
        for (int i = 0; i < g.UnitIds.Count; i++)
        {
            if (!at.TryGetValue(i, out List<int>? cells))
                found.Add(new("slots", g.Id, "юнит " + g.UnitIds[i] + " не стоит ни в одной клетке"));
            else if (cells.Count > 2 || cells.Count == 2 &&
                cells[0] / 2 != cells[1] / 2)
                found.Add(new("slots", g.Id, "юнит " + g.UnitIds[i] + " в клетках " +
                    string.Join(",", cells)));
        }
    }

    private static void Units(MapState map, GameBook? book, List<Violation> found)
    {
        foreach (MapUnit u in map.Units.Values)
        {
            // A negative value is reported even without rules; the upper bound needs the grown
            // type.
            if (u.Hp < 0)
                found.Add(new("hp", u.Id, $"здоровье {u.Hp}"));
            if (book == null || HpMax(u, book) is not { } max)
                continue;
            if (u.Hp > max)
                found.Add(new("hp", u.Id, $"здоровье {u.Hp} больше максимума {max} " +
                    $"({u.TypeId} ур. {u.Level})"));
        }
    }

    /// <summary>
    /// <see cref="GameBook.Grown"/> plus the current modifiers, memoised per book.
    /// The key separates type, level and modifiers so that no two of them run
    /// together.
    /// </summary>
    private static readonly ConditionalWeakTable<GameBook,
        System.Collections.Concurrent.ConcurrentDictionary<string, int?>> HpMaxCache = new();

    private static int? HpMax(MapUnit unit, GameBook book)
    {
        // For example, "T|3|a,b". Modifier order is part of the key, so the same set in another
        // order gets its own entry. A null result is cached as well.
        string key = $"{unit.TypeId}|{unit.Level}|{string.Join(",", unit.Modifiers)}";
        return HpMaxCache.GetOrCreateValue(book).GetOrAdd(key, _ =>
        {
            GrownUnit? grown = book.Grown(unit.TypeId, unit.Level);
            if (grown == null)
                return null;
            var mods = unit.Modifiers.Select(m => book.Rules.Modifiers?.GetValueOrDefault(m))
                .OfType<Modifier>().ToList();
            return EffectiveStats.Of(grown.Type, mods).HitPoints;
        });
    }

    private static void Stacks(MapState map, List<Violation> found)
    {
        // This includes gone sites, so a stack inside a gone site is not reported as pointing at
        // nothing. A repeated site id makes ToDictionary throw.
        Dictionary<string, MapSite> sites = map.Sites.ToDictionary(
            s => s.Id, StringComparer.OrdinalIgnoreCase);
        foreach (MapStack s in map.Stacks.Values)
        {
            if (!map.Players.ContainsKey(s.Owner))
                found.Add(new("owner", s.Id, "хозяин " + s.Owner + " не игрок карты"));
            if (s.UnitIds.Count == 0)
                found.Add(new("stack_empty", s.Id, "в отряде нет юнитов"));
            else if (!s.UnitIds.Contains(s.LeaderId, StringComparer.OrdinalIgnoreCase))
                found.Add(new("leader", s.Id, "лидер " + s.LeaderId + " не в отряде"));
            else if (map.Units.TryGetValue(s.LeaderId, out MapUnit? leader) &&
                leader.Hp > 0 != s.LeaderAlive)
                found.Add(new("leader_alive", s.Id,
                    $"признак «лидер жив» {s.LeaderAlive}, а у лидера {s.LeaderId} здоровье {leader.Hp}"));
            // Off-map coordinates make the plan and building checks meaningless, so the rest is
            // skipped for this stack.
            if (!map.Contains(s.X, s.Y))
            {
                found.Add(new("off_map", s.Id, $"клетка ({s.X},{s.Y}) вне карты {map.Size}x{map.Size}"));
                continue;
            }
            // The tile and the group are one relation written twice.
            if (!map.Plan.TryGetValue((s.X, s.Y), out IReadOnlyList<string>? at) ||
                !at.Contains(s.Id, StringComparer.OrdinalIgnoreCase))
                found.Add(new("plan", s.Id, $"нет в плане клетки ({s.X},{s.Y})" +
                    (s.Inside.Length > 0 ? " внутри " + s.Inside : "")));
            if (s.Inside.Length == 0)
                continue;
            if (!sites.TryGetValue(s.Inside, out MapSite? site))
                found.Add(new("inside", s.Id, "внутри " + s.Inside + ", а такого объекта нет"));
            else if (site.Kind is SiteKind.Merchant or SiteKind.Village &&
                !site.StackId.Equals(s.Id, StringComparison.OrdinalIgnoreCase))
                found.Add(new("inside", s.Id, "внутри " + site.Id +
                    ", а визитёр там " + (site.StackId.Length > 0 ? site.StackId : "-")));
        }
        // And the other direction: what the plan says is somewhere, and isn't.
        foreach (((int x, int y), IReadOnlyList<string> who) in map.Plan)
            foreach (string id in who.Where(IsStackId))
            {
                if (!map.Stacks.TryGetValue(id, out MapStack? s))
                    found.Add(new("plan", id, $"в плане клетки ({x},{y}), а отряда нет"));
                else if (s.X != x || s.Y != y)
                    found.Add(new("plan", id, $"в плане клетки ({x},{y}), а стоит в ({s.X},{s.Y})"));
            }
    }

    /// <summary>
    /// A plan entry counts as a stack only if characters 4 and 5 are "KC", in any case. Ids shorter
    /// than six characters never count, and every other entry on a tile is left out of the reverse
    /// check.
    /// </summary>
    private static bool IsStackId(string id) => id.Length >= 6 &&
        id.AsSpan(4, 2).Equals("KC", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A visited building and its visitor point at each other; each pointer is
    /// checked against the other, and an owner must be a player of the map.
    /// </summary>
    private static void Sites(MapState map, List<Violation> found)
    {
        foreach (MapSite s in map.Sites.Where(s => !s.Gone))
        {
            // An empty owner means unowned and is not checked.
            if (s.Owner.Length > 0 && !map.Players.ContainsKey(s.Owner))
                found.Add(new("owner", s.Id, "хозяин " + s.Owner + " не игрок карты"));
            if (s.StackId.Length == 0)
                continue;
            if (!map.Stacks.TryGetValue(s.StackId, out MapStack? v))
                found.Add(new("inside", s.Id, "визитёр " + s.StackId + ", а отряда нет"));
            else if (!v.Inside.Equals(s.Id, StringComparison.OrdinalIgnoreCase))
                found.Add(new("inside", s.Id, "визитёр " + v.Id + ", а он " +
                    (v.Inside.Length > 0 ? "внутри " + v.Inside : "на карте")));
        }
    }

    /// <summary>
    /// Every player's treasury and spell treasury, gold and each mana, must lie
    /// within [0, 9999].
    /// </summary>
    private static void Players(MapState map, List<Violation> found)
    {
        foreach (MapPlayer p in map.Players.Values)
        {
            BankRange(p.Id, "казна", p.Bank, found);
            BankRange(p.Id, "казна магии", p.SpellBank, found);
        }
    }

    private static void BankRange(string id, string what, Bank bank, List<Violation> found)
    {
        long[] banks = [bank.Gold, bank.Infernal, bank.Life, bank.Death, bank.Runic, bank.Grove];
        // For example, gold 100 with all mana 0 reads "100:0:0:0:0:0"; any one value outside the
        // range reports the whole treasury.
        if (banks.Any(v => v is < 0 or > 9999))
            found.Add(new("bank", id, $"{what} {string.Join(":", banks)} вне [0, {9999}]"));
    }

    private static void Items(MapState map, GameBook? book, List<Violation> found)
    {
        void Owned(string owner, string item)
        {
            if (!map.ItemTypes.TryGetValue(item, out string? type))
                found.Add(new("item", item, "у " + owner + ": экземпляра нет в списке предметов"));
            else if (book is { Items.Count: > 0 } && !book.Items.ContainsKey(type))
                found.Add(new("item", item, $"у {owner}: тип {type} не в правилах"));
        }
        // Inventories first, then what they wear.
        foreach (MapStack s in map.Stacks.Values)
        {
            foreach (string item in s.Items)
                Owned(s.Id, item);
            // Empty strings are free equipment slots. Worn items are not checked for their type
            // here; they must appear in the same stack's inventory.
            foreach (string item in s.Equipment.Where(e => e.Length > 0))
                if (!s.Items.Contains(item, StringComparer.OrdinalIgnoreCase))
                    found.Add(new("item", item, "снаряжение " + s.Id + " не в его инвентаре"));
        }
        foreach (MapSite s in map.Sites.Where(s => !s.Gone))
        {
            foreach (string item in s.Items)
                Owned(s.Id, item);
            // A ruin's item is checked as a type and not as an owned instance.
            if (s.Kind == SiteKind.Ruin && s.ItemId.Length > 0)
                RuinItem(s, book, found);
        }
        foreach ((string item, int charges) in map.TalismanCharges)
        {
            if (charges < 0)
                found.Add(new("talisman", item, $"зарядов {charges}"));
            // Only an item known to the rules as something other than a
            // talisman is reported for carrying charges.
            if (map.ItemTypes.TryGetValue(item, out string? type) &&
                book?.Items.GetValueOrDefault(type) is { } it &&
                it.Category != ItemCategory.Talisman)
                found.Add(new("talisman", item, $"заряды у {type} ({it.Category}), а не у талисмана"));
        }
    }

    /// <summary>
    /// The item of a ruin is a <b>catalogue type</b> (<c>G000IG…</c>), not a
    /// save-file instance id.
    /// </summary>
    private static void RuinItem(MapSite site, GameBook? book, List<Violation> found)
    {
        if (!IsTypeId(site.ItemId))
            found.Add(new("item", site.ItemId, "у руины " + site.Id +
                ": экземпляр вместо типа предмета (G000IG…)"));
        else if (book is { Items.Count: > 0 } && !book.Items.ContainsKey(site.ItemId))
            found.Add(new("item", site.ItemId, "у руины " + site.Id + ": тип не в правилах"));
    }

    /// <summary>
    /// Any id starting with "G", in any case, is taken as a catalogue type; anything else is taken
    /// as an instance.
    /// </summary>
    private static bool IsTypeId(string id) =>
        id.StartsWith("G", StringComparison.OrdinalIgnoreCase);

    private static void Relations(MapState map, List<Violation> found)
    {
        foreach (Relation r in map.Relations)
            if (r.Current > RelationMax || r.Previous > RelationMax)
                found.Add(new("relation", $"{r.Race1}-{r.Race2}",
                    $"отношение {r.Current} (прошлое {r.Previous}) вне 0…{RelationMax}"));
    }

    /// <summary>One place units gather — an outside stack or a building's garrison.</summary>
    /// <param name="Id">The stack or site; what a violation names.</param>
    /// <param name="UnitIds">In inventory order.</param>
    /// <param name="Slots">2×3 over the <i>list</i>, -1 free.</param>
    private sealed record Group(string Id, IReadOnlyList<string> UnitIds,
        IReadOnlyList<int> Slots, int Capacity)
    {
        /// <summary>
        /// How many units stand here — the number the capacity is set against.
        /// Counted over the cells, not the list: a unit the layout lost is
        /// nowhere, and reporting it is the slots check's business.
        /// </summary>
        public int Occupied => Slots.Count(c => c >= 0);
    }
}
