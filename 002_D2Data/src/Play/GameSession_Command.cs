using D2.Data.Map;
using D2.Rules.Battle;
using D2.Rules.Map;
using D2.Rules.Magic;
using D2.Rules.Rng;

namespace D2.Data.Play;

public sealed partial class GameSession {
    private const int RodLeaderCategory = 4;

    /// <summary>
    /// Makes a hidden stack visible again. Only its look changes; the units stay where they are.
    /// </summary>
    internal void Unhide(string stackId) {
        if (!Invisible(stackId)) return;
        // Only the matching stack's look changes; every other look is kept as it is.
        State = State with { Looks = Looks with { Stacks = [.. Looks.Stacks.Select(s => Same(s.Id, stackId) ? s with { Invisible = false } : s)] } };
    }

    /// <summary>
    /// Hides the stacks the spell reaches around the cell. Their looks turn invisible and the fog
    /// stays as it was.
    /// </summary>
    private void HideSpell(string playerId, Spell spell, int x, int y) {
        var hidden = Targets(playerId, spell, x, y, check: false).Select(t => t.Stack.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        State = State with { Looks = Looks with { Stacks = [.. Looks.Stacks.Select(s =>
            hidden.Contains(s.Id) ? s with { Invisible = true } : s)] } };
    }

    /// <summary>
    /// Clears the caster's fog around the cell; an area of 999 clears the whole map. A neutral
    /// caster, or a player without fog, changes nothing.
    /// </summary>
    private void UnfogSpell(string playerId, Spell spell, int x, int y) {
        // Each of these ends the spell with no change.
        if (IsNeutral(playerId) || !Map.Players.TryGetValue(playerId, out var player) || !Map.Fog.TryGetValue(player.FogId, out var grid)) return;
        var whole = spell.Area == WholeMap;
        if (whole) {
            x = y = Map.Size / 2;
        }
        // The radius is half the area, so an area of 5 clears a 5 × 5 square less its corners.
        foreach (var (cx, cy) in SpellFogCells(x, y, whole ? Map.Size : spell.Area / 2, Map.Size)) grid[cx, cy] = false;
    }

    /// <summary>
    /// Darkens the cells around a cell in every other player's fog. Neutrals are left alone, and a
    /// spell over the whole map also spares the caster's allies.
    /// </summary>
    private void FogSpell(string playerId, Spell spell, int x, int y) {
        var map = Map;
        var whole = spell.Area == WholeMap;
        if (whole) {
            x = y = map.Size / 2;
        }
        var cells = SpellFogCells(x, y, whole ? map.Size / 2 : spell.Area / 2, map.Size).ToList();
        foreach (var player in map.Players.Values) {
            if (Same(player.Id, playerId) || IsNeutral(player.Id) || !map.Fog.TryGetValue(player.FogId, out var grid)) continue;
            if (whole && playerId.Length > 0 && AiTactics.Allied(this, playerId, player.Id)) continue;
            foreach (var (cx, cy) in cells) grid[cx, cy] = true;
            Reveal(map, player.Id);
        }
    }

    /// <summary>
    /// The cells a fog spell covers: the square of radius r around the cell, its corners cut off
    /// unless they lie on the map's own corners. A square that reaches half the map is clamped to it.
    /// </summary>
    internal static IEnumerable<(int X, int Y)> SpellFogCells(int x, int y, int r, int size) {
        // Bounds are half-open: x1 and y1 lie one past the square. For x=5, y=5, r=2 on a 20-cell
        // map the square is cells 3..7 on each axis, 25 cells less the 4 cut corners, so 21.
        int x0 = x - r, y0 = y - r, x1 = x + r + 1, y1 = y + r + 1;
        // Clamping only for a square reaching half the map lets the corner tests below compare
        // against the map's own edges. A smaller square keeps its raw corners, which may lie off
        // the map and then cut nothing.
        if (r >= size / 2) {
            x0 = Math.Max(x0, 0); y0 = Math.Max(y0, 0);
            x1 = Math.Min(x1, size); y1 = Math.Min(y1, size);
        }
        var last = size - 1;
        var corners = new HashSet<(int, int)>();
        // A corner is cut unless it is the map's matching corner. A whole-map square on a 20-cell
        // map clamps to 0..19, all four corners are the map's, and every cell is covered.
        if (x0 != 0 || y0 != 0) corners.Add((x0, y0));
        if (x0 != 0 || y1 - 1 != last) corners.Add((x0, y1 - 1));
        if (x1 - 1 != last || y0 != 0) corners.Add((x1 - 1, y0));
        if (x1 - 1 != last || y1 - 1 != last) corners.Add((x1 - 1, y1 - 1));
        for (var cx = Math.Max(x0, 0); cx < Math.Min(x1, size); cx++)
            for (var cy = Math.Max(y0, 0); cy < Math.Min(y1, size); cy++)
                if (!corners.Contains((cx, cy))) yield return (cx, cy);
    }

    /// <summary>
    /// Drops the spell effects the player cast whose turn stop has passed, together with the
    /// modifier each of them put on its unit.
    /// </summary>
    internal MapState ExpireEffects(MapState map, string playerId) {
        if (map.SpellEffects.Count == 0) return map;
        var owners = UnitOwners(map);
        // A copy of the units, so map.Units itself is never changed.
        var fading = map.Units.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        var kept = new List<SpellEffectRecord>();
        foreach (var r in map.SpellEffects) {
            // With no recorded caster the unit's owner counts as caster. Stack owners take
            // precedence over site owners because guards are added with TryAdd.
            var caster = r.CasterId.Length > 0 ? r.CasterId : owners.GetValueOrDefault(r.UnitId, "");
            if (!Same(caster, playerId) || SpellCast.Live(r.TurnStop, map.Turn)) {
                kept.Add(r);
                continue;
            }
            // An effect whose unit is gone is dropped without touching any modifier.
            if (!fading.TryGetValue(r.UnitId, out var unit)) continue;
            // Only the first matching modifier goes, so two effects that set the same modifier
            // each remove one.
            var at = unit.Modifiers.ToList().FindIndex(m => Same(m, r.ModifierId));
            if (at >= 0) fading[r.UnitId] = unit with { Modifiers = [.. unit.Modifiers.Where((_, i) => i != at)] };
        }
        // Returns the same instance when nothing expired.
        return kept.Count == map.SpellEffects.Count ? map : With(map, units: fading, spellEffects: kept);
    }

    private static Dictionary<string, string> UnitOwners(MapState map) {
        var owners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var stack in map.Stacks.Values)
            foreach (var id in stack.UnitIds) owners[id] = stack.Owner;
        foreach (var site in map.Sites)
            foreach (var id in site.Guards) owners.TryAdd(id, site.Owner);
        return owners;
    }

    /// <summary>
    /// Random numbers the last operational pass drew: healing, harassment and defence.
    /// </summary>
    public int LastOperationalDraws { get; private set; }

    /// <summary>
    /// The random numbers the operational part draws from; when unset, the session's own.
    /// </summary>
    public IRng OperationalRolls { get; set; }

    private void OperationalBefore(string playerId, AiForces forces, List<string> report) {
        // One counting wrapper spans healing, harassment and defence, so LastOperationalDraws is
        // their total.
        var rng = new CountingRng(OperationalRolls ?? Rng);
        AiSpells.Heal(this, playerId, forces, rng, report);
        OperationalOrders(playerId, report);
        AiSpells.Harass(this, playerId, forces, rng, report);
        AiSpells.Defend(this, playerId, forces, rng, report);
        LastOperationalDraws = rng.Calls;
    }

    private void OperationalAfter(string playerId, List<string> report) {
        var forces = _forces;
        // Healing runs again only when the forces memo belongs to this player.
        if (forces is null || !Same(_forcesOf, playerId) || !OperatesSpells(playerId)) return;
        AiSpells.Heal(this, playerId, forces, Rng, report);
    }

    private bool OperatesSpells(string playerId) =>
        !AiTactics.NeutralOwner(this, playerId) && Map.Players.TryGetValue(playerId, out var p) && p.CapturedBy.Length == 0;

    /// <summary>The forces memo the player's last tactic turn left, or null.</summary>
    public AiForces ForcesOf(string playerId) => _forces is { } f && Same(_forcesOf, playerId) ? f : null;

    private static bool Same(string strA, string strB) => string.Equals(strA, strB, StringComparison.OrdinalIgnoreCase);

    private void TacticTurn(string playerId, List<string> report) {
        if (Book is null) return;
        AssignHelpers(playerId, report);
        var memo = AiTacticMemo.From(State.Tactic);
        var turn = AiTactics.Begin(this, playerId, memo, null);
        if (turn is null) return;
        var queue = new List<string>(PrepareTactic(playerId, report, turn));
        // The guard caps the loop at (stacks + 1) × MaxTacticCycles × 2 steps. With 3 stacks that
        // is 8 × MaxTacticCycles, so stacks inserted at the front cannot loop forever.
        for (var guard = (queue.Count + 1) * MaxTacticCycles * 2; queue.Count > 0 && guard > 0; guard--) {
            var id = queue[0];
            var consumed = false;
            for (var cycle = 0; cycle < MaxTacticCycles; cycle++) {
                // A missing or stuck stack ends its cycles at once.
                if (!Map.Stacks.TryGetValue(id, out var head) || !CanStep(head)) break;
                // Select runs once per stack per turn, not once per cycle.
                if (cycle == 0) turn.Select();
                AiStackItems.Prepare(this, id, report, turn);
                // Read again because Prepare may have replaced the stack's record.
                var stack = Map.Stacks[id];
                var next = AiTactics.Choose(this, turn, stack, () => {
                    AiStackItems.Prepare(this, id, report, turn);
                    return Map.Stacks.TryGetValue(id, out var moved) ? moved : stack;
                });
                if (next is not { } pick) break;
                var option = pick.Action;
                // Both are taken before the step so destroyed and newly created stacks can be told
                // apart afterwards.
                var destroyed = Map.Destroyed.Count;
                var knownStacks = Map.Stacks.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
                var (code, taken) = ExecuteTactic(option, turn);
                if (Map.Destroyed.Count != destroyed) { AiTactics.StackDestroyed(this, turn); _forces = turn.Forces; }
                var toAssist = option.Type == AiActionType.ChangeOrder
                    && Map.Stacks.TryGetValue(id, out var after)
                    && AiTactics.OrderOf(after) is (StackOrder.Assist, "");
                // After a loss, any own stack left assisting with no target also triggers new
                // helper assignments.
                var fell = Map.Destroyed.Count != destroyed && Map.Stacks.Values.Any(s =>
                    Same(s.Owner, playerId) && AiTactics.OrderOf(s) is (StackOrder.Assist, ""));
                if (toAssist || fell) AssignHelpers(playerId, report);
                turn.Memo = turn.Memo.With(taken.Stack, taken.Target, taken.X, taken.Y, turn.Day, code);
                // TryAdd keeps the first stack recorded for a target.
                if (code == 5) turn.Captured.TryAdd(taken.Target, taken.Stack);
                var via = option.Prep is { } p ? $" {p.Kind} {p.Id}".TrimEnd() : "";
                report.Add($"тактика {taken.Stack} {option.Type}{via} {taken.Target} ({taken.X},{taken.Y}) → {code}");
                // Stacks the step brought into being go first, the same day.
                var created = Summoned(playerId, knownStacks);
                // New stacks go before the current one, and consumed keeps the current stack
                // queued. It then resumes from cycle 0 once they are done.
                if (created.Count > 0) {
                    queue.InsertRange(0, created);
                    consumed = true;
                    break;
                }
            }
            // A stack leaves the queue only when its cycles end without bringing new stacks into
            // being.
            if (!consumed) queue.RemoveAt(0);
        }
        State = State with { Tactic = [.. turn.Memo.Records] };
    }

    private bool CanStep(MapStack stack) {
        if (stack.Move <= 0) return false;
        var (x, y) = AiTactics.Position(Map, stack);
        var options = MoveOptionsOf(stack) with { ForbidWaterOnLand = true };
        // A stack that is inside something skips the first three StepNeighbours entries. A cost of
        // 0 counts as impassable.
        for (var i = stack.Inside.Length > 0 ? 3 : 0; i < StepNeighbours.Length; i++) {
            var nx = x + StepNeighbours[i].X;
            var ny = y + StepNeighbours[i].Y;
            if (Map.Contains(nx, ny) && PathFinder.CellCost(Map, stack, nx, ny, options, MovementRules.Vanilla) != 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Only new stacks of this player led by a summoned unit, highest IdKey first.
    /// </summary>
    private List<string> Summoned(string playerId, IReadOnlySet<string> known) {
        var book = RequireBook();
        return Map.Stacks.Values.Where(s => !known.Contains(s.Id) && Same(s.Owner, playerId)
                && Map.Units.TryGetValue(s.LeaderId, out var u) && book.CategoryOf(u.TypeId) == UnitCategory.Summon)
            .OrderByDescending(s => IdKey(s.Id)).Select(s => s.Id).ToList();
    }

    /// <summary>
    /// The player's stacks in the order they take their tactic turn, each stack's items set up
    /// for the day.
    /// </summary>
    public IReadOnlyList<string> PrepareTactic(string playerId, List<string> report, AiTacticTurn turn = null) {
        ArgumentNullException.ThrowIfNull(report);
        var queue = Queue(playerId);
        // A stack removed by an earlier Prepare is skipped.
        foreach (var id in queue) if (Map.Stacks.ContainsKey(id)) AiStackItems.Prepare(this, id, report, turn);
        return queue;
    }

    private IReadOnlyList<string> Queue(string playerId) {
        var book = RequireBook();
        var queued = new List<AiQueued>();
        foreach (var stack in Map.Stacks.Values.Where(s => s.Owner.Equals(playerId, StringComparison.OrdinalIgnoreCase))) {
            var (order, target) = AiTactics.OrderOf(stack);
            // Standing stacks never take a tactic turn.
            if (order == StackOrder.Stand) continue;
            var leader = Map.Units.TryGetValue(stack.LeaderId, out var u) ? u.TypeId : "";
            // The Assist and DefendCity orders decide the group before the leader's category is
            // looked at.
            var group = order switch {
                StackOrder.Assist => AiStackGroup.Assist,
                StackOrder.DefendCity => AiStackGroup.DefendCity,
                _ when book.CategoryOf(leader) == UnitCategory.Summon => AiStackGroup.Summon,
                _ when book.CategoryOf(leader) == UnitCategory.Noble => AiStackGroup.Noble,
                _ when book.LeaderCategoryOf(leader) == RodLeaderCategory => AiStackGroup.Rod,
                _ => AiStackGroup.Other};
            queued.Add(new AiQueued(stack.Id, IdKey(stack.Id), group, target));
        }
        return AiTacticOrders.TurnQueue(queued, null);
    }

    /// <summary>
    /// Ids need at least four characters or the range throws; a non-hex tail gives 0. A tail of
    /// "3F2A" gives 16170.
    /// </summary>
    private static uint IdKey(string id) => uint.TryParse(id[^4..], System.Globalization.NumberStyles.HexNumber,
        System.Globalization.CultureInfo.InvariantCulture, out var key) ? key : 0;

    /// <summary>
    /// Carries out one tactic option's action for its stack and returns the step's code; an
    /// attack that leaves a friend standing reports 2.
    /// </summary>
    private int Execute(AiTacticOption o, AiTacticTurn turn) {
        switch (o.Type) {
            case AiActionType.ChangeOrder:
                return ExecuteChangeOrder(o);
            case AiActionType.StayInside:
                return 1;
            case AiActionType.NobleCity or AiActionType.NobleStack or AiActionType.NobleMerchant:
                return ExecuteThief(o, turn);
            case AiActionType.GiveItems:
                return ExecuteGive(o, turn);
        }
        if (o.Act == AiMoveAct.Attack) {
            var struck = ExecuteAttack(o with { Reach = 0 }, turn);
            // An AttackParty step whose attack returns 2 reports 5, which TacticTurn records as a
            // capture.
            return o.Type == AiActionType.AttackParty && struck == 2 ? 5 : struck;
        }
        if (o.Act == AiMoveAct.Stand) return ExecuteStand(o);
        switch (o.Type) {
            case AiActionType.AttackStack or AiActionType.AttackCity or AiActionType.SummonAttack
                or AiActionType.AttackStackBezerk or AiActionType.AttackCityBezerk or AiActionType.AttackParty or AiActionType.AttackStackRoam
                or AiActionType.AttackCityRoam:
                return ExecuteAttack(o, turn);
            case AiActionType.VisitTrainer:
                return VisitTrainer(o, turn);
            // The when applies to both types, so visiting a merchant or a mage needs a direct
            // option; others fall through to the fort steps.
            case AiActionType.VisitMerchant or AiActionType.VisitMage when o.Direct:
                return VisitShop(o, turn);
            case AiActionType.HireMercs:
                return VisitMercs(o, turn);
            case AiActionType.VisitTemple when o.Direct:
                AiTactics.BuyAtTemple(this, turn, o.Stack, o.Target);
                return 1;
        }
        // This runs before the stack is looked up in Map.Stacks.
        if (o.Fort == AiFortStep.KickOut) return KickOutGuest(o);
        var enterer = Map.Stacks[o.Stack];
        if (o.Fort == AiFortStep.Stay) return 1;
        var from = AiTactics.Position(Map, enterer);
        var reaches = o.Type is AiActionType.VisitRuin or AiActionType.TakeBag or AiActionType.TakeBagRoam
            or AiActionType.VisitMage or AiActionType.AttackRod;
        // Site-like targets count as reached from an adjacent cell; the others need the stack on
        // the cell itself.
        if (Near(from, (o.X, o.Y), reaches ? 1 : 0) || o.Fort == AiFortStep.Enter) return Arrive(o);
        var route = AiTactics.Route(this, enterer, o);
        var reaching = AiToday(o.Stack, route, o);
        var (path, firings, cut) = reaching;
        // With no cell to walk today, 5 is reported only if a bag was taken at the first step or a
        // strike happened in place, otherwise 1.
        if (path.Count == 0) return TakeBagAtFirstStep(o.Stack, route) || StrikeInPlace(o.Stack, reaching, turn) ? 5 : 1;
        var last = path[^1];
        // The cell before the last, or the route's start when only one cell is walked.
        var before = path.Count > 1 ? path[^2] : route.Points[0];
        var hit = AiMove(o.Stack, path, before, reaching.Path.ChargeFor(path.Count, cut), firings, cut, reaching.Path, false, reaching.Attack, turn);
        if (hit) return 5;
        if (cut) return 5;
        // The path being one shorter than the route's points means the whole route was covered
        // today, since the points include the start cell.
        if (path.Count == route.Points.Count - 1 && IntoOwnFort(o))
            Enter(o.Stack, o.Target);
        else if (path.Count == route.Points.Count - 1 && ScenarioFort(o) is { } wanted
                && Map.Stacks.TryGetValue(o.Stack, out var mover)
                && (wanted.Owner.Length == 0 || !AiTactics.Allied(this, mover.Owner, wanted.Owner))) {
            if (wanted.Owner.Equals(mover.Owner, StringComparison.OrdinalIgnoreCase))
                Enter(o.Stack, o.Target);
            else if (MapBattle.DefenderOf(Map, o.Target) is not null)
                AiBattle(o.Stack, o.Target, duel: false, arrival: true);
            else
                Strike(o.Stack, o.Target);
        } else if (path.Count == route.Points.Count - 1 && Map.Stacks.ContainsKey(o.Stack)
            && BagAt(o.X, o.Y) is { } bag && Near((last.X, last.Y), (o.X, o.Y), 1))
            Enter(o.Stack, bag.Id);
        else if (o.Type == AiActionType.VisitRuin && path.Count == route.Points.Count - 1 && Map.Stacks.ContainsKey(o.Stack) && Near((last.X, last.Y), (o.X, o.Y), 1)) {
            if (MapBattle.DefenderOf(Map, o.Target) is not null) AiBattle(o.Stack, o.Target, duel: false, arrival: true);
            else Strike(o.Stack, o.Target);
        } else if (o.Type == AiActionType.AttackRod && path.Count == route.Points.Count - 1
            && Map.Stacks.ContainsKey(o.Stack) && Near((last.X, last.Y), (o.X, o.Y), 1))
            BreakRod(o.Stack, o.Target);
        // Every step that moved and got this far reports 5, whichever branch ran.
        return 5;
    }
}
