/*
 * Builds scored tactic options for an AI stack: moving to an event zone, guarding nearby stacks,
 * defending a party or a location, and hiring in its own forts. When a path is blocked, PickObject
 * and FindBlocker find what blocks it, and ObjectAction turns that into a bag pickup, a move or an
 * attack. SearchPath and Goal share the same move options, and SearchPath feeds PathFinder the
 * hostility and invisibility predicates built here. FindBlocker and ExcludeCell write into
 * turn.Excluded, so cells with no path drop out of the rest of the turn.
 */
using D2.Rules.Battle;
using D2.Rules.Map;

namespace D2.Data.Play;

public static partial class AiTactics
{
    /// <summary>
    /// Forts whose subrace matches the stack's and that pass FortUsable, sorted by id ignoring case
    /// so the order does not depend on how the map stores them.
    /// </summary>
    private static IEnumerable<MapSite> OwnForts(MapState map, MapStack stack) =>
        Forts(map)
            .Where(f => Same(f.Subrace, stack.Subrace) && FortUsable(map, f))
            .OrderBy(static f => f.Id, StringComparer.OrdinalIgnoreCase);

    /// <summary>Крепость во время бунта и город захваченного игрока брать нельзя.</summary>
    private static bool FortUsable(MapState map, MapSite fort)
    {
        // A village counts as rioting only when RiotTurn has a value above zero, so a null or
        // non-positive RiotTurn leaves it usable.
        if (fort.Kind == SiteKind.Village && fort.RiotTurn is > 0) return false;
        // A capital whose owner is missing from Players counts as usable.
        return fort.Kind != SiteKind.Capital || !map.Players.TryGetValue(fort.Owner, out MapPlayer? other) || other.CapturedBy.Length == 0;
    }

    /// <summary>
    /// Кого выгнать из крепости и куда: первая проходимая клетка у входа по
    /// <see cref="KickOutOffsets"/>, иначе сам вход.
    /// </summary>
    private static AiTacticOption? KickOut(GameSession session, AiActionType type, MapStack stack, MapSite fort)
    {
        // With no stack under fort.StackId there is no guest to move out, so there is no option.
        if (!session.Map.Stacks.TryGetValue(fort.StackId, out MapStack? guest)) return null;
        // The search for an exit cell starts from the fort's entrance, and the entrance itself is
        // the fallback destination.
        var (eX, eY) = Entrance(fort);
        (int X, int Y) dest = (eX, eY);
        // Offsets are tried in KickOutOffsets order, and the first passable cell wins.
        foreach (var (dX, dY) in KickOutOffsets)
        {
            if (CanExit(session, guest, eX + dX, eY + dY)) { dest = (eX + dX, eY + dY); break; }
        }
        // The option targets the fort, but the guest's id is passed along, with the KickOut step
        // and a Move act, so the guest is the one who moves to dest.
        return new AiTacticOption(type, stack.Id, fort.Id, dest.X, dest.Y, AiFortStep.KickOut, false, null, 0, guest.Id, AiMoveAct.Move, null);
    }

    /// <summary>Клетка лежит на карте и гость может в неё выйти.</summary>
    internal static bool CanExit(GameSession session, MapStack guest, int x, int y)
    {
        MapState map = session.Map;
        // The fifth flag follows whether the guest can only move on water; the other flags are
        // fixed.
        MoveOptions options = new MoveOptions(true, true, true, true, session.WaterOnly(guest), true);
        // Contains is checked first, so CellCost is never asked about a cell off the map, and a
        // cost of 0 means the guest cannot enter.
        return map.Contains(x, y) && PathFinder.CellCost(map, guest, x, y, options, MovementRules.Vanilla) != 0;
    }

    /// <summary>
    /// True only when the fort holds a stack and it is a different stack from this one.
    /// </summary>
    private static bool Occupied(MapSite fort, MapStack stack) => fort.StackId.Length > 0 && !Same(fort.StackId, stack.Id);

    /// <summary>
    /// Three flags feed AiTacticEval.FortStep: the stack is already in the fort (as its stack or
    /// through Inside), it is at most one cell from the point, and another stack occupies the fort.
    /// </summary>
    private static AiFortStep FortStepOf(MapState map, MapStack stack, MapSite fort, (int X, int Y) self, (int X, int Y) point) =>
        AiTacticEval.FortStep(Same(fort.StackId, stack.Id) || Same(stack.Inside, fort.Id), Cheb(self, point) <= 1, Occupied(fort, stack));

    /// <summary>Дистанция по Чебышёву.</summary>
    private static int Cheb((int X, int Y) a, (int X, int Y) b) => Math.Max(Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

    /// <summary>
    /// Every id and owner comparison here goes through this, so ids that differ only in letter case
    /// count as equal.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Идти к зоне события из приказа отряда; уже стоит на ней — оставаться на месте.
    /// Отряд, которому доступна только вода, к зоне на суше не идёт.
    /// </summary>
    private static IEnumerable<(AiTacticOption? Action, double Score)> MoveToLocation(GameSession session, AiTacticTurn turn, MapStack stack)
    {
        // The target comes from the stack's current order and is looked up as an event zone id.
        string target = OrderOf(stack).target;
        // An order that does not name a known zone gives no option at all.
        EventZone? zone = session.State.Events.Zones.GetValueOrDefault(target);
        if (zone is null) yield break;
        // A water-only stack never heads for a zone on land.
        if (session.WaterOnly(stack) && !session.IsWater(zone.X, zone.Y)) yield break;
        // Stays null when ActionAt finds nothing to do on the way, and in that case nothing is
        // yielded.
        AiTacticOption? option;
        // Away from the zone, ActionAt works out the obstacle on the way. Already on it, the stack
        // stands, with the zone itself as the evaluation target.
        if (stack.X != zone.X || stack.Y != zone.Y)
            option = ActionAt(session, turn, stack, AiActionType.MoveToLocation, zone.Id, (zone.X, zone.Y), 0);
        else
            option = new AiTacticOption(AiActionType.MoveToLocation, stack.Id, zone.Id, zone.X, zone.Y, null, false, null, 0, "", AiMoveAct.Stand, new AiEvalTarget(zone.Id, zone.X, zone.Y));
        // The score is a fixed constant for MoveToLocation, not one that depends on distance.
        if (option is not null)
            yield return (option, AiTacticScore.Constant(AiActionType.MoveToLocation, false).Value);
    }

    /// <summary>Действие с препятствием на пути к точке; оценка ведётся по самой точке.</summary>
    private static AiTacticOption? ActionAt(GameSession session, AiTacticTurn turn, MapStack stack, AiActionType type, string id, (int X, int Y) point, int minLen)
    {
        // ObjectAction may return an action aimed at a blocker rather than at the point.
        AiTacticOption? action = ObjectAction(session, turn, stack, type, id, point, minLen);
        if (action is null) return null;
        // Eval is replaced so the option is scored at the point. For example, a bag at (4,4) on
        // the way to (6,6) is acted on at (4,4) but evaluated at (6,6).
        return action with { Eval = new AiEvalTarget(id, point.X, point.Y) };
    }

    /// <summary>
    /// Что делать с препятствием на пути к точке: подобрать мешок, идти в зону или место,
    /// атаковать вражеский отряд либо подойти к своему.
    /// </summary>
    private static AiTacticOption? ObjectAction(GameSession session, AiTacticTurn turn, MapStack stack, AiActionType type, string id, (int X, int Y) point, int minLen)
    {
        MapState map = session.Map;
        // Null means no path, a path shorter than minLen, or nothing found blocking it.
        Blocking? picked = PickObject(session, turn, stack, id, point, minLen);
        if (picked is null) return null;
        Blocking block = picked.Value;
        // Bags are checked first and get the Bag act at the bag's cell.
        if (block.IsBag) return new AiTacticOption(type, stack.Id, block.Id, block.X, block.Y, null, false, null, 0, "", AiMoveAct.Bag, null);
        // An event zone is simply walked to.
        if (session.State.Events.Zones.ContainsKey(block.Id))
            return new AiTacticOption(type, stack.Id, block.Id, block.X, block.Y, null, false, null, 0, "", AiMoveAct.Move, null);
        // A site is walked to at the site's own coordinates, not the cell where it was found.
        if (map.Sites.FirstOrDefault(f => Same(f.Id, block.Id)) is MapSite fort)
            return new AiTacticOption(type, stack.Id, fort.Id, fort.X, fort.Y, null, false, null, 0, "", AiMoveAct.Move, null);
        // An id that is neither a zone, a site nor a known stack gives no action.
        if (!map.Stacks.TryGetValue(block.Id, out MapStack? other)) return null;
        // Position is used rather than other.X and other.Y, so the target cell comes from
        // Position.
        var occupied = Position(map, other);
        // An attack needs hostility counting stacks inside sites, and no alliance between the
        // owners.
        if (HostileTo(session, stack, other, countInside: true) && !Allied(session, stack.Owner, other.Owner))
        {
            // An explicit order to attack exactly this stack keeps the attack even when AttackOn
            // rejects it.
            bool onTarget = stack.Order == (int)StackOrder.AttackStack && Same(stack.OrderTarget, other.Id);
            // If AttackOn reports P of zero and the stack was not ordered to attack this stack,
            // there is no option.
            if (AttackOn(session, stack, other, false).P == 0 && !onTarget) return null;
            return new AiTacticOption(type, stack.Id, other.Id, occupied.X, occupied.Y, null, false, null, 0, "", AiMoveAct.Attack, null);
        }
        // A non-hostile stack already next to this one gives no move.
        if (Cheb(Position(map, stack), occupied) is 1) return null;
        return new AiTacticOption(type, stack.Id, other.Id, occupied.X, occupied.Y, null, false, null, 0, "", AiMoveAct.Move, null);
    }

    /// <summary>
    /// Препятствие на пути к точке: сначала по дневному пути, затем по пути с мешками,
    /// иначе рекурсивным поиском через <see cref="FindBlocker"/>.
    /// </summary>
    private static Blocking? PickObject(GameSession session, AiTacticTurn turn, MapStack stack, string id, (int X, int Y) point, int minLen)
    {
        MapState map = session.Map;
        // First try is the day path (mode 1) without bags.
        StackPath path = SearchPath(session, stack, point, 1, false);
        // A non-empty, useful day path decides the result by itself, and the bag path is not
        // tried.
        if (path.Points.Count > 0 && PathUseful(session, stack, path, point))
        {
            // A path shorter than minLen gives no blocker.
            if (path.Points.Count < minLen) return null;
            // The cut cell if the path was cut off, otherwise the cell the path really ends at.
            var (cutX, cutY) = path.CutAt ?? Goal(session, stack, point);
            // In that cell a stack comes first, then a lair that is also an event zone, then a
            // site.
            if (map.Plan.GetValueOrDefault((cutX, cutY))?.FirstOrDefault(o => Kind(o) == "KC") is { } occupant)
                return new Blocking(occupant, cutX, cutY, false);
            if (map.Plan.GetValueOrDefault((cutX, cutY))?.FirstOrDefault(o => Kind(o) == "LO") is { } lair
                && session.State.Events.Zones.ContainsKey(lair))
                return new Blocking(lair, cutX, cutY, false);
            if (map.Plan.GetValueOrDefault((cutX, cutY))?.FirstOrDefault(o => Kind(o) == "FT") is { } site)
                return new Blocking(site, cutX, cutY, false);
            return null;
        }
        // Only when the day path gave nothing useful is the path that allows bags tried.
        StackPath bagPath = SearchPath(session, stack, point, 1, true);
        if (bagPath.Points.Count > 0 && PathUseful(session, stack, bagPath, point))
        {
                if (bagPath.Points.Count < minLen) return null;
                // The goal or cut cell goes first in the list of cells.
                var (gX, gY) = bagPath.CutAt ?? Goal(session, stack, point);
                var cells = new List<(int X, int Y)> { (gX, gY) };
                // Then each path point in path order, so the first bag met wins.
                cells.AddRange(bagPath.Points.Select(static p => (p.X, p.Y)));
                foreach (var (nX, nY) in cells)
                {
                    string? block = map.Plan.GetValueOrDefault((nX, nY))?.FirstOrDefault(o => Kind(o) == "BG");
                    if (block is not null) return new Blocking(block, nX, nY, true);
                }
                return null;
        }
        // The stack itself, and the target when it is a stack, are excluded so neither is reported
        // as its own blocker.
        var excl = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { stack.Id };
        if (map.Stacks.ContainsKey(id)) excl.Add(id);
        // With no usable path either way, the blocker search runs over all stacks.
        return FindBlocker(session, turn, stack, point, excl, minLen);
    }

    /// <summary>
    /// Рекурсивный поиск препятствия вдоль пути с конца: подходит первое, к которому есть
    /// путь не короче <paramref name="minLen"/>, иначе поиск продолжается от найденных.
    /// Клетка без пути исключается.
    /// </summary>
    private static Blocking? FindBlocker(GameSession session, AiTacticTurn turn, MapStack stack, (int X, int Y) point, HashSet<string> excl, int minLen)
    {
        // Searches with bags and with every stack taken into account.
        StackPath path = SearchPath(session, stack, point, 1, true, allStacks: true);
        // No path at all: the objects in the target cell are excluded for this turn.
        if (path.Points.Count == 0)
        {
            ExcludeCell(session, turn, point);
            return null;
        }
        // A useless path returns null without excluding anything.
        if (!PathUseful(session, stack, path, point)) return null;
        // Path points are scanned from the end back toward the stack, so blockers nearer the
        // target are tried first.
        for (int i = path.Points.Count - 1; i >= 0; i--)
        {
            // Candidates next to this path point that are not yet excluded.
            List<Blocking> near = BlockersNear(session, stack, (path.Points[i].X, path.Points[i].Y), excl);
            foreach (var block in near)
            {
                // Each candidate goes into the shared excl set before it is tested, so deeper
                // recursion never considers it again.
                excl.Add(block.Id);
                var around = SearchPath(session, stack, (block.X, block.Y), 1, false);
                // The first candidate reachable by a non-empty day path of at least minLen points
                // is the answer.
                if (around.Points.Count > 0 && around.Points.Count >= minLen) return block;
            }
            // Only after every candidate at this point fails does the search recurse through each
            // one in turn.
            foreach (var block in near)
                if (FindBlocker(session, turn, stack, (block.X, block.Y), excl, minLen) is { } deeper) return deeper;
        }
        // Nothing on the whole path led to a blocker, so the target cell's objects are excluded
        // for the turn.
        ExcludeCell(session, turn, point);
        return null;
    }

    /// <summary>Вражеские отряды и мешки в соседних клетках, в порядке <see cref="BlockerCells"/>.</summary>
    private static List<Blocking> BlockersNear(GameSession session, MapStack stack, (int X, int Y) point, HashSet<string> excl)
    {
        MapState map = session.Map;
        var found = new List<Blocking>();
        // Neighbours are visited in BlockerCells order, which sets the order of the result.
        foreach (var (dX, dY) in BlockerCells)
        {
            (int X, int Y) near = (point.X + dX, point.Y + dY);
            // Cells with nothing planned on them are skipped.
            IReadOnlyList<string>? plan = map.Plan.GetValueOrDefault(near);
            if (plan is null) continue;
            // A stack in the cell hides any bag there, even when the stack itself is excluded or
            // not hostile.
            string? occupant = plan.FirstOrDefault(o => Kind(o) == "KC");
            if (occupant is not null)
            {
                // Default HostileTo flags are used here, so stacks inside sites and invisible
                // stacks are not blockers.
                if (!excl.Contains(occupant)
                    && map.Stacks.TryGetValue(occupant, out MapStack? other)
                    && HostileTo(session, stack, other))
                    found.Add(new Blocking(occupant, other.X, other.Y, false));
            }
            else
            {
                // A bag is recorded at the neighbour cell, while a stack is recorded at its own X
                // and Y.
                string? bag = plan.FirstOrDefault(o => Kind(o) == "BG");
                if (bag is not null && !excl.Contains(bag)) found.Add(new Blocking(bag, near.X, near.Y, true));
            }
        }
        return found;
    }

    /// <summary>
    /// Путь длиннее одной клетки полезен всегда. Короткий бесполезен, если в конце стоит
    /// не враждебный отряд, а при приказе рейда без движения — если там есть объект.
    /// </summary>
    private static bool PathUseful(GameSession session, MapStack stack, StackPath path, (int X, int Y) point)
    {
        // Two or more points are always useful. Only a single-point path goes through the checks
        // below.
        if (path.Points.Count > 1) return true;
        MapState map = session.Map;
        // The cell the one-point path ends in: the cut cell, or the real goal.
        var (cutX, cutY) = path.CutAt ?? Goal(session, stack, point);
        // A cell with no plan counts as empty.
        IReadOnlyList<string> plan = map.Plan.GetValueOrDefault((cutX, cutY)) ?? [];
        // A single step onto a stack that is not hostile, counting stacks inside sites, is
        // useless.
        if (plan.FirstOrDefault(o => Kind(o) == "KC") is { } far
            && map.Stacks.TryGetValue(far, out MapStack? host)
            && !HostileTo(session, stack, host, countInside: true)) return false;
        // Any order other than Stand makes the one-step path useful.
        if (stack.Order != (int)StackOrder.Stand) return true;
        // Under the Stand order, a one-cell path onto any of these object kinds is useless.
        return !plan.Any(o => Kind(o) is "FT" or "CR" or "RU" or "MM" or "RD" or "SI");
    }

    /// <summary>Исключает из хода объекты клетки, к которой нет пути.</summary>
    private static void ExcludeCell(GameSession session, AiTacticTurn turn, (int X, int Y) point)
    {
        // Only objects of the listed kinds are excluded, so for example an LO entry in the cell
        // stays.
        foreach (string id in session.Map.Plan.GetValueOrDefault(point) ?? [])
            if (Kind(id) is "FT" or "KC" or "BG" or "SI" or "RU" or "CR")
                turn.Excluded.Add(id);
    }

    /// <summary>Враждебен ли другой отряд: не сам отряд, не та же подраса и не та же раса владельца.</summary>
    private static bool HostileTo(GameSession session, MapStack stack, MapStack other, bool seeInvisible = false, bool countInside = false, bool ignoreRace = false)
    {
        // A stack is never hostile to itself.
        if (Same(stack.Id, other.Id)) return false;
        MapState map = session.Map;
        int subraceKind;
        // Same-subrace stacks are never hostile, except when the own subrace is the neutral one.
        // Then this check is skipped, and only the race and visibility rules below decide.
        if (!(map.Subraces.TryGetValue(stack.Subrace, out subraceKind) && subraceKind == NeutralSubrace) && Same(stack.Subrace, other.Subrace)) return false;
        // When ignoreRace is set (at the path's target, as PathHostile passes it) the race check
        // is skipped.
        if (!ignoreRace)
        {
            var races = session.Book.Economy.Races;
            // If either owner or race is unknown, the values do not match or are null, and the
            // race check blocks nothing.
            int? ownRace = PlayerRaceType(map, races, stack.Owner);
            // Owners of the same known race that is not the neutral type are never hostile.
            if (ownRace is { } race && race != NeutralRaceType && ownRace == PlayerRaceType(map, races, other.Owner)) return false;
        }
        // Stacks inside something are not hostile unless countInside is set.
        if (!countInside && other.Inside.Length > 0) return false;
        // Invisible stacks count only when seeInvisible is set.
        return seeInvisible || !session.Invisible(other.Id);
    }

    /// <summary>Тип расы владельца; null — владелец или его раса неизвестны.</summary>
    private static int? PlayerRaceType(MapState map, IReadOnlyDictionary<string, RaceInfo> races, string ownerId)
        => map.Players.TryGetValue(ownerId, out MapPlayer? player) && races.TryGetValue(player.RaceId, out RaceInfo? race)
            ? race.RaceType : null;

    /// <summary>
    /// Path masks see invisible stacks and stacks inside sites, and drop the race check at the
    /// target.
    /// </summary>
    public static Func<MapStack, bool, bool> PathHostile(GameSession session, MapStack stack) =>
        (other, atTarget) => HostileTo(session, stack, other, seeInvisible: true, countInside: true, ignoreRace: atTarget);

    /// <summary>
    /// Like PathHostile, but stacks inside sites are not hostile, and allied owners never are.
    /// </summary>
    public static Func<MapStack, bool, bool> ObjectHostile(GameSession session, MapStack stack)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(stack);
        return (other, atTarget) => HostileTo(session, stack, other, seeInvisible: true, countInside: false, ignoreRace: atTarget)
            && !Allied(session, stack.Owner, other.Owner);
    }

    /// <summary>
    /// Any visible stack with a different owner counts, with no race, subrace or alliance check.
    /// </summary>
    public static Func<MapStack, bool> ReachHostile(GameSession session, MapStack stack)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(stack);
        return other => !Same(other.Owner, stack.Owner) && !session.Invisible(other.Id);
    }

    /// <summary>
    /// Marks a stack as masked when the session considers it invisible.
    /// </summary>
    public static Func<MapStack, bool> MaskInvisible(GameSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        return s => session.Invisible(s.Id);
    }

    /// <summary>
    /// Путь отряда к точке с масками AI. Оборванный путь укорачивается до достижимой части.
    /// </summary>
    private static StackPath SearchPath(GameSession session, MapStack stack, (int X, int Y) point, int mode, bool bags, bool allStacks = false)
    {
        MapState map = session.Map;
        // ForbidWaterOnLand is forced on, as in Goal, so both agree on the end cell.
        MoveOptions options = session.MoveOptionsOf(stack) with { ForbidWaterOnLand = true };
        // Masks take the alliance check, whether bags are allowed, whether all stacks count, the
        // path hostility rule and invisibility.
        var masks = PathFinder.AiMasks(map, stack, point.X, point.Y, mode, options, MovementRules.Vanilla,
            (x, y) => Allied(session, x, y), bags, allStacks, PathHostile(session, stack),
            MaskInvisible(session), false);
        // The search is bounded by the stack's movement allowance for the day.
        StackPath path = PathFinder.Find(map, stack, point.X, point.Y, options, MovementRules.Vanilla,
            session.DayAllowance(stack), ReachHostile(session, stack), masks, 0, null);
        // For a cut-off path, only the reachable part is kept.
        if (path.CutAt.HasValue)
        {
            path = path with { };
            var kept = new List<PathPoint>();
            // Keeps Reachable + 1 points. For example, Reachable = 2 keeps the first three points.
            kept.AddRange(path.Points.Take(path.Reachable + 1));
            path = path with { Points = [.. kept] };
        }
        return path;
    }

    /// <summary>Клетка, в которую фактически приходит путь к точке.</summary>
    private static (int X, int Y) Goal(GameSession session, MapStack stack, (int X, int Y) point)
    {
        // Same options as SearchPath, so this is the cell that path would end in.
        MoveOptions options = session.MoveOptionsOf(stack) with { ForbidWaterOnLand = true };
        return PathFinder.Target(session.Map, stack, point.X, point.Y, options, MovementRules.Vanilla);
    }

    /// <summary>Охрана соседних отрядов в пределах дальности охраны.</summary>
    private static IEnumerable<(AiTacticOption? Action, double Score)> Guard(GameSession session, MapStack stack)
    {
        MapState map = session.Map;
        (int X, int Y) self = Position(map, stack);
        // The guard range comes from the game book.
        int range = session.Book.GuardRange;
        // −1 when unknown, so two stacks whose leaders' races are both unknown compare as the same
        // race.
        int ownRace = LeaderRaceType(session, stack);
        bool selfWaterOnly = session.WaterOnly(stack);
        // Stacks are visited in id order, ignoring case, so options come out in a stable order.
        foreach (MapStack s in map.Stacks.Values.OrderBy(static o => o.Id, StringComparer.OrdinalIgnoreCase))
        {
            // Every fact GuardAdmits needs is gathered here: the other stack's order, its
            // distance, shared subrace, being inside, water, invisibility, alliance and same
            // leader race.
            var candidate = new AiGuardCandidate(OrderOf(s).Item1, Cheb(self, (s.X, s.Y)), Same(s.Subrace, stack.Subrace),
                s.Inside.Length > 0, session.IsWater(s.X, s.Y), session.Invisible(s.Id),
                Allied(session, stack.Owner, s.Owner), LeaderRaceType(session, s) == ownRace);
            if (!AiTacticEval.GuardAdmits(candidate, selfWaterOnly, range)) continue;
            // Every admitted stack gives its own Guard option with the same constant score.
            yield return (new AiTacticOption(AiActionType.Guard, stack.Id, s.Id, s.X, s.Y, null, false, null, 0, "", AiMoveAct.Move, null),
                AiTacticScore.Constant(AiActionType.Guard, false).Value);
        }
    }

    /// <summary>Защита отряда из приказа: враги в радиусе вокруг него.</summary>
    private static IEnumerable<(AiTacticOption, double)> DefendParty(GameSession session, AiTacticTurn turn, MapStack stack)
    {
        MapState map = session.Map;
        // A party that is gone gives no option.
        if (!map.Stacks.TryGetValue(OrderOf(stack).target, out MapStack? party)) return [];
        // The radius is derived from PartyRange through DefendPartyRadius, and the centre is the
        // party's position.
        return DefendAround(session, stack, AiActionType.DefendParty, party.Id, Position(map, party),
            AiTacticEval.DefendPartyRadius(session.Book.PartyRange));
    }

    /// <summary>Защита точки из приказа: враги в радиусе вокруг зоны события.</summary>
    private static IEnumerable<(AiTacticOption, double)> DefendLocation(GameSession session, AiTacticTurn turn, MapStack stack)
    {
        EventZone? zone = session.State.Events.Zones.GetValueOrDefault(OrderOf(stack).target);
        if (zone is null) return [];
        // Unlike DefendParty, the book's LocationRange is used directly as the radius.
        return DefendAround(session, stack, AiActionType.DefendLocation, zone.Id, (zone.X, zone.Y), session.Book.LocationRange);
    }

    /// <summary>
    /// Атака каждого врага, которого допускает DefendEnemyAdmits в радиусе вокруг охраняемой точки;
    /// без врагов — вернуться к ней, если отряд не стоит на ней.
    /// </summary>
    private static IEnumerable<(AiTacticOption, double)> DefendAround(GameSession session, MapStack stack,
        AiActionType type, string keep, (int X, int Y) at, int radius)
    {
        MapState map = session.Map;
        bool selfWaterOnly = session.WaterOnly(stack);
        // Whether this stack can fight is worked out once and passed for every candidate.
        bool canFight = GroupCanFight(session, stack);
        bool any = false;
        foreach (MapStack s in map.Stacks.Values.OrderBy(static o => o.Id, StringComparer.OrdinalIgnoreCase))
        {
            (int X, int Y) e = Position(map, s);
            // Stacks of the same owner are skipped before DefendEnemyAdmits is asked.
            if (Same(s.Owner, stack.Owner)
                || !AiTacticEval.DefendEnemyAdmits(Same(s.Id, stack.Id), s.Inside.Length > 0, Cheb(at, e), radius,
                    selfWaterOnly, session.IsWater(e.X, e.Y), session.Invisible(s.Id), canFight,
                    Allied(session, stack.Owner, s.Owner))) continue;
            // Set as soon as one enemy is admitted, which rules out the return move.
            any = true;
            // The option carries the defend type, but it is scored with the AttackStack constant.
            yield return (new AiTacticOption(type, stack.Id, s.Id, e.X, e.Y, null, false, null, 0, "", AiMoveAct.Attack, null),
                AiTacticScore.Constant(AiActionType.AttackStack).Value);
        }
        // With no enemy, a stack away from the point moves back to it, scored as MoveToLocation. A
        // stack already on the point gets no option.
        if (!any && Position(map, stack) != at)
            yield return (new AiTacticOption(type, stack.Id, keep, at.X, at.Y, null, false, null, 0, "", AiMoveAct.Move, null),
                AiTacticScore.Constant(AiActionType.MoveToLocation).Value);
    }

    /// <summary>Тип расы лидера отряда, −1 — неизвестен.</summary>
    private static int LeaderRaceType(GameSession session, MapStack stack)
    {
        GameBook book = session.Book;
        // The leader's race is looked up through its unit type. A missing unit or race gives −1.
        return session.Map.Units.TryGetValue(stack.LeaderId, out var leader)
            && book.Economy.Races.TryGetValue(book.RaceOf(leader.TypeId), out var race)
            ? race.RaceType
            : -1;
    }

    /// <summary>Найм отрядов в своих крепостях; занятую гостем крепость сперва освобождают.</summary>
    private static IEnumerable<(AiTacticOption? Action, double Score)> HireUnit(GameSession session, AiTacticTurn turn, MapStack stack)
    {
        MapState map = session.Map;
        // An owner that has been captured hires nothing.
        if (map.Players.TryGetValue(stack.Owner, out MapPlayer? owner) && owner.CapturedBy.Length > 0) yield break;
        // Free cells in the stack. Zero means there is no room to hire.
        int free = session.FreeCells(stack);
        // A stack that is inside something does not hire either.
        if (free == 0 || stack.Inside.Length > 0) yield break;
        (int X, int Y) self = Position(map, stack);
        // Unlike OwnForts, these forts are chosen by owner, not by subrace, and still must pass
        // FortUsable.
        foreach (MapSite fort in Forts(map)
            .Where(f => Same(f.Owner, stack.Owner) && FortUsable(map, f))
            .OrderBy(static f => f.Id, StringComparer.OrdinalIgnoreCase))
        {
            (int X, int Y) entrance = Entrance(fort);
            // The step depends on whether the stack is in the fort, next to the entrance, or finds
            // the fort occupied.
            AiFortStep step = FortStepOf(map, stack, fort, self, entrance);
            // The score is computed once per fort and shared by whichever option follows.
            double score = AiTacticEval.HireUnit(turn.Weights, fort.StackId.Length > 0, free, Cheb(self, entrance),
                CanTakeFromGarrison(session, fort, free), turn.CapturedByOther(stack.Id, fort.Id));
            // An occupied fort first needs its guest moved out, so the option becomes a kick-out.
            if (step == AiFortStep.KickOut)
            {
                AiTacticOption? kick = KickOut(session, AiActionType.HireUnit, stack, fort);
                // A fort whose guest stack cannot be found gives nothing.
                if (kick is not null) yield return (kick, score);
            }
            else
            {
                // Otherwise the stack heads for the entrance with the step that was worked out.
                yield return (new AiTacticOption(AiActionType.HireUnit, stack.Id, fort.Id, entrance.X, entrance.Y, step, false, null, 0, "", AiMoveAct.Move, null), score);
            }
        }
    }
}
