/*
 * Builds the AI's candidate actions for one stack. Each menu reads the stack's order, position and
 * the map from the session, returns early when the action cannot apply, then yields AiTacticOption
 * records, each paired with a score. The score is either a fixed value per action type or a
 * formula from AiTacticEval or AiTacticScore, fed with the turn's weights, influence grid, memo
 * and capture facts. The menus are lazy iterators, so nothing is checked until a caller enumerates
 * them. Nearest narrows target lists for several menus, while RodNear, AllyLand and RodRefusal
 * price candidate rod cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using D2.Rules.Battle;
using D2.Rules.Map;

namespace D2.Data.Play;

/// <summary>The AI's action menus, each option priced by the
/// behavioural charter's own heuristics.</summary>
public static partial class AiTactics
{
    /// <summary>
    /// Helps the stack named in this stack's order. It yields nothing when the order has no target
    /// or that id is not a stack on the map. The third item returned by AssistMoveTarget fills the
    /// flag slot that other menus set to false.
    /// </summary>
    static IEnumerable<(AiTacticOption, double)> AssistMove(GameSession session, MapStack stack)
    {
        var map = session.Map;
        string target = OrderOf(stack).target;
        if (target.Length == 0 || !map.Stacks.TryGetValue(target, out var other)) yield break;
        var (tx, ty) = Position(map, other);
        var (sx, sy) = Position(map, stack);
        // The with-expression copies the stack's move options with water-on-land forbidden, so a
        // cell counts as passable only when it lies on the map and PathFinder gives it a nonzero
        // cost under those options.
        var opt = session.MoveOptionsOf(stack) with { ForbidWaterOnLand = true };
        var point = AiTacticEval.AssistMoveTarget(
            tx, ty, sx, sy,
            (x, y) => map.Contains(x, y)
                && PathFinder.CellCost(map, stack, x, y, opt, MovementRules.Vanilla) != 0);
        if (point is null) yield break;
        yield return (
            new AiTacticOption(AiActionType.AssistMove, stack.Id, other.Id,
                point.Value.Item1, point.Value.Item2, null, point.Value.Item3, null, 0, "",
                AiMoveAct.Move, null),
            AiTacticScore.Constant(AiActionType.AssistMove).Value);
    }
    /// <summary>
    /// GiveItemsBuilt decides from the order, the item count and whether a target is named. The
    /// option then aims at the target stack's own cell, and it is dropped if that id is not a stack
    /// on the map.
    /// </summary>
    static IEnumerable<(AiTacticOption, double)> GiveItems(GameSession session, MapStack stack)
    {
        var map = session.Map;
        var (order, target) = OrderOf(stack);
        if (!AiTacticEval.GiveItemsBuilt(order, stack.Items.Count, target.Length > 0))
            yield break;
        if (!map.Stacks.TryGetValue(target, out var other)) yield break;
        var (x, y) = Position(map, other);
        yield return (
            new AiTacticOption(AiActionType.GiveItems, stack.Id, other.Id, x, y,
                null, false, null, 0, "", AiMoveAct.Move, null),
            AiTacticScore.Constant(AiActionType.GiveItems).Value);
    }
    /// <summary>
    /// Offers healing or revival at each of the owner's forts, one option per fort. It offers
    /// nothing while the owner is captured or while the stack's damage is below HealDamage.
    /// </summary>
    static IEnumerable<(AiTacticOption, double)> HealRevive(
        GameSession session, AiTacticTurn turn, MapStack stack)
    {
        var map = session.Map;
        if (map.Players.TryGetValue(stack.Owner, out var owner) && owner.CapturedBy.Length > 0)
            yield break;
        if (Damage(session, stack) < HealDamage) yield break;
        var self = Position(map, stack);
        // Only units found in map.Units with Hp at or below zero count as dead; ids missing from
        // the table are ignored.
        bool dead = stack.UnitIds.Any(u => map.Units.TryGetValue(u, out var x) && x.Hp <= 0);
        bool healthy = HealthyForHeal(session, stack);
        foreach (var fort in OwnForts(map, stack))
        {
            var e = Entrance(fort);
            var step = FortStepOf(map, stack, fort, self, e);
            // The memo status is keyed by stack, fort, entrance cell and day, so the same fort can
            // read differently on another day.
            int today = turn.Memo.Status(stack.Id, fort.Id, e.X, e.Y, turn.Day);
            var facts = new AiHealFacts(
                SameSubrace: true,
                StatusToday: today,
                OccupiedByOther: Occupied(fort, stack),
                Healthy: healthy,
                Distance: Cheb(self, e),
                HasDead: dead,
                LeaderAlive: stack.LeaderAlive,
                CapturedByOther: turn.CapturedByOther(stack.Id, fort.Id));
            double score = AiTacticEval.HealRevive(turn.Weights, facts);
            // A KickOut step is turned into an eviction option; when KickOut returns null, that
            // fort yields nothing.
            if (step == AiFortStep.KickOut)
            {
                var kick = KickOut(session, AiActionType.HealRevive, stack, fort);
                if (kick is not null) yield return (kick, score);
            }
            else yield return (
                new AiTacticOption(AiActionType.HealRevive, stack.Id, fort.Id, e.X, e.Y,
                    step, false, null, 0, "", AiMoveAct.Move, null), score);
        }
    }
    /// <summary>
    /// Secures the fort named in the stack's order, matched with Same. It stops when no fort
    /// matches or the fort is not usable. Every option here gets the constant SecureCity score.
    /// </summary>
    static IEnumerable<(AiTacticOption, double)> SecureCity(GameSession session, MapStack stack)
    {
        var map = session.Map;
        var (_, target) = OrderOf(stack);
        var fort = Forts(map).FirstOrDefault(f => Same(f.Id, target));
        if (fort is null || !FortUsable(map, fort)) yield break;
        var self = Position(map, stack);
        var entrance = Entrance(fort);
        // The inputs are: whether the stack already holds or is inside the fort, whether it is
        // within one Cheb step of the entrance, whether the subraces match, whether the fort is
        // occupied, whether the leader is summoned, the guard count, and the damage of the stack
        // on the fort (0 when there is none).
        var step = AiTacticEval.SecureCityStep(
            Same(fort.StackId, stack.Id) || Same(stack.Inside, fort.Id),
            Cheb(self, entrance) <= 1,
            Same(fort.Subrace, stack.Subrace),
            Occupied(fort, stack),
            SummonLeader(session, stack),
            fort.Guards.Count,
            map.Stacks.TryGetValue(fort.StackId, out var guest) ? Damage(session, guest) : 0d);
        // Evict ends the menu whether or not KickOut found an option.
        if (step == AiSecureStep.Evict)
        {
            var kick = KickOut(session, AiActionType.SecureCity, stack, fort);
            if (kick is not null)
                yield return (kick, AiTacticScore.Constant(AiActionType.SecureCity).Value);
            yield break;
        }
        // AttackCity is the only step that uses AiMoveAct.Attack, aimed at the entrance.
        if (step == AiSecureStep.AttackCity)
        {
            yield return (
                new AiTacticOption(AiActionType.SecureCity, stack.Id, fort.Id,
                    entrance.X, entrance.Y, null, false, null, 0, "", AiMoveAct.Attack, null),
                AiTacticScore.Constant(AiActionType.SecureCity).Value);
            yield break;
        }
        // Hold aims at the fort's own cell. Enter and WalkIn aim at its entrance. Any other
        // step yields nothing.
        var point = step switch
        {
            AiSecureStep.Hold => (fort.X, fort.Y),
            AiSecureStep.Enter or AiSecureStep.WalkIn => entrance,
            _ => ((int X, int Y)?)null,
        };
        if (point is null) yield break;
        // The step is carried over as a fort step: Enter stays Enter, WalkIn becomes Move, and
        // Hold becomes Stay.
        yield return (
            new AiTacticOption(AiActionType.SecureCity, stack.Id, fort.Id,
                point.Value.X, point.Value.Y, step switch
                {
                    AiSecureStep.Enter => AiFortStep.Enter,
                    AiSecureStep.WalkIn => AiFortStep.Move,
                    _ => AiFortStep.Stay,
                }, false, null, 0, "", AiMoveAct.Move, null),
            AiTacticScore.Constant(AiActionType.SecureCity).Value);
    }
    /// <summary>
    /// This is false when the leader id is not in map.Units; otherwise the leader's category, taken
    /// from the book, decides.
    /// </summary>
    static bool SummonLeader(GameSession session, MapStack stack) =>
        session.Map.Units.TryGetValue(stack.LeaderId, out var leader)
        && UnitCategory.IsSummonImpl(session.Book.CategoryOf(leader.TypeId));
    /// <summary>
    /// Sends the stack toward the entrance of its owner's capital. It only runs for a stack that is
    /// not inside anything and whose owner has a fort of kind Capital.
    /// </summary>
    static IEnumerable<(AiTacticOption, double)> Retreat(
        GameSession session, AiTacticTurn turn, MapStack stack)
    {
        var map = session.Map;
        if (stack.Inside.Length > 0) yield break;
        var capital = Forts(map).FirstOrDefault(f =>
            f.Kind == SiteKind.Capital && Same(f.Owner, stack.Owner));
        if (capital is null) yield break;
        var home = Entrance(capital);
        var self = Position(map, stack);
        // Every id in the other forces is resolved to a stack, and ids missing from the map are
        // dropped by OfType. A stack gets an attack P, computed without support, only when it is
        // human-owned and fewer than 7 Cheb steps away. For example, a human stack at 6 gets its
        // P, while one at 7 or a non-human stack at 2 gets 0.
        var threats = turn.Forces.Others
            .Select(id => map.Stacks.GetValueOrDefault(id)).OfType<MapStack>()
            .Select(s => (Human: map.Players.TryGetValue(s.Owner, out var o) && o.IsHuman,
                          Cheb: Cheb(self, Position(map, s)), Stack: s))
            .Select(t => (t.Human, t.Cheb,
                P: t.Human && t.Cheb < 7 ? AttackOn(session, t.Stack, stack, false).P : 0d));
        if (!AiTacticEval.RetreatBuilt(false, Cheb(self, home), threats)) yield break;
        yield return (
            new AiTacticOption(AiActionType.Retreat, stack.Id, capital.Id, home.X, home.Y,
                null, false, null, 0, "", AiMoveAct.Move, null),
            AiTacticScore.Constant(AiActionType.Retreat).Value);
    }
    /// <summary>
    /// Compares the two groups. Each side's strength is measured against the other side's unit
    /// count. Support near the target's cell is added only when support is true. Whether the
    /// attacker can damage the target is decided from both sides' fighter lists.
    /// </summary>
    public static AiAttackStrength AttackOn(
        GameSession session, MapStack attacker, MapStack target, bool support = true)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(attacker);
        ArgumentNullException.ThrowIfNull(target);
        double attack = GroupStrength(session, attacker, true, target.UnitIds.Count, false);
        double defence = GroupStrength(session, target, false, attacker.UnitIds.Count, false);
        double add = support
            ? Support(session, attacker, Position(session.Map, target), target.Id) : 0d;
        var av = Fighters(session, attacker.UnitIds, false).ToList();
        var tv = Fighters(session, target.UnitIds, false).ToList();
        return new AiAttackStrength(defence, attack, add,
            AiStrength.CanDamage(av, tv));
    }
    /// <summary>
    /// One option per own fort. The score depends only on whether the fort step is Stay, and
    /// KickOut steps become eviction options or nothing.
    /// </summary>
    static IEnumerable<(AiTacticOption, double)> DefendCity(GameSession session, MapStack stack)
    {
        var map = session.Map;
        var self = Position(map, stack);
        foreach (var fort in OwnForts(map, stack))
        {
            var e = Entrance(fort);
            var step = FortStepOf(map, stack, fort, self, e);
            double score = AiTacticEval.DefendCityScore(step == AiFortStep.Stay);
            if (step == AiFortStep.KickOut)
            {
                var kick = KickOut(session, AiActionType.DefendCity, stack, fort);
                if (kick is not null) yield return (kick, score);
            }
            else yield return (
                new AiTacticOption(AiActionType.DefendCity, stack.Id, fort.Id, e.X, e.Y,
                    step, false, null, 0, "", AiMoveAct.Move, null), score);
        }
    }
    /// <summary>
    /// Drops excluded ids and targets near foreign capitals, then orders the rest by SetDistance of
    /// their offset from the given cell. Ties are broken by id with a case-insensitive comparison,
    /// so equal distances always come out in the same order. PickThree receives this ordered
    /// sequence with a test marking win targets, and the picked items are copied into a list that
    /// callers may index.
    /// </summary>
    static IReadOnlyList<T> Nearest<T>(
        IEnumerable<T> items, Func<T, (string Id, int X, int Y)> key,
        (int X, int Y) from, AiTacticTurn turn)
    {
        var list = new List<T>();
        list.AddRange(AiTacticScore.PickThree(items
            .Select(i => (Item: i, P: key(i)))
            .Where(p => !turn.Excluded.Contains(p.P.Id))
            // The charter drops a target inside an enemy capital's radius
            // unless it is a win objective.
            .Where(p => !RadiusDrops(turn, p.P.Id, (p.P.X, p.P.Y)))
            .OrderBy(p => AiTacticScore.SetDistance(p.P.X - from.X, p.P.Y - from.Y))
            .ThenBy(p => p.P.Id, StringComparer.OrdinalIgnoreCase),
            p => turn.WinTargets.Contains(p.P.Id))
            .Select(p => p.Item));
        return list;
    }
    /// <summary>
    /// With Radius 0 or below nothing is dropped, and win targets are never dropped. Otherwise a
    /// target is dropped when any foreign capital is within Radius Cheb steps of it.
    /// </summary>
    static bool RadiusDrops(AiTacticTurn turn, string id, (int X, int Y) pos) =>
        turn.Radius > 0 && !turn.WinTargets.Contains(id)
        && turn.ForeignCapitals.Any(c => Cheb(c, pos) <= turn.Radius);
    /// <summary>
    /// Only a rod leader whose owner and race are known gets crystals; otherwise the list is empty.
    /// Objects of kind CR, compared case-insensitively and lying on the map, are then filtered and
    /// passed through Nearest.
    /// </summary>
    static IReadOnlyList<MapObject> Crystals(
        GameSession session, AiTacticTurn turn, MapStack stack)
    {
        var map = session.Map;
        var book = session.Book;
        if (!(RodLeader(session, stack)
              && map.Players.TryGetValue(stack.Owner, out var player)
              && book.Economy.Races.TryGetValue(player.RaceId, out var species)))
            return [];
        int own = Economy.TerrainOfRace(species.RaceType);
        var ally = Diplomacy.AllyTerrain(
            map.Relations, Diplomacy.PlayerRaces(map, book.Economy), species.RaceType);
        var list = map.Objects.Values
            .Where(o => o.Kind.Equals("CR", StringComparison.OrdinalIgnoreCase)
                        && map.Contains(o.X, o.Y))
            // Skip crystals on the player's own land or on allied terrain.
            .Where(o => map.At(o.X, o.Y).Terrain != own
                        && !ally(map.At(o.X, o.Y).Terrain));
        return Nearest(list,
            o => (o.Id, o.X, o.Y), Position(map, stack), turn);
    }
    /// <summary>
    /// This is false when the leader unit is absent, and true only when the leader's category
    /// equals RodLeaderCategory.
    /// </summary>
    static bool RodLeader(GameSession session, MapStack stack) =>
        session.Map.Units.TryGetValue(stack.LeaderId, out var leader)
        && session.Book.LeaderCategoryOf(leader.TypeId) == RodLeaderCategory;
    /// <summary>
    /// Uses the stack itself as the target and its own cell as the point.
    /// </summary>
    internal static (AiTacticOption, double)? SelfChangeOrder(GameSession session, MapStack stack) =>
        ChangeOrderOption(session, stack, stack.Id, (stack.X, stack.Y));
    /// <summary>
    /// Offers a ChangeOrder option with the fixed score 1000 only when AiTacticOrders.ChangeOrder
    /// returns a non-null value for the stack's current order and AI order. Thief and Rod kinds,
    /// and neutral owners, are passed as flags. Without a point, the option's cell is (-1, -1).
    /// </summary>
    internal static (AiTacticOption, double)? ChangeOrderOption(
        GameSession session, MapStack stack, string target, (int X, int Y)? point = default) =>
        AiTacticOrders.ChangeOrder((StackOrder)stack.Order,
            (StackOrder)stack.AiOrder, KindOf(session, stack) is AiStackKind.Thief or AiStackKind.Rod,
                NeutralOwner(session, stack.Owner)) is not null
            ? (new AiTacticOption(AiActionType.ChangeOrder, stack.Id, target,
                point?.X ?? -1, point?.Y ?? -1, null, false, null, 0, "",
                AiMoveAct.Move, null), 1000d) : null;
    /// <summary>
    /// This always produces an option aimed at the rod's cell. Its score comes from whether the two
    /// owners are allied, the influence at the rod, the Cheb distance, whether the rod was captured
    /// by another stack, and today's memo status.
    /// </summary>
    static (AiTacticOption, double) AttackRod(GameSession session, AiTacticTurn turn,
        MapStack stack, MapRod rod, (int X, int Y) self)
    {
        int today = turn.Memo.Status(stack.Id, rod.Id, rod.X, rod.Y, turn.Day);
        return (
            new AiTacticOption(AiActionType.AttackRod, stack.Id, rod.Id, rod.X, rod.Y,
                null, false, null, 0, "", AiMoveAct.Move, null),
            AiTacticEval.AttackRod(turn.Weights,
                false,
                Allied(session, stack.Owner, rod.Owner),
                AiTacticScore.Influence(turn.Grid, rod.X, rod.Y),
                Cheb(self, (rod.X, rod.Y)), turn.CapturedByOther(stack.Id, rod.Id), today));
    }
    /// <summary>
    /// Offers pickup of bags that are not Gone, with nothing offered while the owner is captured. A
    /// water-only stack considers only bags on water. The roam variant skips stacks inside
    /// something and also drops bags whose distance fails TakeBagRoamAdmits.
    /// </summary>
    static IEnumerable<(AiTacticOption, double)> TakeBag(
        GameSession session, AiTacticTurn turn, MapStack stack, bool roam)
    {
        var map = session.Map;
        if (map.Players.TryGetValue(stack.Owner, out var owner) && owner.CapturedBy.Length > 0)
            yield break;
        if (roam && stack.Inside.Length > 0) yield break;
        var self = Position(map, stack);
        bool waterOnly = session.WaterOnly(stack);
        var bags = Nearest(
            map.Sites.Where(b => b.Kind == SiteKind.Bag && !b.Gone && (!waterOnly || session.IsWater(b.X, b.Y))),
            b => (b.Id, b.X, b.Y), self, turn);
        bool rodLeader = RodLeader(session, stack);
        foreach (var bag in bags)
        {
            int step = Cheb(self, (bag.X, bag.Y));
            if (roam && !AiTacticEval.TakeBagRoamAdmits(step)) continue;
            yield return (
                new AiTacticOption(
                    roam ? AiActionType.TakeBagRoam : AiActionType.TakeBag,
                    stack.Id, bag.Id, bag.X, bag.Y, null, false, null, 0, "",
                    AiMoveAct.Move, null),
                AiTacticEval.TakeBag(turn.Weights,
                    AiTacticScore.Influence(turn.Grid, bag.X, bag.Y), step,
                    rodLeader, turn.CapturedByOther(stack.Id, bag.Id)));
        }
    }
    /// <summary>The rod leader's plan over the nearest foreign crystals: attack the foreign rods
    /// standing by a crystal, otherwise plant a rod on the crystal's best free neighbour.</summary>
    static IEnumerable<(AiTacticOption, double)> RodPlan(
        GameSession session, AiTacticTurn turn, MapStack stack)
    {
        var map = session.Map;
        var self = Position(map, stack);
        // The crystals list and the cells list share one order, and the plan's crystal indexes
        // refer to positions in both.
        var crystals = Crystals(session, turn, stack);
        var allyLand = AllyLand(session, stack);
        // A rod within two cells of a crystal holds it, as RodNear counts.
        var cells = crystals.Select(c => AiTacticScore.RodCell(c.X, c.Y, self.X, self.Y,
            (x, y) => RodNear(map, x, y), allyLand, (x, y) => RodRefusal(map, x, y, stack))).ToList();
        // The owner counts as captured only when the owner is a known player with a non-empty
        // CapturedBy.
        bool captured = map.Players.TryGetValue(stack.Owner, out var owner) && owner.CapturedBy.Length > 0;
        // Each crystal lists the ids of rods of other owners within two cells of it on both axes,
        // plus its chosen cell. Its distance is the Cheb steps to that cell, or int.MaxValue when
        // there is no cell.
        var plan = AiTacticEval.RodPlan(captured, stack.LeaderAlive, crystals.Select((c, i) => new AiCrystal(
            [.. map.Rods.Values.Where(r => !Same(r.Owner, stack.Owner)
                && Math.Abs(r.X - c.X) <= 2 && Math.Abs(r.Y - c.Y) <= 2).Select(r => r.Id)],
            cells[i], cells[i] is { } cell ? Cheb(self, cell) : int.MaxValue)));
        // A candidate either names a rod to attack or gives the index of a crystal to plant on.
        foreach (var candidate in plan)
        {
            if (candidate.Type == AiActionType.AttackRod)
            {
                // If the rod id is no longer on the map, the candidate is skipped.
                if (map.Rods.TryGetValue(candidate.Rod, out var rod)) yield return AttackRod(session, turn, stack, rod, self);
                continue;
            }
            var crystal = crystals[candidate.Crystal];
            // The cell is read with the null-forgiving operator, so this loop depends on the plan
            // offering planting only for crystals that have a cell.
            var (x, y) = cells[candidate.Crystal]!.Value;
            // The score takes the influence and Cheb distance at the planting cell, whether the
            // crystal's Resource is 0, the capture check and the memo status for that cell.
            yield return (
                new AiTacticOption(AiActionType.PlantRod, stack.Id, crystal.Id, x, y,
                    null, false, null, 0, "", AiMoveAct.Move, null),
                AiTacticScore.PlantRod(turn.Weights, AiTacticScore.Influence(turn.Grid, x, y), Cheb(self, (x, y)),
                    crystal.Resource == 0, turn.CapturedByOther(stack.Id, crystal.Id),
                    turn.Memo.Status(stack.Id, crystal.Id, x, y, turn.Day)));
        }
    }
    /// <summary>Attacks on the nearest rods of other owners, for a living leader of a free owner.</summary>
    static IEnumerable<(AiTacticOption, double)> AttackAnyRod(
        GameSession session, AiTacticTurn turn, MapStack stack)
    {
        var map = session.Map;
        // The condition parses as "leader dead, or (owner known and captured)", so an unknown
        // owner does not block the attack.
        if (!stack.LeaderAlive
            || map.Players.TryGetValue(stack.Owner, out var owner) && owner.CapturedBy.Length > 0)
            yield break;
        var self = Position(map, stack);
        foreach (var rod in Nearest(map.Rods.Values.Where(r => !Same(r.Owner, stack.Owner)),
            r => (r.Id, r.X, r.Y), self, turn))
            yield return AttackRod(session, turn, stack, rod, self);
    }
    /// <summary>
    /// Rods of every owner count here, the stack's own included, within two cells on each axis.
    /// </summary>
    static bool RodNear(MapState map, int x, int y) =>
        map.Rods.Values.Any(r => Math.Abs(r.X - x) <= 2 && Math.Abs(r.Y - y) <= 2);
    /// <summary>
    /// When the owner or its race is unknown, the predicate is always false. Otherwise it is true
    /// for on-map cells whose terrain the ally-terrain test accepts.
    /// </summary>
    static Func<int, int, bool> AllyLand(GameSession session, MapStack stack)
    {
        var map = session.Map;
        var book = session.Book;
        if (!map.Players.TryGetValue(stack.Owner, out var player)
            || !book.Economy.Races.TryGetValue(player.RaceId, out var species))
            return (_, _) => false;
        var ally = Diplomacy.AllyTerrain(
            map.Relations, Diplomacy.PlayerRaces(map, book.Economy), species.RaceType);
        return (x, y) => map.Contains(x, y) && ally(map.At(x, y).Terrain);
    }
    /// <summary>Whether building at (x, y) would refuse: the ground does not
    /// allow it, another object holds the cell, or a fort or a foreign stack
    /// stands on a neighbouring cell.</summary>
    static bool RodRefusal(MapState map, int x, int y, MapStack own)
    {
        // Cells off the map, or whose ground is not Plain, are refused outright.
        if (!map.Contains(x, y) || map.At(x, y).Ground != Ground.Plain) return true;
        // Objects of kind LO, and the building stack itself, do not block the cell.
        if (map.Plan.TryGetValue((x, y), out var there)
            && there.Any(id => Kind(id) != "LO" && !Same(id, own.Id))) return true;
        // The 3 by 3 scan includes the cell itself. Empty plan entries are skipped, and any FT
        // object or any stack of another owner in the block refuses the cell.
        for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++)
        {
            if (!map.Plan.TryGetValue((x + dx, y + dy), out var ids)) continue;
            if (ids.Any(id => Kind(id) == "FT")) return true;
            if (ids.Any(id => map.Stacks.TryGetValue(id, out var s) && !Same(s.Owner, own.Owner)))
                return true;
        }
        return false;
    }

    /// <summary>
    /// This returns false when either player or either race is unknown, and also when both races
    /// share a race type. Only different race types are checked with Diplomacy.AreAllies.
    /// </summary>
    public static bool Allied(GameSession session, string a, string b)
    {
        var map = session.Map;
        var races = session.Book.Economy.Races;
        if (!map.Players.TryGetValue(a, out var pa) || !map.Players.TryGetValue(b, out var pb)
            || !races.TryGetValue(pa.RaceId, out var ra) || !races.TryGetValue(pb.RaceId, out var rb))
            return false;
        return ra.RaceType != rb.RaceType
            && Diplomacy.AreAllies(map.Relations, ra.RaceType, rb.RaceType);
    }

    /// <summary>
    /// Takes the two characters at positions 4 and 5 and uppercases them, so an id "ab12ft9" gives
    /// "FT". Ids shorter than 6 characters give an empty kind.
    /// </summary>
    private static string Kind(string id) => id.Length >= 6 ? id.Substring(4, 2).ToUpperInvariant() : "";
}
