using D2.Data.Game;
using D2.Data.Leaders;
using D2.Data.Map;
using D2.Data.Menu;
using D2.Rules.Battle;
using D2.Rules.Magic;
using D2.Rules.Map;
using D2.Rules.Units;

namespace D2.Data.Play;

/// <summary>Builds the opening state of a new game from a scenario and the lobby's setup: the seats,
/// the starting banks, the capitals' leaders, an imported leader or a carried-over hero, and the
/// free buildings.</summary>
public static class NewGame
{
    const int EquipmentSlots = 7;
    const int GroupCells = 6;
    const long LobbyMax = 2000;
    const int Guild = 0, MagicTower = 2;

    /// <summary>Starts the scenario and attaches its events; with a rules book the opening events
    /// are run at once.</summary>
    public static GameState Start(ScenarioData scenario, NewGameSetup setup, GameCatalog catalog,
        GameBook? book = null, Random? random = null)
    {
        ArgumentNullException.ThrowIfNull(scenario);
        // Without a rules book the state is returned with its events attached but not yet run.
        GameState state = WithEvents(Start(scenario.Looks, setup, catalog, book, random), scenario);
        if (book is null) return state;
        GameSession session = new(state, MapArtData.Empty, book);
        session.RunEvents(session.ActiveHuman, "", null, null);
        return session.Snapshot();
    }

    /// <summary>Starts the scenario for play on screen: its events attached, the random generators
    /// reseeded when asked, and the opening events run in a live session.</summary>
    public static GameSession Begin(ScenarioData scenario, NewGameSetup setup, GameCatalog catalog,
        GameBook book, MapArtData art, Random? random = null, uint? reseed = null)
    {
        ArgumentNullException.ThrowIfNull(scenario);
        GameState state = WithEvents(Start(scenario.Looks, setup, catalog, book, random), scenario);
        // The reseed comes after the events are attached and before the opening events draw any
        // numbers.
        if (reseed is { } seed) state = RandomReseed.Reseeded(state, seed, true);
        GameSession session = new(state, art, book) { EventBattlesOnScreen = true };
        session.RunEvents(session.ActiveHuman, "", null, null);
        return session;
    }

    /// <summary>
    /// The progress is built from the same events, so the two always match at the start.
    /// </summary>
    static GameState WithEvents(GameState state, ScenarioData scenario) =>
        state with { Events = scenario.Events, EventProgress = EventProgress.From(scenario.Events) };

    /// <summary>The seats are matched to the scenario's players by race, every player gets the
    /// lobby's gold and mana, the humans are sorted by id and the map is retold. With a rules book
    /// each playable player's capital leader, imported leader or carried-over hero and free
    /// building are laid out, a lone human's bank is scaled by the difficulty, and the first day
    /// begins.</summary>
    public static GameState Start(MapLooks scenario, NewGameSetup setup, GameCatalog catalog,
        GameBook? book = null, Random? random = null)
    {
        ArgumentNullException.ThrowIfNull(scenario);
        ArgumentNullException.ThrowIfNull(setup);
        ArgumentNullException.ThrowIfNull(catalog);
        MapState map = scenario.Map;

        // An empty hotseat list is what every caller that knows only a race and a lord has always
        // passed: it becomes the one seat the screen used to be.
        IReadOnlyList<HotseatSeat> seats = setup.Hotseat.Count > 0 ? setup.Hotseat
            : [new HotseatSeat(setup.Race, setup.LordName ?? "", setup.Face, setup.LordCategory,
                setup.ImportedLeader)];

        // Keyed by the player it belongs to: a seat is taken by who plays it.
        Dictionary<string, (string Lord, HotseatSeat Seat)> chosen = new(StringComparer.OrdinalIgnoreCase);
        foreach (HotseatSeat seat in seats)
        {
            var race = catalog.Race(seat.Race);
            // Seats are matched to the first player of their race, and a seat whose race or lord
            // category the scenario lacks stops the whole start.
            MapPlayer owner = map.Players.Values.FirstOrDefault(
                p => p.RaceId.Equals(race.Id, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"в сценарии нет игрока расы {race.Id}");
            LordInfo lord = race.Lords.FirstOrDefault(l => l.Category == seat.LordCategory)
                ?? throw new InvalidOperationException(
                    $"у расы {race.Id} нет лорда типа {seat.LordCategory}");
            // Two seats of the same race land on the same player, and the later seat overwrites
            // the earlier one.
            chosen[owner.Id] = (lord.Id.ToUpperInvariant(), seat);
        }

        // The lobby's gold and mana, capped at 2000 each, are added once to every player's bank.
        long start = Math.Clamp((long)setup.StartGold, 0, LobbyMax);
        long mana = Math.Clamp((long)setup.StartMana, 0, LobbyMax);
        // The gold and all five manas get the lobby's amounts. With both at zero no bank is
        // touched, so no bank is clamped either.
        Bank? cash = start > 0 || mana > 0 ? new Bank(start, mana, mana, mana, mana, mana) : null;

        Dictionary<string, MapPlayer> players = map.Players.ToDictionary(p => p.Key,
            p =>
            {
                // Clamped after adding, so the lobby's amounts can't carry a bank past the
                // economy's bounds.
                MapPlayer funded = cash == null ? p.Value
                    : GameSession.WithBank(p.Value, Economy.Clamp(p.Value.Bank + cash));
                return chosen.TryGetValue(funded.Id, out var choice)
                    ? With(funded, true, choice.Lord,
                        string.IsNullOrWhiteSpace(choice.Seat.Name) ? funded.Name : choice.Seat.Name.Trim(),
                        choice.Seat.Face)
                    : With(funded, false);
            }, StringComparer.OrdinalIgnoreCase);

        // The humans in ordinal order of their ids; the first of them is active when the day begins.
        List<string> humans = players.Values.Where(p => p.IsHuman).Select(p => p.Id)
            .Order(StringComparer.Ordinal).ToList();

        // A missing or lower suggested level still grows leaders to at least level 1.
        int level = Math.Max(1, setup.Scenario?.SuggestedLevel ?? 1);
        // The game's difficulty is written only when the map has limits.
        MapState started = GameSession.With(map, null, null, players, null, null, 1,
            map.Limits is { } lim ? lim with { DifficultyGame = setup.Difficulty } : null,
            null, null, null, null, null, null, null, null, null, null);
        MapLooks retold = GameSession.Retold(scenario, started, scenario.Stacks);
        GameInfo info = new(setup.Scenario?.Id ?? "", setup.Scenario?.Name ?? "", humans,
            setup.Difficulty, level, "") { Campaign = setup.Campaign };

        if (book is null) return new GameState(info, retold);

        // Only the players whose race is playable get a leader, an import and a free building.
        List<MapPlayer> order = [.. GameSession.DayOrder(started, humans, book)
            .Select(id => players[id]).Where(p => book.Economy.Races.TryGetValue(
                p.RaceId, out var race) && race.Playable)];
        foreach (MapPlayer player in order)
        {
            // Only a human's leader draws a name, and without a given generator it uses an
            // unseeded one, so names then differ between runs.
            retold = StartLeader(retold, player, book, level, player.IsHuman ? random ?? new Random() : null);
            (string Lord, HotseatSeat Seat) choice;
            // An imported leader is used only when his race is the seat's race.
            if (chosen.TryGetValue(player.Id, out choice) && choice.Seat.Leader is { } leader
                && leader.Race == choice.Seat.Race)
                retold = ImportLeader(retold, player.Id, leader, book);
            if (player.IsHuman && setup.Carry is { } carry)
                retold = Carry(retold, player.Id, carry, book);
            retold = FreeBuilding(retold, player.Id, book);
        }

        // Only a lone human's bank is scaled by the difficulty.
        if (humans.Count == 1) retold = HumanBank(retold, humans[0], book, setup.Difficulty);
        // humans always has at least one entry here: there is always one seat or more, and each
        // seat either made its player human or threw.
        GameSession session = new(new GameState(info, retold) { ActiveHuman = humans[0] }, MapArtData.Empty, book);
        session.Crt.Next();
        // Fog is reset only for the playable players, the ones that were laid out above.
        foreach (MapPlayer player in order) session.ResetFog(player.Id);
        session.BeginFirstDay(humans[0]);
        return session.SnapshotWithoutSummaries();
    }

    /// <summary>The lone unit in the player's capital stack is replaced by the race leader of the
    /// lord's category, grown to the level; a human's leader gets a fresh name from the race's list,
    /// anyone else keeps the stack's name.</summary>
    static MapLooks StartLeader(MapLooks looks, MapPlayer player, GameBook book, int level, Random? random)
    {
        MapState map = looks.Map;
        // Only a capital holding a stack of exactly one known unit gets a leader.
        if (map.Sites.FirstOrDefault(s => s.Kind == SiteKind.Capital
                && s.Owner.Equals(player.Id, StringComparison.OrdinalIgnoreCase)) is not { } capital
            || capital.StackId.Length == 0 || !map.Stacks.TryGetValue(capital.StackId, out MapStack? stack)
            || stack.UnitIds.Count != 1 || !map.Units.TryGetValue(stack.UnitIds[0], out MapUnit? spare))
            return looks;

        // Categories 1 and 2 keep their own leader category, and every other category, 0 included,
        // takes the leaders of category 3.
        int leaderCategory = book.LordCategory(player.LordId) switch
        {
            1 => 1,
            2 => 2,
            _ => 3
        };
        string? type = book.RaceLeaders.GetValueOrDefault(player.RaceId)?
            .FirstOrDefault(t => book.LeaderCategoryOf(t) == leaderCategory);
        // Without a leader of that category, or one that can't be grown to the level, the capital
        // is left as it was.
        if (type is null || book.Grown(type, level) is not { } grown) return looks;

        IReadOnlyDictionary<string, int> ids = map.IdNext;
        string newLeader = GameSession.NewId(ref ids, map.Units.Keys, stack.Id, "UN");
        // A computer player, or a race with no names, keeps the name the stack already had, or an
        // empty one.
        string name = random is not null && book.LeaderNames.GetValueOrDefault(player.RaceId) is { Count: > 0 } names
            ? FreshName(names, looks, random)
            : looks.Stacks.FirstOrDefault(s => s.Id.Equals(stack.Id, StringComparison.OrdinalIgnoreCase))?.LeaderName ?? "";
        Dictionary<string, MapUnit> units = map.Units.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        units.Remove(spare.Id);
        units[newLeader] = new MapUnit { Id = newLeader, TypeId = type.ToUpperInvariant(),
            Level = grown.Level, Hp = grown.Type.HitPoints };

        // Level 1 gives 0 and keeps the stack's own count. Level 4 with a maximum of 3 gives 2.
        int unlocked = Math.Min(level, book.Vars.LeaderMaxAbilities) - 1;
        Dictionary<string, MapStack> stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Value,
            StringComparer.OrdinalIgnoreCase);
        stacks[stack.Id] = stack with { LeaderId = newLeader, LeaderAlive = true,
            UnitIds = [newLeader], UpgradeCount = unlocked > 0 ? unlocked : stack.UpgradeCount, CreationLevel = level };

        List<StackLook> stored = [.. looks.Stacks.Select(s => s.Id.Equals(stack.Id, StringComparison.OrdinalIgnoreCase)
            ? s with { LeaderType = type.ToUpperInvariant(), LeaderAlive = true, AnyAlive = true, LeaderName = name } : s)];
        MapState laid = GameSession.With(map, stacks, units, null, null, null, null, null, null,
            null, null, null, null, null, null, null, null, ids);
        return GameSession.Retold(looks, laid, stored);
    }

    /// <summary>The saved leader takes the capital's stack: a stack is made inside when there is
    /// none, otherwise the stack is fitted to his leadership; then his type, level, experience,
    /// modifiers and equipment are written.</summary>
    internal static MapLooks ImportLeader(MapLooks looks, string playerId, ExportedLeader leader, GameBook book)
    {
        MapState map = looks.Map;
        MapSite? capital = map.Sites.FirstOrDefault(s => s.Kind == SiteKind.Capital
            && s.Owner.Equals(playerId, StringComparison.OrdinalIgnoreCase));
        if (capital is null) return looks;
        GrownUnit? grown = book.Grown(leader.UnitType, Math.Max(1, leader.Level));
        if (grown is null) return looks;

        string type = leader.UnitType.ToUpperInvariant();
        // Either branch replaces looks, so map has to be read again below.
        if (capital.StackId.Length == 0 || !map.Stacks.ContainsKey(capital.StackId))
            looks = StackInside(looks, capital, type, grown.Type, book);
        else looks = FitToLeadership(looks, capital, leader.Leadership);
        map = looks.Map;
        // The site is looked up again because StackInside gives it a new stack id.
        MapStack stack = map.Stacks[map.Sites.First(s => s.Id == capital.Id).StackId];

        Dictionary<string, MapUnit> units = map.Units.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        units[stack.LeaderId] = new MapUnit { Id = stack.LeaderId, TypeId = type, Level = grown.Level,
            Hp = grown.Type.HitPoints, Xp = leader.Xp, Modifiers = [.. leader.Modifiers.Select(m => m.ToUpperInvariant())] };

        Dictionary<string, string> items = map.ItemTypes.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        Dictionary<string, int> charges = map.TalismanCharges.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        // A stack without equipment gets seven empty slots for the items to go into.
        List<string> equipment = stack.Equipment.Count > 0 ? [.. stack.Equipment]
            : [.. Enumerable.Repeat("", EquipmentSlots)];
        IReadOnlyDictionary<string, int> ids = map.IdNext;
        foreach (LeaderItem item in leader.Equipment.Where(i => i.ItemType.Length > 0
            && i.Slot >= 0 && i.Slot < equipment.Count && book.Items.ContainsKey(i.ItemType.ToUpperInvariant())))
        {
            // Items outside the slots or of a type the rules don't know are skipped without taking
            // an id.
            string id = GameSession.NewId(ref ids, items.Keys, stack.Id, "IM");
            items[id] = item.ItemType.ToUpperInvariant();
            if (item.Charges > 0) charges[id] = item.Charges;
            equipment[item.Slot] = id;
        }

        Dictionary<string, MapStack> stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        stacks[stack.Id] = stack with { LeaderAlive = true, Equipment = [.. equipment],
            BattlesWon = leader.BattlesWon, UpgradeCount = leader.UpgradeCount, CreationLevel = 1 };
        MapState laid = GameSession.With(map, stacks, units, null, null, null, null, null, null, items,
            null, null, charges, null, null, null, null, ids);

        List<StackLook> stored = looks.Stacks.Select(s => s.Id.Equals(stack.Id, StringComparison.OrdinalIgnoreCase)
            ? s with { LeaderType = type, LeaderAlive = true, AnyAlive = true, LeaderName = leader.Name.Trim() } : s).ToList();
        return GameSession.Retold(looks, laid, stored);
    }

    /// <summary>Up to five carried-over items known to the rules are put in the capital, a talisman
    /// with its full charges; then the carried hero, when his type can be grown, leads the capital's
    /// stack, made inside when there is none.</summary>
    internal static MapLooks Carry(MapLooks looks, string playerId, CarryOver carry, GameBook book)
    {
        MapState map = looks.Map;
        if (map.Sites.FirstOrDefault(s => s.Kind == SiteKind.Capital
            && s.Owner.Equals(playerId, StringComparison.OrdinalIgnoreCase)) is not { } capital) return looks;

        Dictionary<string, string> items = map.ItemTypes.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        Dictionary<string, int> charges = map.TalismanCharges.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        List<string> stored = [.. capital.Items];
        IReadOnlyDictionary<string, int> ids = map.IdNext;
        // Unknown types are filtered out before Take(5), so they don't use up the five places.
        foreach (string type in carry.ItemTypes.Where(t => book.Items.ContainsKey(t.ToUpperInvariant())).Take(5))
        {
            string id = GameSession.NewId(ref ids, items.Keys, capital.Id, "IM");
            items[id] = type.ToUpperInvariant();
            if (book.Items[type.ToUpperInvariant()].Category == ItemCategory.Talisman)
                charges[id] = book.Vars.TalismanCharges;
            stored.Add(id);
        }
        List<MapSite> sites = [.. map.Sites.Select(s => s.Id == capital.Id ? s with { Items = stored } : s)];
        looks = GameSession.Retold(looks, GameSession.With(map, null, null, null, null, null, null, null, sites, items,
            null, null, charges, null, null, null, null, ids), looks.Stacks);

        // The items stay in the capital even when there is no hero or his type can't be grown.
        if (carry.Hero is not { } hero || book.Grown(hero.TypeId, Math.Max(1, hero.Level)) is not { } grown) return looks;

        map = looks.Map;
        MapSite home = map.Sites.First(s => s.Id == capital.Id);
        if (home.StackId.Length == 0 || !map.Stacks.ContainsKey(home.StackId))
        {
            looks = StackInside(looks, home, hero.TypeId.ToUpperInvariant(), grown.Type, book);
            map = looks.Map;
        }

        MapStack stack = map.Stacks[map.Sites.First(s => s.Id == capital.Id).StackId];
        Dictionary<string, MapUnit> units = map.Units.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        // The hero's unit is copied as it was saved, with only the id changed to the stack's
        // leader.
        units[stack.LeaderId] = hero with { Id = stack.LeaderId };
        Dictionary<string, MapStack> stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        stacks[stack.Id] = stack with { LeaderAlive = true, UpgradeCount = carry.UpgradeCount, BattlesWon = carry.BattlesWon };
        MapState laid = GameSession.With(map, stacks, units, null, null, null, null, null, null,
            null, null, null, null, null, null, null, null, null);

        List<StackLook> looked = [.. looks.Stacks.Select(s => s.Id.Equals(stack.Id, StringComparison.OrdinalIgnoreCase)
            ? s with { LeaderType = hero.TypeId.ToUpperInvariant(), LeaderAlive = true, AnyAlive = true,
                LeaderName = carry.HeroName.Trim() } : s)];
        return GameSession.Retold(looks, laid, looked);
    }

    /// <summary>The least used name on the map wins; ties are drawn at random.</summary>
    static string FreshName(IReadOnlyList<string> names, MapLooks looks, Random random)
    {
        Dictionary<string, int> worn = looks.Stacks.Where(s => s.LeaderName.Length > 0)
            .GroupBy(s => s.LeaderName.Trim(), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        // names is never empty here, because the caller asks for a count above 0. A name that no
        // stack wears counts as worn 0 times.
        int least = names.Min(n => worn.GetValueOrDefault(n.Trim()));
        List<string> candidates = [.. names.Select(n => n.Trim())
            .Where(n => worn.GetValueOrDefault(n) == least).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)];
        return candidates[random.Next(candidates.Count)];
    }

    /// <summary>Fits the capital's stack to the leader's leadership: the units past it move into the
    /// capital's free guard cells, and when there are too few of those the least experienced units,
    /// of the stack or of the guards, are dismissed first.</summary>
    static MapLooks FitToLeadership(MapLooks looks, MapSite capital, int leadership)
    {
        MapState map = looks.Map;
        MapStack stack = map.Stacks[capital.StackId];
        // The leader is not counted against leadership: with a leader and four followers under a
        // leadership of 2, move is 5 - 2 - 1 = 2 units to shift out.
        int move = stack.UnitIds.Count - leadership - 1;
        if (move <= 0) return looks;

        List<string> ids = [.. stack.UnitIds];
        List<int> slots = [.. stack.Slots];
        List<string> guardIds = [.. capital.Guards];
        // A guard layout of any size other than six cells is replaced by six free cells.
        List<int> guardSlots = capital.GuardSlots.Count == GroupCells
            ? [.. capital.GuardSlots] : [.. Enumerable.Repeat(-1, GroupCells)];
        Dictionary<string, MapUnit> units = map.Units.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);

        int open = guardSlots.Count(i => i < 0);
        if (open < move)
        {
            // Only dismiss as many units as the free guard cells can't take. The leader is never a
            // candidate, and a unit missing from the unit table counts as having no experience.
            // OrderBy is stable, so among equal experience the stack's units go before the guards.
            List<string> freed = ids.Where(id => !id.Equals(stack.LeaderId, StringComparison.OrdinalIgnoreCase))
                .Concat(guardIds).OrderBy(id => units.TryGetValue(id, out MapUnit? unit) ? unit.Xp : 0)
                .Take(move - open).ToList();
            foreach (string id in freed)
            {
                // A dismissed unit is either in the stack or among the guards, so the guards are
                // searched only when the stack didn't hold it.
                if (!Remove(ids, slots, id)) Remove(guardIds, guardSlots, id);
                units.Remove(id);
            }
        }

        // Units are moved in slot order, and the list is copied first because Remove edits ids and
        // slots while they are enumerated. Dismissals may already have shrunk the stack, so fewer
        // than move units can be left to shift.
        foreach (string id in PlacedUnits(ids, slots).Where(id => !id.Equals(stack.LeaderId, StringComparison.OrdinalIgnoreCase)).Take(move).ToList())
        {
            int free = guardSlots.IndexOf(-1);
            if (free < 0) break;
            Remove(ids, slots, id);
            guardIds.Add(id);
            // A guard cell holds an index into guardIds, so it points at the unit just appended at
            // the end.
            guardSlots[free] = guardIds.Count - 1;
        }

        Dictionary<string, MapStack> stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        stacks[stack.Id] = stack with { UnitIds = ids, Slots = slots };
        List<MapSite> sites = [.. map.Sites.Select(s => s.Id == capital.Id
            ? s with { Guards = guardIds, GuardSlots = guardSlots } : s)];
        return GameSession.Retold(looks, GameSession.With(map, stacks, units, null, null, null, null, null, sites,
            null, null, null, null, null, null, null, null, null), looks.Stacks);
    }

    static bool Remove(List<string> ids, List<int> slots, string id)
    {
        int at = ids.FindIndex(u => u.Equals(id, StringComparison.OrdinalIgnoreCase));
        if (at < 0) return false;
        ids.RemoveAt(at);
        // Slots hold indexes into ids, so a slot that held the removed unit is cleared to -1 and
        // every higher index drops by one. With ids A,B,C and slots 0,2,1, removing B gives ids
        // A,C and slots 0,1,-1.
        for (int i = 0; i < slots.Count; i++) slots[i] = slots[i] == at ? -1 : slots[i] > at ? slots[i] - 1 : slots[i];
        return true;
    }

    /// <summary>A new one-unit stack inside the capital: the leader, the stack with the leader's
    /// slots and empty equipment, the site and the plan cell pointing at it, and its look.</summary>
    static MapLooks StackInside(MapLooks looks, MapSite capital, string type, UnitType grown, GameBook book)
    {
        MapState map = looks.Map;
        IReadOnlyDictionary<string, int> ids = map.IdNext;
        string unit = GameSession.NewId(ref ids, map.Units.Keys, capital.Id, "UN");
        string stackId = GameSession.NewId(ref ids, map.Stacks.Keys, capital.Id, "KC");
        // The stack's slots follow the leader's type.
        int[] slots = GameSession.LeaderSlots(grown, book.Rules);
        MapStack stack = new()
        {
            Id = stackId, Owner = capital.Owner, Subrace = capital.Subrace,
            LeaderId = unit, LeaderAlive = true, X = capital.X, Y = capital.Y, Inside = capital.Id,
            UnitIds = [unit], Slots = slots, Equipment = [.. Enumerable.Repeat("", EquipmentSlots)],
            Order = 1, CreationLevel = 1
        };
        Dictionary<string, MapUnit> units = map.Units.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        units[unit] = new MapUnit { Id = unit, TypeId = type, Level = grown.Level, Hp = grown.HitPoints };
        Dictionary<string, MapStack> stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        stacks[stackId] = stack;
        List<MapSite> sites = [.. map.Sites.Select(s => s.Id == capital.Id ? s with { StackId = stackId } : s)];
        Dictionary<(int, int), IReadOnlyList<string>> plan =
            map.Plan.ToDictionary(p => p.Key, p => p.Value);
        IReadOnlyList<string> inside = plan.GetValueOrDefault((capital.X, capital.Y)) ?? [];
        // The new stack is added after any stacks already listed on the capital's cell.
        plan[(capital.X, capital.Y)] = [.. inside, stackId];

        StackLook look = new(stackId, capital.X, capital.Y, capital.Owner, capital.Subrace, type,
            true, true, 0, capital.Id, false, "");
        return GameSession.Retold(looks, GameSession.With(map, stacks, units, null, plan, null, null, null, sites,
            null, null, null, null, null, null, null, null, ids), [.. looks.Stacks, look]);
    }

    /// <summary>The lord's free building: a lord of category 0 gets a Magic Tower, one of category 2
    /// a Guild, any other none. The first of the lord's buildings the economy knows in that
    /// category is taken.</summary>
    static MapLooks FreeBuilding(MapLooks looks, string playerId, GameBook book)
    {
        MapState map = looks.Map;
        MapPlayer player = map.Players[playerId];
        int? wanted = book.LordCategory(player.LordId) switch
        {
            0 => MagicTower,
            2 => Guild,
            _ => null
        };
        IReadOnlyList<string> buildings = Array.Empty<string>();
        // The first building in the lord's own list whose economy category matches is taken.
        if (wanted is { } kind && book.LordBuildings.GetValueOrDefault(player.LordId) is { } candidates
            && candidates.FirstOrDefault(b => book.Economy.Buildings.TryGetValue(b, out BuildingType? building)
                && building.Category == kind) is { } chosen)
            buildings = [chosen.ToUpperInvariant()];

        // The list replaces the player's buildings rather than adding to them, so a lord without a
        // free building is left with none. An identical list skips the rebuild.
        if (buildings.SequenceEqual(player.Buildings, StringComparer.OrdinalIgnoreCase)) return looks;
        Dictionary<string, MapPlayer> players = map.Players.ToDictionary(p => p.Key, p => p.Value,
            StringComparer.OrdinalIgnoreCase);
        players[playerId] = With(player, player.IsHuman, buildings: buildings);
        return GameSession.Retold(looks, GameSession.With(map, null, null, players, null, null, null, null, null,
            null, null, null, null, null, null, null, null, null), looks.Stacks);
    }

    /// <summary>The human's bank scaled by the starting bank percent of the difficulty.</summary>
    static MapLooks HumanBank(MapLooks looks, string humanId, GameBook book, int difficulty)
    {
        MapState map = looks.Map;
        MapPlayer player = map.Players[humanId];
        // The difficulty is clamped into the table's range. Integer division truncates, so 750
        // gold at 80 percent gives 600.
        int percent = book.StartBankPercent[Math.Clamp(difficulty, 0, book.StartBankPercent.Count - 1)];
        Bank bank = player.Bank;
        Bank cut = new(bank.Gold * percent / 100, bank.Infernal * percent / 100, bank.Life * percent / 100,
            bank.Death * percent / 100, bank.Runic * percent / 100, bank.Grove * percent / 100);
        Dictionary<string, MapPlayer> players = map.Players.ToDictionary(p => p.Key, p => p.Value,
            StringComparer.OrdinalIgnoreCase);
        players[humanId] = GameSession.WithBank(player, Economy.Clamp(cut));
        return GameSession.Retold(looks, GameSession.With(map, null, null, players, null, null, null, null, null,
            null, null, null, null, null, null, null, null, null), looks.Stacks);
    }

    /// <summary>The player retyped as human or computer, with the lord, name, face and buildings
    /// replaced where given.</summary>
    static MapPlayer With(MapPlayer p, bool isHuman, string? lordId = null, string? name = null,
        int? face = null, IReadOnlyList<string>? buildings = null)
    {
        // The retyping comes first, so its bank changes are kept while the lord and name are
        // applied on top.
        MapPlayer player = Retype(p, isHuman) with { LordId = lordId ?? p.LordId, Name = name ?? p.Name };
        return player with { Face = face ?? p.Face, Buildings = buildings ?? p.Buildings };
    }

    /// <summary>A player turned human gets the spell bank folded into the bank; a player turned
    /// computer has half of each mana set aside in the spell bank.</summary>
    internal static MapPlayer Retype(MapPlayer p, bool isHuman)
    {
        // A player already of the wanted type is returned as is, so a spell bank is never folded
        // in twice.
        if (p.IsHuman == isHuman) return p;
        // Both banks are folded and clamped before the split, so a player turned computer sets
        // aside half of the combined mana.
        Bank kept = Economy.Clamp(p.Bank + p.SpellBank);
        if (isHuman) return p with { IsHuman = true, Bank = kept, SpellBank = Bank.Zero };

        // Mana is halved rounding down, and gold is never set aside: 7 of a mana leaves 4 in the
        // bank and 3 in the spell bank.
        Bank spell = new(0, kept.Infernal / 2, kept.Life / 2, kept.Death / 2, kept.Runic / 2, kept.Grove / 2);
        return p with { IsHuman = false, Bank = kept - spell, SpellBank = spell };
    }

    // The unit each held position points at: an index must still be inside the group, held only once.
    internal static IEnumerable<string> PlacedUnits(List<string> ids, List<int> slots) =>
        slots.Where(i => i >= 0 && i < ids.Count).Distinct().Select(i => ids[i]);
}
