/*
 * Applies the effects of scenario events to the session: giving and destroying items, forcing
 * battles, repainting terrain, and changing relations and alliances between players' races. No
 * handler edits the map in place. Each builds changed copies of the collections it touches and
 * swaps in a new State whose Looks is rebuilt with Retold over With(...) or WithTiles. Event
 * battles are resolved by Observer, played automatically, or held in _eventBattle for on-screen
 * play; while one is pending, further ones wait in _eventBattleQueue until NextEventBattle drains
 * them. RunEvents saves _triggered, _stop and _triggererCell around the event loop and restores
 * them afterwards.
 */
namespace D2.Data.Play;

using D2.Data.Battle;
using D2.Rules.Battle;
using D2.Rules.Map;

/// <summary>Действия событий сценария: предметы, битвы, местность и дипломатия.</summary>
public sealed partial class GameSession
{
    /// <summary>
    /// Puts one new item instance of give.ItemType either into the candidate's capital or into the
    /// recipient stack. The capital is used when there is no recipient or GiveTo is 1. If GiveTo is
    /// 1 but the candidate owns no capital, the item goes to the recipient stack instead. With
    /// neither a capital nor a recipient, nothing changes.
    /// </summary>
    private bool GiveItem(GiveItemEffect give, string candidate, MapStack? recipient, string eventId)
    {
        var capital = recipient is null || give.GiveTo == 1
            ? Map.Sites.FirstOrDefault(s => s.Kind == SiteKind.Capital && Same(s.Owner, candidate))
            : null;
        if (capital is null && recipient is null) return true;

        IReadOnlyDictionary<string, int> ids = Map.IdNext;
        // NewId takes the id counters by ref, and the updated counters are passed as the last
        // argument to With, so the map's IdNext advances with the new "IM" id.
        var instance = NewId(ref ids, Map.ItemTypes.Keys, Map.Stacks.Keys.FirstOrDefault() ?? "S000", "IM");
        // This is a case-insensitive copy, so the current map's dictionary stays untouched until
        // State is replaced.
        var itemTypes = Map.ItemTypes.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        itemTypes[instance] = give.ItemType.ToUpperInvariant();

        if (capital is null && recipient is not null)
        {
            var stacks = Map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
            // The record copy appends the instance at the end of the stack's existing Items.
            stacks[recipient.Id] = stacks[recipient.Id] with { Items = [.. stacks[recipient.Id].Items, instance] };
            State = State with
            {
                Looks = Retold(Looks, With(Map, stacks, null, null, null, null, null, null, null, itemTypes, null, null, null, null, null, null, null, ids), Looks.Stacks)
            };
            // Talisman charging for the new instance happens only on this stack branch.
            ChargeNewTalismans([instance]);
            Given(TurnSightKind.ItemsGiven, recipient.Owner, recipient.X, recipient.Y, eventId, [instance], false);
            return true;
        }

        // ReferenceEquals picks out exactly the capital object found above; every other site is
        // kept as it is.
        var sites = Map.Sites.Select(s => ReferenceEquals(s, capital) ? s with { Items = [.. s.Items, instance] } : s).ToList();
        State = State with
        {
            Looks = Retold(Looks, With(Map, null, null, null, null, null, null, null, sites, itemTypes, null, null, null, null, null, null, null, ids), Looks.Stacks)
        };
        // capital is non-null here because a null capital with a non-null recipient already
        // returned in the stack branch.
        Given(TurnSightKind.ItemsGiven, capital!.Owner, capital.X, capital.Y, eventId, [instance], false);
        return true;
    }

    /// <summary>
    /// Removes every instance whose item type matches destroy.ItemType. It scans all stacks' Items
    /// and Equipment and all sites' Items, or only the triggerer's stack when TriggererOnly is set.
    /// With TriggererOnly and no triggerer, nothing is removed.
    /// </summary>
    private bool DestroyItem(DestroyItemEffect destroy, MapStack? triggerer)
    {
        if (destroy.TriggererOnly && triggerer is null) return true;

        bool destroyed(string item) => Map.ItemTypes.TryGetValue(item, out var type) && Same(type, destroy.ItemType);

        // When TriggererOnly is set, every stack except the triggerer's is copied unchanged.
        var stacks = Map.Stacks.ToDictionary(p => p.Key, p => destroy.TriggererOnly && p.Key != triggerer!.Id
            ? p.Value
            : p.Value with { Items = [.. p.Value.Items.Where(i => !destroyed(i))], Equipment = [.. p.Value.Equipment.Where(i => !destroyed(i))] },
            StringComparer.OrdinalIgnoreCase);
        IReadOnlyList<MapSite> sites = destroy.TriggererOnly
            ? Map.Sites
            : [.. Map.Sites.Select(s => s with { Items = [.. s.Items.Where(i => !destroyed(i))] })];
        // Collects the instances that existed before and appear nowhere after the removal, so that
        // their talisman charges can be dropped next.
        var gone = Map.Stacks.Values.SelectMany(s => s.Items.Concat(s.Equipment)).Concat(Map.Sites.SelectMany(s => s.Items))
            .Where(i => !stacks.Values.Any(s => s.Items.Contains(i) || s.Equipment.Contains(i)) && !sites.Any(s => s.Items.Contains(i)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var charges = Map.TalismanCharges.Where(c => !gone.Contains(c.Key)).ToDictionary(c => c.Key, c => c.Value, StringComparer.OrdinalIgnoreCase);

        State = State with
        {
            Looks = Retold(Looks, With(Map, stacks, null, null, null, null, null, null, sites, null, null, null, charges, null, null, null, null, null), Looks.Stacks)
        };
        return true;
    }

    /// <summary>
    /// Moves the event's attacking stack onto the triggerer's cell and fights it. It does nothing
    /// without a triggerer, a triggerer cell or a matching attacker.
    /// </summary>
    private bool BattleByEvent(BattleEffect battle, MapStack? triggerer)
    {
        if (triggerer is null || TriggererCell(triggerer) is not { } cell) return true;

        var attacker = Targets(battle.StackId, true).FirstOrDefault();
        if (attacker is null) return true;

        MoveByEvent(attacker.Id, cell.Item1, cell.Item2, true);
        // The move itself can remove either stack, and then there is no battle left to fight.
        if (!Map.Stacks.ContainsKey(attacker.Id) || !Map.Stacks.ContainsKey(triggerer.Id)) return true;

        // A triggerer led by an illusion is removed through RemoveStack with the attacker's owner
        // and id, and no battle is started.
        if (IsIllusion(triggerer.LeaderId))
        {
            RemoveStack(triggerer.Id, Map.Stacks[attacker.Id].Owner, attacker.Id);
            _triggered.Add(triggerer.Id);
            return true;
        }

        // Any other outcome sets _stop. If an on-screen event battle is already pending, the pair
        // is only queued for NextEventBattle.
        _stop = true;
        if (PendingEventBattle is not null)
        {
            _eventBattleQueue.Enqueue((attacker.Id, triggerer.Id));
            return true;
        }

        var state = StartBattle(attacker.Id, triggerer.Id, true);
        var log = Observer?.Battle(state);
        // A log from Observer finishes the battle at once. Otherwise the battle is shown if a
        // human is involved, and played automatically if not.
        if (log is not null) FinishBattle(log);
        else if (OnScreen(attacker.Owner, triggerer.Owner)) _eventBattle = state;
        else AutoBattle(state);
        return true;
    }

    /// <summary>
    /// True only when the option is on, the turn is not ending, and at least one side is human.
    /// </summary>
    private bool OnScreen(string attackerOwner, string defenderOwner)
        => EventBattlesOnScreen && !_endTurn && (IsHuman(defenderOwner) || IsHuman(attackerOwner));

    /// <summary>
    /// Runs a whole battle with no input, in auto mode, and applies its log through FinishBattle.
    /// </summary>
    private void AutoBattle(BattleState state)
    {
        var rules = Book.Rules;
        var session = new BattleSession(state, new BattleSim(state, Rng, rules.Constants), rules.Constants, true) { Auto = true };
        session.PlayOut(10000);
        FinishBattle(session.Log);
    }

    public bool EventBattlesOnScreen { get; set; }

    /// <summary>
    /// Compares by reference, so this is non-null only while the active battle is the very state
    /// stored as the event battle.
    /// </summary>
    public BattleState? PendingEventBattle
        => _battle is { } battle && ReferenceEquals(battle.State, _eventBattle) ? battle.State : null;

    /// <summary>
    /// Returns the pending event battle if there is one, and null while any other battle is active.
    /// Otherwise it dequeues attacker/defender pairs, skipping any whose attacker or defender no
    /// longer exists. It returns the first pair that should be shown on screen, and auto-resolves
    /// the rest.
    /// </summary>
    public BattleState? NextEventBattle()
    {
        if (PendingEventBattle is { } pending) return pending;
        if (_battle is not null) return null;

        while (_eventBattleQueue.TryDequeue(out var next))
        {
            var (attackerId, defenderId) = next;
            if (!Map.Stacks.TryGetValue(attackerId, out var attacker) || MapBattle.DefenderOf(Map, defenderId) is null) continue;

            // When defenderId is not a stack key, the owner passed to OnScreen falls back to an
            // empty string.
            var defenderOwner = Map.Stacks.GetValueOrDefault(defenderId)?.Owner ?? "";
            var state = StartBattle(attackerId, defenderId, true);
            if (OnScreen(attacker.Owner, defenderOwner)) return _eventBattle = state;

            AutoBattle(state);
            // Finishing an auto battle can leave a new pending event battle, and that one is
            // returned before the queue continues.
            if (PendingEventBattle is { } started) return started;
        }
        return null;
    }

    public bool EventBattleWaiting => PendingEventBattle is not null || _eventBattleQueue.Count > 0;

    /// <summary>
    /// Sets the ground lookup bits of the Plain or Forest tiles in a square of side Value centred
    /// on the event zone. An unknown zone, or a Lookup outside 1 to 7, is ignored.
    /// </summary>
    private bool ChangeTerrain(ChangeTerrainEffect terrain)
    {
        var zone = State.Events.Zones.GetValueOrDefault(terrain.LocationId);
        if (zone is null || terrain.Lookup is < 1 or > 7) return true;

        Tile[,]? tiles = null;
        // For a zone at (10,10) and Value 3, x0 is 9 and the loop covers x 9 to 11; for Value 4 it
        // covers 8 to 11.
        var x0 = zone.X - terrain.Value / 2;
        var y0 = zone.Y - terrain.Value / 2;
        for (var x = x0; x < x0 + terrain.Value; x++)
        {
            for (var y = y0; y < y0 + terrain.Value; y++)
            {
                if (!Map.Contains(x, y) || Map.Tiles[x, y].Ground is not (Ground.Plain or Ground.Forest)) continue;
                // The tiles are cloned only when the first tile changes, so an effect that changes
                // nothing leaves the map's array and State untouched.
                tiles ??= (Tile[,])Map.Tiles.Clone();
                // Keeps all but the low three bits of Raw: for Raw 22 and Lookup 3, 22 & ~7 is 16,
                // and 16 | 3 is 19.
                tiles[x, y] = new Tile((byte)(tiles[x, y].Raw & ~7 | terrain.Lookup));
            }
        }

        if (tiles is not null) State = State with { Looks = Retold(Looks, WithTiles(Map, tiles), Looks.Stacks) };
        return true;
    }

    /// <summary>
    /// Rewrites the stored relation between the two players' races with change, adding a relation
    /// with Raw 0 if the pair has none. Players without a race type, or of the same race, are
    /// skipped.
    /// </summary>
    private bool ChangeRelation(string player1, string player2, Func<Relation, uint> change)
    {
        int? raceOf(string player) => RaceTypeOf(Map, player);

        if (raceOf(player1) is not { } first || raceOf(player2) is not { } second || first == second) return true;

        var relations = Map.Relations.ToList();
        var index = relations.FindIndex(r => r.Pairs(first, second));
        var relation = index >= 0 ? relations[index] : new Relation(first, second, 0u);
        var changed = relation with { Raw = change(relation) };
        if (index >= 0) relations[index] = changed;
        else relations.Add(changed);

        State = State with
        {
            Looks = Retold(Looks, With(Map, null, null, null, null, null, null, null, null, null, relations, null, null, null, null, null, null, null), Looks.Stacks)
        };
        return true;
    }

    /// <summary>
    /// Keeps bit 0 and bits 24–31, clears bits 1–23, and stores the clamped value shifted left by
    /// one. For example, raw 0x80000001 with current 50 becomes 0x80000065 when Percent is at least
    /// 50. A negative value stores 0.
    /// </summary>
    private static uint WithCurrent(uint raw, int current)
        => raw & 0xFFFFFF01u | (uint)(Math.Clamp(current, 0, Percent) << 1);

    /// <summary>
    /// If the target value is at or below Neutral and the two races are allied, the alliance is
    /// broken first. That updates player1's QtyBreaks and calls SpyEachOther with false. After this
    /// the current value is always written, and bit 30 is set or cleared by Enable.
    /// </summary>
    private bool DiplomacyByEvent(DiplomacyEffect diplomacy)
    {
        var book = RequireBook();
        if (Races(diplomacy.Player1, diplomacy.Player2) is not { } pair) return true;

        if (diplomacy.Relation <= book.Diplomacy.Neutral && Diplomacy.AreAllies(Map.Relations, pair.Item1, pair.Item2)
            && Map.Players.TryGetValue(diplomacy.Player1, out var player))
        {
            var broken = Diplomacy.BreakAlliance(Map.Relations, Diplomacy.PlayerRaces(Map, book.Economy), book.Diplomacy, pair.Item1, pair.Item2, Map.Turn, player.QtyBreaks);
            // Clearing bit 31 also drops the permanent flag that AllyByEvent can set.
            var relations = broken.Change.Relations
                .Select(r => r.Pairs(pair.Item1, pair.Item2) ? r with { Raw = r.Raw & 0x7FFFFFFFu } : r)
                .ToList();
            var players = SpyEachOther(Map.Players, diplomacy.Player1, diplomacy.Player2, false);
            players[player.Id] = players[player.Id] with { QtyBreaks = broken.QtyBreaks };
            State = State with
            {
                Looks = Retold(Looks, With(Map, null, null, players, null, null, null, null, null, null, relations, null, null, null, null, null, null, null), Looks.Stacks)
            };
        }

        return ChangeRelation(diplomacy.Player1, diplomacy.Player2, r =>
        {
            var raw = WithCurrent(r.Raw, diplomacy.Relation);
            return diplomacy.Enable ? raw | 0x40000000u : raw & 0xBFFFFFFFu;
        });
    }

    /// <summary>
    /// First sets the pair's current value to Peace. It then forms an alliance if CanMakeAlliance
    /// allows it, where humans is true only when both players exist and are human. Bit 31 is set
    /// for a permanent alliance and cleared otherwise.
    /// </summary>
    private bool AllyByEvent(AllyEffect ally)
    {
        var book = RequireBook();
        ChangeRelation(ally.Player1, ally.Player2, r => WithCurrent(r.Raw, book.Diplomacy.Peace));

        // After ChangeRelation, a valid race pair always has a relation, so this check fails
        // mainly when the races are missing or equal.
        if (Races(ally.Player1, ally.Player2) is not { } pair || !Map.Relations.Any(r => r.Pairs(pair.Item1, pair.Item2))) return true;

        var humans = Map.Players.TryGetValue(ally.Player1, out var first) && first.IsHuman
            && Map.Players.TryGetValue(ally.Player2, out var second) && second.IsHuman;
        if (!Diplomacy.CanMakeAlliance(Map.Relations, book.Diplomacy, pair.Item1, pair.Item2, humans)) return true;

        var change = Diplomacy.MakeAlliance(Map.Relations, Diplomacy.PlayerRaces(Map, book.Economy), book.Diplomacy, pair.Item2, pair.Item1, Map.Turn, humans);
        var relations = change.Relations
            .Select(r => r.Pairs(pair.Item1, pair.Item2) ? r with { Raw = ally.Permanent ? r.Raw | 0x80000000u : r.Raw & 0x7FFFFFFFu } : r)
            .ToList();
        State = State with
        {
            Looks = Retold(Looks, With(Map, null, null, SpyEachOther(Map.Players, ally.Player1, ally.Player2, true), null, null, null, null, null, null, relations, null, null, null, null, null, null, null), Looks.Stacks)
        };
        return true;
    }

    /// <summary>
    /// Returns the two players' race types, or null when either has none or both share one.
    /// </summary>
    private (int, int)? Races(string player1, string player2)
    {
        RequireBook();
        return RaceTypeOf(Map, player1) is { } first && RaceTypeOf(Map, player2) is { } second && first != second
            ? (first, second)
            : null;
    }

    /// <summary>
    /// Copies the map with only Objects replaced. Any MapState member not listed here would get its
    /// default value in the copy.
    /// </summary>
    private static MapState WithObjects(MapState map, IReadOnlyDictionary<string, MapObject> objects) => new()
    {
        Size = map.Size,
        Tiles = map.Tiles,
        Stacks = map.Stacks,
        Units = map.Units,
        Players = map.Players,
        Objects = objects,
        Plan = map.Plan,
        Fog = map.Fog,
        Turn = map.Turn,
        Rods = map.Rods,
        Sites = map.Sites,
        Relations = map.Relations,
        TalismanCharges = map.TalismanCharges,
        SpellCasts = map.SpellCasts,
        ItemCasts = map.ItemCasts,
        SpellEffects = map.SpellEffects,
        ItemTypes = map.ItemTypes,
        Limits = map.Limits,
        MapSeed = map.MapSeed,
        Subraces = map.Subraces,
        Destroyed = map.Destroyed,
        Tombs = map.Tombs,
        IdNext = map.IdNext,
    };

    public IReadOnlyList<string> RunEvents(string turnPlayer, string triggererId, List<string>? report = null, HashSet<string>? executed = null)
        => Over ? Array.Empty<string>() : Check(turnPlayer, triggererId, report, executed);

    /// <summary>
    /// Reports each event with an unsupported condition once per session, and that condition counts
    /// as false. Before the loop it clears _triggered, and it restores _triggered, _stop and
    /// _triggererCell in finally, even after an exception. This leaves the caller's values as they
    /// were.
    /// </summary>
    private IReadOnlyList<string> Check(string turnPlayer, string triggererId, List<string>? report, HashSet<string>? executed)
    {
        if (Book is null || State.Events.Events.Count == 0) return Array.Empty<string>();

        var rules = new EventRules(Book.Economy.Races, Book.Diplomacy);
        executed ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (report is not null && !_unsupportedReported)
        {
            _unsupportedReported = true;
            foreach (var e in State.Events.Events.Where(e => e.Conditions.Any(c => c is UnsupportedCondition)))
                report.Add($"событие {e.Id}: условие {e.Conditions.First(c => c is UnsupportedCondition).Name} не поддержано — ложно");
        }

        var triggered = _triggered.ToList();
        var stop = _stop;
        var cell = _triggererCell;
        _triggered.Clear();
        try
        {
            return RunEventsLoop(turnPlayer, triggererId, report, executed, rules);
        }
        finally
        {
            _triggered.Clear();
            _triggered.AddRange(triggered);
            _stop = stop;
            _triggererCell = cell;
        }
    }

    /// <summary>
    /// Lists the scenario objectives for the player, or an empty list when there is no rule book or
    /// no events.
    /// </summary>
    public IReadOnlyList<string> Objectives(string playerId)
        => Book is not null && State.Events.Events.Count != 0
            ? ScenarioObjectives.For(Map, State.Events, State.EventProgress, new EventRules(Book.Economy.Races, Book.Diplomacy), playerId)
            : Array.Empty<string>();
}
