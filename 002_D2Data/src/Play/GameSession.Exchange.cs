/*
 * Checks and applies actions on the current map: swapping units between adjacent friendly stacks,
 * rearranging slots inside one stack, promoting units, dropping and closing item bags, clearing
 * fort references, and computing a player's sight around a cell. Mutators never edit the map
 * collections in place; they copy them, build a new map with With, and store it by replacing State
 * with Looks rebuilt through Retold. Checks return a refusal text or code, with null or 0 meaning
 * allowed. ForceDynLevel, DropBag and MoveInGroup run their check first and pass its refusal back
 * unchanged.
 */
using D2.Rules.Map;

namespace D2.Data.Play;

public sealed partial class GameSession
{
    // Обмен возможен с отрядом того же владельца на любой из восьми соседних
    // клеток; ответ — причина отказа, null — можно.
    public string? ExchangeCheck(string stackId, int x, int y, out string otherId)
    {
        // Cleared first so every refusal path leaves otherId empty.
        otherId = "";
        var state = Map;
        if (!state.Stacks.TryGetValue(stackId, out var mine))
            return "нет отряда " + stackId;
        if (mine.Inside.Length > 0)
            return "отряд в укреплении";
        // The target must be one of the eight neighbours: for a stack at (5,5), (6,4) passes,
        // while (7,5) and (5,5) itself are refused.
        if (Math.Abs(x - mine.X) > 1 || Math.Abs(y - mine.Y) > 1 || (x == mine.X && y == mine.Y))
            return "клетка не рядом с отрядом";

        // Only the first stack on the cell that is not inside a fortification is considered.
        var other = state.Stacks.Values.FirstOrDefault(s => s.X == x && s.Y == y && s.Inside.Length == 0);
        if (other is null)
            return "на клетке нет отряда";
        if (!Same(other.Owner, mine.Owner))
            return "отряд чужой";

        otherId = other.Id;
        return null;
    }

    public string? ExchangeUnits(string fromGroup, int fromPos, string toGroup, int toPos) =>
        SwapUnits(fromGroup, fromPos, toGroup, toPos);

    // Причина отказа в обмене; null — можно переставлять.
    public string? ExchangeRefusal(string fromGroup, int fromPos, string toGroup, int toPos) =>
        SwapRefusal(fromGroup, fromPos, toGroup, toPos);

    private bool LeaderDead(string groupId)
    {
        if (!Map.Stacks.TryGetValue(groupId, out var stack)) { return false; }
        // A missing stack counts as not dead, but a missing leader unit counts as dead, as does Hp
        // of zero or below.
        return !Map.Units.TryGetValue(stack.LeaderId, out var leader) || leader.Hp <= 0;
    }

    // Есть ли рядом с отрядом хоть одна клетка, где возможен обмен.
    public bool CanExchange(string stackId) =>
        Map.Stacks.TryGetValue(stackId, out var stack) &&
        Enumerable.Range(-1, 3).SelectMany(dx => Enumerable.Range(-1, 3).Select(dy => (dx, dy)))
            .Any(d => ExchangeCheck(stackId, stack.X + d.dx, stack.Y + d.dy, out _) is null);

    // Можно ли повысить юнит: 0 — можно, иначе код причины
    // (1 — юнита нет, 19 — уже повышен, 18 — лидер, 17 — категория 8).
    public int DynLevelCheck(string unitId)
    {
        if (!Map.Units.TryGetValue(unitId, out var unit)) { return 1; }
        if (unit.DynLevel) { return 19; }
        // The book is required only after the unit checks, so a missing or already promoted unit
        // is answered without it.
        var book = RequireBook();
        // A type absent from the rules is not treated as a leader and falls through to the
        // category check.
        if (book.Rules.Units.TryGetValue(unit.TypeId, out var info) && info.IsLeader) { return 18; }
        var category = book.CategoryOf(unit.TypeId);
        return category == 8 ? 17 : 0;
    }

    // Повышение юнита: ставится флаг DynLevel на карте.
    public int ForceDynLevel(string unitId)
    {
        var fail = DynLevelCheck(unitId);
        if (fail != 0) { return fail; }
        // The copy is keyed case-insensitively, so the indexer below finds the unit whatever the
        // case of unitId; Map.Units itself is not modified.
        var units = Map.Units.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        units[unitId] = units[unitId] with { DynLevel = true };
        // Only the map inside Looks changes; Looks.Stacks is passed through as it is.
        State = State with
        {
            Looks = Retold(Looks, With(Map, units: units), Looks.Stacks)
        };
        return 0;
    }

    // Нужен ли лидер отряда сценарию: отряд упомянут в условии события,
    // последнее действие которого — победа.
    public bool NeededByQuest(string groupId, string unitId)
    {
        // Only the stack's own leader can be needed; any other unit, or an unknown stack, gives
        // false.
        if (!Map.Stacks.TryGetValue(groupId, out var stack) || !Same(stack.LeaderId, unitId)) { return false; }
        // An event qualifies only if it has at least one effect, its last effect is a WinEffect,
        // and some condition names the group; condition kinds not listed never match.
        return State.Events.Events.Any(e => e.Effects.Count > 0 && e.Effects[^1] is WinEffect &&
                                             e.Conditions.Any(c => c switch
                                             {
                                                 KillStackCondition k => Same(k.StackId, groupId),
                                                 StackExistsCondition s => Same(s.StackId, groupId),
                                                 LeaderToZoneCondition z => Same(z.StackId, groupId) || Same(z.LocationId, groupId),
                                                 LeaderToCityCondition t => Same(t.StackId, groupId) || Same(t.CityId, groupId),
                                                 LeaderOwnItemCondition o => Same(o.StackId, groupId) || Same(o.ItemType, groupId),
                                                 _ => false
                                             }));
    }

    // Что видит игрок вокруг клетки (x, y) в радиусе r: обзор его отрядов
    // и его поселений по правилам города его расы.
    public bool[,] ForeignSight(string playerId, int x, int y, int r)
    {
        var map = Map;
        var seen = new bool[map.Size, map.Size];
        // The search window is (x, y) widened by r plus 8 cells on each side; Near is inclusive at
        // both ends, and stacks or settlements outside it are skipped.
        int gx0 = x - r - 8, gy0 = y - r - 8, gx1 = x + r + 8, gy1 = y + r + 8;

        foreach (var stack in map.Stacks.Values)
        {
            if (!Same(stack.Owner, playerId) || stack.Inside.Length > 0 || !Near(stack.X, stack.Y)) { continue; }
            var scouts = ScoutRange(stack);
            // Mark's upper bounds are exclusive, hence the +1: a stack at (10,10) with scouts 2
            // marks x and y from 8 to 12, a 5×5 square, clipped to the map.
            Mark(stack.X - scouts, stack.Y - scouts, stack.X + 1 + scouts, stack.Y + 1 + scouts);
        }
        // Without a book only the stacks' sight is returned.
        if (Book is null) { return seen; }

        foreach (var site in map.Sites.Where(s => Same(s.Owner, playerId) && s.Kind is SiteKind.Village or SiteKind.Capital))
        {
            var cells = LandModel.PlanCells(map, site.Id);
            if (!cells.Any(c => Near(c.X, c.Y)) || !map.Players.TryGetValue(site.Owner, out var owner)) { continue; }
            // For each city size the first entry for the owner's race supplies the scout radius.
            var scoutBySize = Book.Economy.Cities.Where(c => Same(c.RaceId, owner.RaceId))
                .GroupBy(c => c.Size).ToDictionary(g => g.Key, g => g.First().Scout);
            if (scoutBySize.Count == 0) { continue; }
            int lookupSize = site.Kind == SiteKind.Village ? 5 : (site.Size ?? 1);
            // Villages look up size 5, capitals their Size or 1 when unset; if that size has no
            // entry, the smallest radius of the race is used.
            int radius = scoutBySize.TryGetValue(lookupSize, out var hit) ? hit : scoutBySize.Values.Min();
            // The marked box is the bounding box of the settlement's cells grown by the radius.
            Mark(cells.Min(c => c.X) - radius, cells.Min(c => c.Y) - radius,
                 cells.Max(c => c.X) + 1 + radius, cells.Max(c => c.Y) + 1 + radius);
        }
        return seen;

        bool Near(int cx, int cy) => cx >= gx0 && cx <= gx1 && cy >= gy0 && cy <= gy1;

        void Mark(int x0, int y0, int x1, int y1)
        {
            for (var cy = Math.Max(y0, 0); cy < Math.Min(y1, map.Size); cy++)
            {
                for (var cx = Math.Max(x0, 0); cx < Math.Min(x1, map.Size); cx++)
                {
                    // The array is indexed [x, y], the reverse of the loop nesting.
                    seen[cx, cy] = true;
                }
            }
        }
    }

    public string? DropCheck(string stackId, int x, int y, out string bagId)
    {
        bagId = "";
        var state = Map;
        if (!state.Stacks.TryGetValue(stackId, out var stack)) { return "нет отряда " + stackId; }
        if (stack.Inside.Length > 0) { return "отряд в укреплении"; }
        if (Math.Abs(x - stack.X) > 1 || Math.Abs(y - stack.Y) > 1 || (x == stack.X && y == stack.Y))
        {
            return "клетка не рядом с отрядом";
        }
        if (!state.Contains(x, y)) { return "клетка вне карты"; }
        // A cell without a plan entry counts as empty. The first id that is not a road decides the
        // result: a bag that is not gone is reused, anything else refuses.
        foreach (var id in state.Plan.TryGetValue((x, y), out var v) ? v : Array.Empty<string>())
        {
            if (id.Length >= 6 && id.AsSpan(4, 2).Equals("RA", StringComparison.OrdinalIgnoreCase)) { continue; }   // дорога
            var site = state.Sites.FirstOrDefault(s => Same(s.Id, id));
            if (site is { Kind: SiteKind.Bag, Gone: false }) { bagId = site.Id; return null; }   // кидать в уже лежащий мешок
            return "клетка занята";
        }
        // Reaching here means no bag to reuse, so the item and ground checks apply only to a new
        // bag; dropping into a lying bag skips them.
        if (stack.Items.Count == 0) { return "у отряда нет предметов"; }
        var ground = state.At(x, y).Ground;
        // A new bag may lie only on plain or forest.
        return ground is Ground.Plain or Ground.Forest
            ? null
            : $"мешок не лежит на такой земле ({state.At(x, y).Ground})";
    }

    // Бросок предметов на соседнюю клетку. Если мешок там уже лежит,
    // используется он, иначе создаётся новый мешок с новым id.
    // Ответ — причина отказа; bagId — под каким именем мешок на клетке.
    public string? DropBag(string stackId, int x, int y, out string bagId)
    {
        var problem = DropCheck(stackId, x, y, out bagId);
        if (problem is not null) { return problem; }
        // Map is read again after Unhide rather than reusing an earlier snapshot.
        Unhide(stackId);
        var owner = Map.Stacks[stackId].Owner;
        // A non-empty bagId from DropCheck means a bag already lies on the cell.
        if (bagId.Length > 0)
        {
            // мешок уже лежит на клетке: новый не создаётся
            Observer?.Happened(new TurnSight(TurnSightKind.BagDropped, owner, x, y, bagId));
            RunActionEvents(stackId);
            return null;
        }
        var state = Map;
        var dropIds = state.IdNext;
        // dropIds is passed by ref and whatever value NewId leaves in it is stored as idNext of
        // the new map.
        bagId = NewId(ref dropIds, state.Sites.Select(s => s.Id).Concat(state.Plan.Values.SelectMany(v => v)), stackId, "BG");
        var site = new MapSite { Id = bagId, Kind = SiteKind.Bag, RawKind = "MidBag", X = x, Y = y };
        var plan = state.Plan.ToDictionary(p => p.Key, p => p.Value);
        var cell = plan.GetValueOrDefault((x, y)) ?? Array.Empty<string>();
        // The cell gets a new array with the bag appended; the old array is not changed.
        plan[(x, y)] = [.. cell, bagId];
        var sites = state.Sites.Concat([site]).ToArray();
        var map = With(state, plan: plan, sites: sites, idNext: dropIds);
        State = State with
        {
            Looks = Retold(Looks, map, Looks.Stacks) with
            {
                Bags = [.. Looks.Bags, new Data.Map.BagLook(bagId, x, y, 0)]
            }
        };
        // As in the reuse path, the observer and action events run only after State has been
        // replaced.
        Observer?.Happened(new TurnSight(TurnSightKind.BagDropped, owner, x, y, bagId));
        RunActionEvents(stackId);
        return null;
    }

    // Пустой мешок убирается с карты: с плана клетки и из списка мест.
    public void CloseBag(string bagId)
    {
        var state = Map;
        var bag = state.Sites.FirstOrDefault(s => Same(s.Id, bagId));
        // An unknown id, a site that is not a bag, or a bag still holding items leaves the map
        // unchanged.
        if (bag is not { Kind: SiteKind.Bag } || bag.Items.Count > 0) { return; }
        var plan = state.Plan.ToDictionary(p => p.Key, p => p.Value);
        if (plan.TryGetValue((bag.X, bag.Y), out var cell))
        {
            // Only this bag's id is removed; other ids stay, and the cell entry remains even if it
            // becomes empty.
            plan[(bag.X, bag.Y)] = cell.Where(i => !Same(i, bagId)).ToArray();
        }
        var map = With(state, plan: plan, sites: state.Sites.Where(s => !Same(s.Id, bagId)).ToArray());
        State = State with { Looks = Retold(Looks, map, Looks.Stacks) with { Bags = Looks.Bags.Where(b => !Same(b.Id, bagId)).ToArray() } };
    }

    // Отряд покинул укрепление: у места снимается ссылка на отряд.
    public void LeftFort(string stackId)
    {
        var state = Map;
        // A stack still inside is left alone; a stack missing from the map still has its reference
        // cleared.
        if (state.Stacks.TryGetValue(stackId, out var stillInside) && stillInside.Inside.Length > 0) { return; }
        var site = state.Sites.FirstOrDefault(s => s.StackId.Equals(stackId, StringComparison.OrdinalIgnoreCase));
        if (site is null) { return; }
        // Only the first site referencing the stack, matched case-insensitively, is cleared;
        // ReferenceEquals picks out that exact instance.
        var sites = state.Sites.Select(s => ReferenceEquals(s, site) ? s with { StackId = "" } : s).ToList();
        var map = With(state, sites: sites);
        // Fort looks are rebuilt from the new map so they match the cleared reference.
        State = State with { Looks = Retold(Looks, map, Looks.Stacks) with { Forts = FortLooks(Looks.Forts, map) } };
    }

    // Перестановка клеток внутри одного отряда.
    // Ответ — почему нельзя; null — перестановка сделана.
    public string? MoveInGroup(string groupId, int fromPos, int toPos)
    {
        var cells = GroupCells(groupId);
        if (cells is null) { return "группы нет"; }
        // Within changes no state; SetCells writes only a legal result.
        var moved = Within(cells, fromPos, toPos);
        if (moved is null) { return "клетки не годятся"; }
        SetCells(groupId, moved);
        return null;
    }

    // Чистая перестановка: null, если ход нелегален (клетка вне отряда,
    // пустая клетка, клетка сама в себя). Большой юнит занимает две клетки
    // и переставляется парой.
    public static UnitCells? Within(UnitCells cells, int fromPos, int toPos)
    {
        ArgumentNullException.ThrowIfNull(cells);
        // Slots run from 0 to 5; out-of-range positions refuse rather than throw.
        if (fromPos is < 0 or >= 6 || toPos is < 0 or >= 6) { return null; }
        var what = cells.Cells[fromPos];
        var where = cells.Cells[toPos];
        if (what.Length == 0 || fromPos == toPos) { return null; }
        // A pair move is used if the moving unit is big or the target slot holds a big unit.
        var pair = Big(cells, what) || where.Length > 0 && Big(cells, where);
        if (pair)
        {
            // пара двигается от передней клетки своей колонки
            fromPos = GroupArrange.ColumnFront(fromPos);
            toPos = GroupArrange.ColumnFront(toPos);
        }
        // Two positions in one column snap to the same front slot, so such a move is refused.
        if (fromPos == toPos) { return null; }   // пара сама в себя
        var next = cells.Cells.ToArray();
        var shift = pair ? new[] { fromPos, GroupArrange.Pair(fromPos) } : [fromPos];
        var into = pair ? new[] { toPos, GroupArrange.Pair(toPos) } : [toPos];
        // Contents are swapped slot by slot: moving 1 to 4 exchanges slots 1 and 4, so dropping
        // onto an occupied slot trades units; a pair swaps both slots of each column.
        for (var i = 0; i < shift.Length; i++)
        {
            (next[shift[i]], next[into[i]]) = (next[into[i]], next[shift[i]]);
        }
        // ToArray made a new array, so the passed cells stay unchanged.
        return cells with { Cells = next };
    }
}
