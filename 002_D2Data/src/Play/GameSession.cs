/*
 * Part of the game session that carries a hero and items into the next scenario, takes a stack out
 * of its fort, dismisses units, and moves or sells items between bags. Each change copies the
 * affected map collections (stacks, units, plan, sites or players), edits the copies, and builds a
 * new map through With. That map is retold into Looks and stored as the new State, so the previous
 * Map is never edited in place. Calls to UnequipItem or MoveStack replace State themselves, so the
 * methods read Map again after calling them. Dismissals and sales are then reported to Observer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using D2.Rules.Battle;
using D2.Rules.Magic;
using D2.Rules.Map;

namespace D2.Data.Play;
/// <summary>One playing session over a loaded game.</summary>
public sealed partial class GameSession
{
    /// <summary>A fort's entrance cell and its eight neighbours, tried in turn when a stack leaves the fort.</summary>
    static readonly (int, int)[] ExitCells = [(0, 0), (-1, 0), (-1, -1), (0, -1), (1, -1), (1, 0), (1, 1), (0, 1), (-1, 1)];
    const int CastsPerDay = 1;
    const int CastsPerDayMage = 2;
    const int WholeMap = 999;
    const int SummonPasses = 3;

    static readonly D2.Rules.Map.MoveOptions SummonPlacing = new();
    InvisibleIds? _invisible;

    readonly HashSet<string> _generated = new(StringComparer.OrdinalIgnoreCase);

    ITurnObserver? _observer;

    IReadOnlyList<ITurnObserver> _watchers = [];

    bool _endTurn;

    int _aiSteps;

    int _aiPicks;

    bool _hireLeaders;
    bool _hireUnits;
    Func<GameState, GameState>? _journalHires;
    List<JournalLeaderHire> _journalLeaders = [];
    const int Percent = 100;

    BattleStart? _battle;

    /// <summary>A battle was started and is not ended yet.</summary>
    public bool InBattle => _battle is not null;

    (BattleStart Battle, MapState Start, MapState Before, BattleSummary Summary)? _ending;

    /// <summary>
    /// Eight neighbour offsets, the four straight steps first and then the four diagonals.
    /// </summary>
    static readonly (int, int)[] RetreatRing = [(0, -1), (1, 0), (0, 1), (-1, 0), (1, -1), (1, 1), (-1, 1), (-1, -1)];

    /// <summary>The refusal given when the city is rioting.</summary>
    public const string RiotRefusal = "город бунтует";

    /// <summary>The refusal given when summoned units or thieves try to take a city.</summary>
    public const string CaptureRefusal = "призванные и воры не захватывают города";

    const int CapitalCitySize = 5;

    public const string AllyRefusalText = "X005TA0303";

    const int NeutralSubraceCategory = 5;

    BattleState? _eventBattle;

    readonly Queue<(string Id, string Site)> _eventBattleQueue = new();

    const int MaxUnwatched = 256;

    readonly List<EventFiring> _unwatched = [];

    readonly List<string> _triggered = [];

    bool _stop;

    bool _unsupportedReported;
    (string Leader, int X, int Y, int Rights, HashSet<string> Others)? _moveCheck;

    string? _playing;

    (int X, int Y)? _triggererCell;

    const int NeutralRaceType = 4;

    const int HiredLeaderKinds = 4;

    static readonly int[] ExportSources = [
        GameData.Surface, ShardSurface.BItem, ShardSurface.Mountain, ShardSurface.Ruins,
        GameData.DungeonOne, ShardSurface.BTerr, ShardSurface.BMisl, ShardSurface.Custom,
        GameData.DungeonTwo, ShardSurface.Ccomnt, ShardSurface.Ambient, ShardSurface.Init];
    /// <summary>
    /// Every AttackClass value in declaration order, read once when the type is first used.
    /// </summary>
    static readonly AttackClass[] ExportClasses = Enum.GetValues<AttackClass>();
    static readonly int[] ExportAbilities = [
        AbilityId.Haste, AbilityId.Missile, AbilityId.Breath, AbilityId.Jadow,
        AbilityId.Whammy, AbilityId.Regeneration, AbilityId.Healer, AbilityId.HealingTouch];

    public const int WandScrollAbility = 7;
    public const string ItemCastNoMana = "не хватает казны";
    public const string ItemCastWandUsed = "посох уже применён сегодня";
    public const string ItemCastWandUsedTwice = "посох уже применён дважды сегодня";

    static readonly int[] MountainSizes = [60, 90, 120];

    const int Closed = 255;

    const byte LetterHuman = 100, LetterDwarf = 101, LetterHeretic = 102, LetterUndead = 103, LetterNeutral = 104, LetterElf = 105;
    int? _nextMountainId;

    const string NoPlayer = "G000000000";
    public const string RodBreakQuestion = "X005TA0272";
    const int UnitLevelCap = 99;

    const int ThiefLeaderCategory = 5;

    static readonly string[] TerrainBlockers = ["B000BB0101", "B000BB0201", "X000BB0101", "X000BB0105", "B000BB0401"];
    const int NeutralTerrain = 5;
    AiForces _forces = new([], []);
    string? _forcesOf;

    const int MaxTacticCycles = 16;

    const int StatusDone = 2;

    /// <summary>
    /// Same eight offsets as RetreatRing with the diagonals in another order: straight steps first,
    /// then diagonals.
    /// </summary>
    static readonly (int X, int Y)[] StepNeighbours = [(0, -1), (1, 0), (0, 1), (-1, 0), (1, -1), (-1, -1), (1, 1), (-1, 1)];
    const int AttackBlindReach = 10;
    const int StrategicOrdersDay = 1;
    readonly Dictionary<(string Giver, string Taker), AiTradeOffer> _gifts = new();

    /// <summary>What a hero stack and up to five items carry over to the next scenario.  The hero loses the modifiers its equipped items gave it.</summary>
    public CarryOver CarryOverOf(string heroStackId, IReadOnlyList<string> itemIds)
    {
        // A null heroStackId is not checked here, so it would fail at its Length call below.
        ArgumentNullException.ThrowIfNull(itemIds);
        GameBook book = RequireBook();
        // Only the first five ids are looked at, and ids with no item type on the map are dropped,
        // so fewer than five types can come back. For ids [a, b, c, d, e, f] where b has no type,
        // f is cut first and the result holds the types of a, c, d and e.
        List<string> itemTypes = itemIds.Take(5)
            .Select(i => Map.ItemTypes.GetValueOrDefault(i, ""))
            .Where(t => t.Length > 0)
            .ToList();
        // Without a hero stack, or when its leader unit is not on the map, only the item types
        // carry over.
        if (heroStackId.Length == 0 || !Map.Stacks.TryGetValue(heroStackId, out var stack) || !Map.Units.TryGetValue(stack.LeaderId, out var hero))
            return new CarryOver { ItemTypes = itemTypes };
        // Collects the modifiers granted by the stack's equipped items: empty slots and unknown
        // items are skipped, and items whose book entry gives no equip modifier add nothing.
        List<string> equipModifiers = stack.Equipment
            .Where(e => e.Length > 0 && Map.ItemTypes.ContainsKey(e))
            .Select(e => book.Items.GetValueOrDefault(Map.ItemTypes[e])?.EquipModifierId ?? "")
            .Where(m => m.Length > 0)
            .ToList();
        List<string> modifiers = hero.Modifiers.ToList();
        // Removes one matching copy for each equipped item, ignoring case. With modifiers [M1, M1,
        // M2] and one item giving M1, the hero keeps [M1, M2].
        foreach (string m in equipModifiers)
        {
            int j = modifiers.FindIndex(x => x.Equals(m, StringComparison.OrdinalIgnoreCase));
            if (j >= 0) modifiers.RemoveAt(j);
        }
        // The hero is copied with `with`, so the unit on the map keeps its modifiers. The name
        // comes from the stack's look and is empty when it has none.
        return new CarryOver
        {
            Hero = hero with { Modifiers = modifiers },
            HeroName = Looks.Stacks.FirstOrDefault(s => s.Id.Equals(stack.Id, StringComparison.OrdinalIgnoreCase))?.LeaderName ?? "",
            UpgradeCount = stack.UpgradeCount,
            BattlesWon = stack.BattlesWon,
            ItemTypes = itemTypes,
        };
    }

    /// <summary>The items a player holds in its cities and stacks, each once, grouped by item type.</summary>
    public IReadOnlyList<string> CarryItems(string playerId)
    {
        // Only capitals and villages owned by the player count; the owner compare ignores case.
        IEnumerable<string> inSites = Map.Sites
            .Where(s => s.Kind is SiteKind.Capital or SiteKind.Village && s.Owner.Equals(playerId, StringComparison.OrdinalIgnoreCase))
            .SelectMany(s => s.Items);
        // A stack adds its bag items and every filled equipment slot.
        IEnumerable<string> inStacks = Map.Stacks.Values
            .Where(s => s.Owner.Equals(playerId, StringComparison.OrdinalIgnoreCase))
            .SelectMany(s => s.Items.Concat(s.Equipment.Where(e => e.Length > 0)));
        // Ids with no type on the map are dropped, and an id found twice is kept once at its first
        // place.
        List<string> items = inSites.Concat(inStacks)
            .Where(Map.ItemTypes.ContainsKey)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // GroupBy keeps the order in which each type first appears and the original order inside
        // each group. For [a:sword, b:ring, c:sword] the result is [a, c, b].
        return [.. items.GroupBy(i => Map.ItemTypes[i], StringComparer.OrdinalIgnoreCase).SelectMany(g => g)];
    }

    /// <summary>Moves a stack out of its fort onto the first free cell at the entrance.  Null on success, else the refusal.</summary>
    public string? LeaveFort(string stackId)
    {
        MapState map = Map;
        // Refused when the stack is unknown or not inside any fort.
        if (!map.Stacks.TryGetValue(stackId, out var stack) || stack.Inside.Length == 0) return stackId + " не в укреплении";
        if (PathFinder.EntranceOf(map, stack.Inside) is not { } entrance) return "у " + stack.Inside + " нет входа";
        MoveOptions options = MoveOptionsOf(stack);
        // The entrance cell itself is tried first, then its eight neighbours.
        foreach ((int dx, int dy) in ExitCells)
        {
            int x = entrance.Item1 + dx;
            int y = entrance.Item2 + dy;
            // Cells off the map, or whose move cost is zero for this stack, are skipped.
            if (!map.Contains(x, y) || PathFinder.CellCost(map, stack, x, y, options, MovementRules.Vanilla) == 0)
                continue;
            // Facing is worked out from the entrance to the chosen cell.
            MoveStack(stackId, x, y, PathFinder.Facing(new PathPoint(entrance.Item1, entrance.Item2, 0, 0), new PathPoint(x, y, 0, 0)), 0, null, null, false);
            // The exit cell may be one of the fort's own (the entrance first): the stack stands there outside it.
            var stacks = Map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
            // MoveStack has already replaced State, so the stacks are copied from the new Map
            // before Inside is cleared on the stack and on its look.
            stacks[stackId] = stacks[stackId] with { Inside = "" };
            State = State with { Looks = Retold(Looks, With(Map, stacks), [.. Looks.Stacks.Select(s => Same(s.Id, stackId) ? s with { Inside = "" } : s)]) };
            LeftFort(stackId);
            return null;
        }
        // Reached only when all nine cells were off the map or cost zero.
        return "у входа нет свободной клетки";
    }

    /// <summary>Whether a unit may be dismissed from a group: 0 when it may, else the refusal code.</summary>
    public int DismissCheck(string groupId, string unitId)
    {
        // Returns 4 when the group has no cells or the unit is not among them.
        UnitCells? cells = GroupCells(groupId);
        if (cells is null || !cells.Units.Contains(unitId, StringComparer.OrdinalIgnoreCase)) return 4;
        // Guardians give 2. This check comes before the leader checks, so a guardian leader also
        // gets 2.
        if (Map.Units.TryGetValue(unitId, out var unit) && RequireBook().CategoryOf(unit.TypeId) == UnitCategory.Guardian) return 2;
        // Ordinary units, and any group that is not a stack, may go.
        if (!Map.Stacks.TryGetValue(groupId, out var stack) || !Same(stack.LeaderId, unitId)) return 0;
        // A leader with other units in its stack gives 5.
        if (stack.UnitIds.Count > 1) return 5;
        // A lone leader gives 6 outside a fort and 0 inside one. So the leader branch of
        // DismissUnit only runs for a lone leader in a fort.
        return stack.Inside.Length == 0 ? 6 : 0;
    }

    /// <summary>Dismisses a unit from a group.  A leader alone in a fort takes its stack with it and leaves its bag to the fort.</summary>
    public int DismissUnit(string groupId, string unitId)
    {
        int check = DismissCheck(groupId, unitId);
        if (check != 0) return check;
        MapState map = Map;
        // The owner comes from the stack, else from a site with the group's id, else it is empty.
        string owner = map.Stacks.TryGetValue(groupId, out var group)
            ? group.Owner
            : map.Sites.FirstOrDefault(s => Same(s.Id, groupId))?.Owner ?? "";
        Dictionary<string, MapUnit> units = map.Units.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        units.Remove(unitId);
        // A leader reaching here is alone in a fort, so its whole stack goes.
        if (map.Stacks.TryGetValue(groupId, out var stack) && Same(stack.LeaderId, unitId))
        {
            Dictionary<string, MapStack> stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
            stacks.Remove(stack.Id);
            // The stack's id is taken out of the plan list for its cell. The cell entry stays even
            // when its list is left empty.
            Dictionary<(int, int), IReadOnlyList<string>> plan = map.Plan.ToDictionary(p => p.Key, p => p.Value);
            if (plan.TryGetValue((stack.X, stack.Y), out var here))
                plan[(stack.X, stack.Y)] = [.. here.Where(i => !Same(i, stack.Id))];
            // The fort named in Inside loses its StackId and takes in the stack's bag items that
            // it does not already hold.
            List<MapSite> sites = map.Sites.Select(s => !Same(s.Id, stack.Inside)
                ? s
                : s with
                {
                    StackId = "",
                    Items = [.. s.Items, .. stack.Items.Where(i => !s.Items.Contains(i, StringComparer.OrdinalIgnoreCase))],
                }).ToList();
            MapState next = With(map, stacks, units, null, plan, null, null, null, sites, null, null, null, null, null, null, null, null, null);
            State = State with
            {
                Looks = Retold(Looks, next, [.. Looks.Stacks.Where(l => !Same(l.Id, stack.Id))]) with { Forts = FortLooks(Looks.Forts, next) },
            };
            // Reported at (0, 0), with no map position.
            Observer?.Happened(new TurnSight(TurnSightKind.Dismissed, owner, 0, 0, unitId, false));
            return 0;
        }
        // Not null here, because DismissCheck has already found the unit in these cells.
        UnitCells cells = GroupCells(groupId)!;
        // The unit's cell is blanked rather than removed, so the other units keep their places.
        SetCells(groupId, new UnitCells(
            [.. cells.Units.Where(u => !Same(u, unitId))],
            [.. cells.Cells.Select(c => Same(c, unitId) ? "" : c)]));
        State = State with
        {
            Looks = Retold(Looks, With(Map, null, units, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null), Looks.Stacks),
        };
        Observer?.Happened(new TurnSight(TurnSightKind.Dismissed, owner, 0, 0, unitId, false));
        return 0;
    }

    /// <summary>Moves an item from one holder's bag to another's.  Null on success, else the refusal.</summary>
    public string? ExchangeItem(string fromOwner, string toOwner, string itemId)
    {
        // Compared ignoring case, like every id match here.
        if (Same(fromOwner, toOwner)) return "источник и приёмник совпадают";
        IReadOnlyList<string>? from = ItemsOf(fromOwner);
        // Both holders must resolve through ItemsOf: a stack, or a city, village or bag site that
        // is not gone.
        if (from is null || ItemsOf(toOwner) is not { } to) return "владельца нет";
        if (!from.Contains(itemId, StringComparer.OrdinalIgnoreCase)) return "предмета нет у источника";
        if (to.Contains(itemId, StringComparer.OrdinalIgnoreCase)) return "предмет уже у приёмника";
        // An equipped item is unequipped first, so it is not left sitting in a slot of the stack
        // it leaves.
        if (Map.Stacks.TryGetValue(fromOwner, out var source))
        {
            int slot = Equipment.Slots(source).ToList().FindIndex(i => Same(i, itemId));
            if (slot >= 0) UnequipItem(fromOwner, slot);
        }
        // Read after UnequipItem, which replaces State.
        MapState map = Map;
        Dictionary<string, MapStack> stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        List<MapSite> sites = map.Sites.ToList();

        // A stack with the owner's id is tried before the sites, and an owner matching neither is
        // left unchanged.
        void Change(string owner, Func<IReadOnlyList<string>, IReadOnlyList<string>> change)
        {
            if (stacks.TryGetValue(owner, out var stack))
            {
                stacks[owner] = stack with { Items = change(stack.Items) };
                return;
            }
            int i = sites.FindIndex(s => Same(s.Id, owner));
            if (i >= 0) sites[i] = sites[i] with { Items = change(sites[i].Items) };
        }

        Change(fromOwner, items => [.. items.Where(i => !Same(i, itemId))]);
        // The item is added at the end of the receiving bag.
        Change(toOwner, items => [.. items, itemId]);
        State = State with
        {
            Looks = Retold(Looks, With(map, stacks, null, null, null, null, null, null, sites, null, null, null, null, null, null, null, null, null), Looks.Stacks),
        };
        return null;
    }

    /// <summary>Sells an item from a stack's bag to a merchant.  Null on success, else the refusal.</summary>
    public string? SellItem(string stackId, string siteId, string itemId)
    {
        GameBook book = RequireBook();
        MapState map = Map;
        if (!map.Stacks.TryGetValue(stackId, out var stack)) return "нет отряда " + stackId;
        MapSite? site = map.Sites.FirstOrDefault(s => Same(s.Id, siteId));
        // Only a site of the Merchant kind can buy.
        if (site is null || site.Kind != SiteKind.Merchant) return siteId + " — не торговец";
        // The item must be in the bag, not only equipped, and must resolve to an item.
        if (!stack.Items.Contains(itemId, StringComparer.OrdinalIgnoreCase) || ItemOf(itemId) is not { } item) return "предмета нет в сумке";
        MapPlayer player = map.Players[stack.Owner];
        // Talisman charges left are passed on when the map tracks them, else null.
        int? charges = map.TalismanCharges.TryGetValue(itemId, out int left) ? left : null;
        // SiteTrade prices the sale with the book's sell ratio and the player's bank, and either
        // refuses it or returns the new purse.
        Trade<IReadOnlyList<MerchantStock>> trade = SiteTrade.SellItem(site.Stock, item, book.Economy.SellRatio, player.Bank, charges);
        if (trade.Refused is { } refused) return refused;
        int slot = Equipment.Slots(stack).ToList().FindIndex(i => Same(i, itemId));
        // Done only after the trade is accepted, so a refused sale leaves the equipment alone.
        if (slot >= 0) UnequipItem(stackId, slot);
        // Read again because UnequipItem replaced State.
        map = Map;
        Dictionary<string, MapStack> stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        // Every copy of the id is taken out of the bag.
        stacks[stackId] = stacks[stackId] with { Items = [.. stacks[stackId].Items.Where(i => !Same(i, itemId))] };
        Dictionary<string, MapPlayer> players = map.Players.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        // The bank becomes the purse the trade returned.
        players[player.Id] = player with { Bank = trade.Purse };
        State = State with
        {
            Looks = Retold(Looks, With(map, stacks, null, players, null, null, null, null, null, null, null, null, null, null, null, null, null, null), Looks.Stacks),
        };
        // Reported at the merchant's cell, naming the item's id.
        Observer?.Happened(new TurnSight(TurnSightKind.Sold, player.Id, site.X, site.Y, item.Id, false));
        return null;
    }

    /// <summary>The bag of a stack, or of a city or item bag on the map; null for anything else.</summary>
    public IReadOnlyList<string>? ItemsOf(string owner)
    {
        // Stacks are checked before sites with the same id.
        if (Map.Stacks.TryGetValue(owner, out var stack)) return stack.Items;
        MapSite? site = Map.Sites.FirstOrDefault(s => Same(s.Id, owner));
        // Sites of other kinds, and gone sites, give null.
        return site is { Kind: SiteKind.Capital or SiteKind.Village or SiteKind.Bag, Gone: false } ? site.Items : null;
    }
}
