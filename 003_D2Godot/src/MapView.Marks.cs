/*
 * Draws the map's selection frame, path marks and the day numbers along a planned path, and a
 * single highlighted cell on its own channel. It decides whether a path ends in an action, from
 * hostile objects along the path or a foreign stack or fort at its end. PlayLandSpread runs a
 * timed wave in which cells keep their old ground type until their batch turns, and HoldLand
 * applies those held types to ground being rebuilt. Remembered routes for the selected own stack
 * fill _preview and _target, which Marks and ContinueMove then read. A smooth camera scroll is
 * started by StartScroll, advanced by StepSmoothScroll, and ended by FinishScroll, which clears
 * the scroll state before running the pending callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using D2.Data.Gfx;
using D2.Data.Map;
using D2.Data.Play;
using D2.Rules.Map;
using Godot;

namespace D2.Godot;

public partial class MapView : Node2D
{
    /// Метки выбора и пути, а под ними — номера дней пути.
    void Marks()
    {
        // Until the view objects exist there is nothing to draw marks on.
        if (_objects == null) return;
        // Рамку выбора берём из колоды, которая сейчас в карте. Выбор придержан или колоды нет — рамка прячется.
        var selectedCell = _selectionHeld || _selected == null || !Map.Stacks.TryGetValue(_selected, out var sel)
            ? ((int X, int Y)?)null : (sel.X, sel.Y);
        SelectionShown = selectedCell.HasValue;
        var path = _preview?.Points.Select(p => (p.X, p.Y)).ToList() ?? [];
        // The action check only runs when the preview has at least one point, because ActionAtEnd
        // reads the last point.
        var actionEnd = _preview is { Points.Count: > 0 } live && ActionAtEnd(live);
        var newMarks = Scene.Marks(selectedCell, path, _preview?.Reachable ?? 0, actionEnd, false);
        _markNames = [.. newMarks.Select(m => m.Name)];
        // The selected stack id is passed only while a path preview exists.
        _objects.ShowMarks(newMarks, GameData.Content.Gfx, GameData.GfxRoot, _preview == null ? null : _selected);
        var dayMarks = new List<(Vector2 At, int Day)>();
        IReadOnlyList<PathPoint> points = _preview?.Points ?? [];
        // The loop starts at index 1, so the stack's own starting point never gets a number.
        for (int i = 1; i < points.Count; i++)
        {
            bool last = i == points.Count - 1;
            // Only the last point of each day is labelled, and day 0 is never labelled. For
            // example, days 0,1,1,2,2 give labels at index 2 (day 1) and index 4 (day 2).
            if (points[i].Day == 0 || !last && points[i].Day == points[i + 1].Day) continue;
            var (x, y) = GroundGeometry.CellOrigin(points[i].X, points[i].Y);
            // The number sits 4 px left of and 20 px above the cell origin.
            dayMarks.Add((new Vector2(x - 4, y - 20), points[i].Day));
        }
        _objects.ShowDays(dayMarks);
    }

    public (int X, int Y)? Highlighted { get; private set; }

    /// Подсветка клетки на своём канале; та же клетка не перерисовывается.
    public void Highlight((int X, int Y)? cell)
    {
        // A call with the cell already highlighted does nothing, and null clears the highlight.
        if (_objects == null || cell == Highlighted) return;
        Highlighted = cell;
        var sprite = cell is { } c ? Scene.Highlight(c.X, c.Y) : null;
        // An empty list empties the highlight channel.
        IReadOnlyList<MapSprite> shown = sprite != null ? [sprite] : [];
        _objects.ShowLayered(HighlightChannel, shown, GameData.Content.Gfx, GameData.GfxRoot, true);
    }

    /// <summary>
    /// Without view objects the phase reads as -1.
    /// </summary>
    public int HighlightPhase => _objects?.PhaseOf(HighlightChannel) ?? -1;

    public (int, int) HighlightVisibility() => _objects?.Visibility(HighlightChannel) ?? (0, 0);

    public void ShowLayered(string channel, IReadOnlyList<MapSprite> sprites) =>
        _objects.ShowLayered(channel, sprites, GameData.Content.Gfx, GameData.GfxRoot, false);

    /// Спрайт по центру клетки.
    public static MapSprite CellSprite(string archive, string name, int x, int y, int width, int height, int layer)
    {
        var (ox, oy) = GroundGeometry.CellOrigin(x, y);
        // The sprite is centred on (ox+32, oy+16). A 40×20 sprite therefore starts at (ox+12,
        // oy+6).
        return new MapSprite(archive, name, false, 1, ox + 32 - width / 2, oy + 16 - height / 2, width, height, layer, x, y, "cell", false);
    }

    public (int, int, int) BlendCounts() => _objects.BlendCounts();

    /// Слои спрайтов канала в порядке отрисовки и итог последнего запроса.
    public (IReadOnlyList<int>, int) LayerOrder(string channel = "marks")
    {
        var order = new List<int>();
        // The loop asks for successive positions until OrderOf gives a negative layer, and returns
        // the total from that final call.
        for (int i = 0; ; i++)
        {
            var (layer, total) = _objects.OrderOf(channel, i);
            if (layer < 0) return (order, total);
            order.Add(layer);
        }
    }

    /// Сколько спрайтов канала стоят на клетках тумана и сколько из них нарисованы под ним.
    public (int, int) UnderFog(string channel)
    {
        // For every anchor cell that has fog-layer sprites, this keeps the smallest sprite key
        // there.
        var fog = Scene.Sprites.Where(s => s.Layer >= FogLayers)
            .GroupBy(s => (s.AnchorX, s.AnchorY))
            .ToDictionary(g => g.Key, g => g.Min(s => s.Key));
        int under = 0, shared = 0;
        foreach (var sprite in _objects.Channel(channel))
        {
            // Sprites on cells without fog are ignored. The rest count as shared, and those with a
            // smaller key than the fog count as under it.
            if (!fog.TryGetValue((sprite.AnchorX, sprite.AnchorY), out var fogKey)) continue;
            shared++;
            if (sprite.Key < fogKey) under++;
        }
        return (under, shared);
    }

    /// Кончается ли путь действием: враждебный объект на пути или чужая колода/форт у конца.
    bool ActionAtEnd(StackPath path)
    {
        // The path must have at least one point.
        var end = path.Points[path.Points.Count - 1];
        // The object check needs a selected stack with moves left and a loaded Book.
        if (_selected != null && Map.Stacks.TryGetValue(_selected, out var stack) && stack.Move > 0 && Session.Book != null)
        {
            var hostile = AiTactics.ObjectHostile(Session, stack);
            // With a set target, the goal comes from PathFinder.Target. Otherwise it is the path's
            // end.
            var goal = _target is { } t
                ? PathFinder.Target(Map, stack, t.X, t.Y, Options(stack), MovementRules.Vanilla)
                : (end.X, end.Y);
            // Invisible objects never make the path an action.
            if (PathFinder.ActionObject(Map, stack, path, goal, (o, at) => hostile(o, at) && !Session.IsInvisible(o.Id)) != null)
                return true;
        }
        // The end cell and its right, lower and diagonal neighbours form a 2×2 block.
        foreach (var (dx, dy) in new[] { (0, 0), (1, 0), (0, 1), (1, 1) })
        {
            if (!Map.Plan.TryGetValue((end.X + dx, end.Y + dy), out var ids)) continue;
            foreach (var id in ids)
            {
                // The kind comes from characters 4–5 of the id. Shorter ids get an empty kind and
                // match neither case.
                var kind = id.Length >= 6 ? id.Substring(4, 2).ToUpperInvariant() : "";
                if (kind == "KC" && Map.Stacks.TryGetValue(id, out var other) && !Owned(other) && !Session.IsInvisible(other.Id))
                    return true;
                if (kind == "FT")
                {
                    var site = Map.Sites.FirstOrDefault(f => f.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
                    // Unowned sites, whose owner is empty, do not count as targets.
                    if (site != null && site.Owner.Length > 0 && !Owned(site.Owner)) return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the first stack id listed on the cell, or null when the cell has no entry or holds
    /// no stack.
    /// </summary>
    MapStack StackAt(int x, int y) =>
        Map.Plan.TryGetValue((x, y), out var ids)
            ? ids.Select(id => Map.Stacks.GetValueOrDefault(id)).OfType<MapStack>().FirstOrDefault()
            : null;

    bool Owned(MapStack stack) => Owned(stack.Owner);

    /// <summary>
    /// With no Viewer set, every owner counts as the viewer's own.
    /// </summary>
    bool Owned(string owner) => Viewer == null || owner.Equals(Viewer, StringComparison.OrdinalIgnoreCase);

    MoveOptions Options(MapStack stack)
    {
        // A missing leader gives an empty type, so usually no bonus entry matches.
        var type = Map.Units.TryGetValue(stack.LeaderId, out var leader) ? leader.TypeId : "";
        IReadOnlyList<int> grounds = GameData.Content.MapArt.MoveBonuses
            .FirstOrDefault(b => b.Unit.Equals(type, StringComparison.OrdinalIgnoreCase))?.Grounds ?? [];
        return new MoveOptions(stack.LeaderAlive, grounds.Contains(0), grounds.Contains(1), grounds.Contains(3), false, false);
    }

    public int DayAllowance(MapStack stack) => Session.DayAllowance(stack);

    /// <summary>
    /// Groups of up to 3 turn at once, groups of 4–20 turn 4 cells per step, and larger groups turn
    /// a fifth per step. A group of 50 turns 10 cells per step.
    /// </summary>
    public static int LandBatch(int n) => n <= 3 ? n : n <= 20 ? 4 : n / 5;

    /// Сколько звуков даст волна: по группе на шаг, пустые группы пропускаются.
    public static int LandTicks(IReadOnlyList<IReadOnlyList<(int X, int Y)>> groups) =>
        Math.Max(1, groups.Where(g => g.Count > 0)
            .Select(g => (g.Count + LandBatch(g.Count) - 1) / LandBatch(g.Count)).DefaultIfEmpty().Max());

    /// Распускает по клеткам обзора землю нового владельца: клетки держат старый тип,
    /// пока волна до них не дойдёт. Возвращает длительность в секундах.
    public double PlayLandSpread(TurnSight sight, float speed = 1f)
    {
        ArgumentNullException.ThrowIfNull(sight);
        // With no groups, all cells of the sight form a single group.
        var groups = sight.Groups.Count > 0 ? sight.Groups : [sight.Cells];
        int ticks = LandTicks(groups);
        _landHeld.Clear();
        // Map.Tiles is kept as a reference. Timers stop once the map's tile array is replaced.
        _landBase = Map.Tiles;
        _landDone = false;
        // Raising the run number makes timers from an earlier spread ignore themselves.
        var run = ++_landRun;
        // Each cell starts held at the type it shows now, before the wave reaches it.
        foreach (var c in sight.Cells) _landHeld[c] = GroundGeometry.TypeOf(Map.Tiles[c.X, c.Y]);
        var audio = GameAudio.Of(this);
        for (int tick = 1; tick <= ticks; tick++)
        {
            int t = tick;
            // The delay grows with the tick and shrinks with speed, with speed floored at 0.01.
            double when = t * LandEvery * LandTick / Math.Max(0.01f, speed);
            GetTree().CreateTimer(when, processAlways: true, processInPhysics: false, ignoreTimeScale: false).Timeout += () =>
            {
                if (_landRun != run || Map.Tiles != _landBase) return;
                // Every group turns in step: tick t takes its t-th batch of cells to the session's
                // live ground.
                foreach (var group in groups)
                {
                    int batch = LandBatch(group.Count);
                    // Tick t takes the t-th batch of each group. Smaller groups run out early, and
                    // Skip past their end yields nothing.
                    foreach (var a in group.Skip((t - 1) * batch).Take(batch))
                        _landHeld[a] = GroundGeometry.TypeOf(Session.Map.Tiles[a.X, a.Y]);
                }
                // Only the last tick marks the wave done, which lets HoldLand drop the held cells
                // later.
                _landDone = t == ticks;
                RefreshGround(land: true);
                Marks();
                audio.PlayFx(Archive, "LANDSPR");
            };
        }
        GD.Print($"landspread клеток={sight.Cells.Count} групп={groups.Count} пачки={string.Join("+", groups.Select(g => LandBatch(g.Count)))} " +
            $"звуков={ticks} в=({sight.X},{sight.Y})");
        // The returned duration ignores speed, unlike the timer delays.
        return ticks * LandEvery * LandTick;
    }

    /// Новая земля — по расе нового владельца.
    GroundType NewLand(string playerId) => GroundGeometry.TypeOf(new Tile(
        (byte)Economy.TerrainOfRace(Session.Book.Economy.Races[Map.Players[playerId].RaceId].RaceType)));

    /// <summary>
    /// Held types overwrite the cells being drawn. Once the wave is done and Map.Tiles is a
    /// different array from the snapshot, the held cells are dropped for good.
    /// </summary>
    void HoldLand(GroundType[,] cells, MapState map)
    {
        if (_landDone && map.Tiles != _landBase) _landHeld.Clear();
        foreach (var ((cx, cy), type) in _landHeld) cells[cx, cy] = type;
    }

    /// Запомненный путь показываем только для выбранной собственной колоды.
    bool ShowRoute()
    {
        var s = _selected;
        // Only the selected stack, when it exists and is owned by the viewer, can show a
        // remembered route.
        var p = s != null && Map.Stacks.TryGetValue(s, out var st) && Owned(st)
            ? _routes.Show(Session, st)
            : null;
        // When no route is shown, _preview and _target stay as they were.
        if (p is not { } shown) return false;
        _preview = shown.Path;
        _target = shown.Target;
        return true;
    }

    public void RestoreShownPath()
    {
        // Nothing is restored while a stack is walking.
        if (Walking || !ShowRoute()) return;
        Marks();
        Changed?.Invoke();
    }

    void RouteAtTurnStart()
    {
        // Routes of stacks no longer on the map are dropped before the selected stack's route is
        // shown.
        _routes.Prune(Map.Stacks.ContainsKey);
        _preview = null;
        _target = null;
        ShowRoute();
    }

    public void DropRoute()
    {
        var id = _selected;
        if (id == null) return;
        _routes.Forget(id);
        _preview = null;
        _target = null;
        GD.Print("routedrop " + id);
        Changed?.Invoke();
    }

    public bool CanContinueMove =>
        !Walking && !AiRunning && _selected is { } id && Map.Stacks.TryGetValue(id, out var stack) && Owned(stack)
        && _routes.CanContinue(stack);

    public void ContinueMove()
    {
        // Continuing needs a preview with points and a set target, and then commands the stack
        // toward that target.
        if (!CanContinueMove || _preview is not { Points.Count: > 0 } || _target is not { } goal
            || !Map.Stacks.TryGetValue(_selected, out var stack)) return;
        Command(stack, goal.X, goal.Y);
    }

    public string RouteLine()
    {
        var stack = SelectedStack;
        return $"выбран={_selected ?? "-"} в={(stack == null ? "-" : $"{stack.X},{stack.Y}")} ходы={stack?.Move ?? 0} " +
            $"путь={_preview?.Points.Count ?? 0} дойдёт={_preview?.Reachable ?? 0} цель={(_target is { } t ? $"{t.X},{t.Y}" : "-")} " +
            $"синих={MarkCount("MOVENORMAL")} белых={MarkCount("MOVEACTION")} красных={MarkCount("MOVEOUT")} " +
            $"у_цели={MarkCount("MOVEBATTLE") + MarkCount("MOVENEGO")} помнят={_routes.Count} " +
            $"свой={(_selected != null && _routes.Has(_selected) ? 1 : 0)} продолжить={(CanContinueMove ? 1 : 0)}";
    }

    public bool Scrolling => _scrollPath != null;

    public (int, int) ScrollCount { get; private set; }

    /// Плавно прокручивает к клетке и потом вызывает then; без прокрутки then вызывается сразу.
    public bool ScrollThen((int X, int Y) cell, bool onlyIfFar, Action then = null)
    {
        // The callback runs either at the end of the scroll from FinishScroll or right here.
        if (StartScroll(cell, onlyIfFar, then)) return true;
        then?.Invoke();
        return false;
    }

    bool StartScroll((int X, int Y) cell, bool onlyIfFar, Action then)
    {
        var from = CentreCell;
        // With no camera, or a move not worth a scroll, it returns false and the caller runs the
        // callback at once.
        if (_camera == null || !SmoothScrollPath.Wanted(from, cell, onlyIfFar)) return false;
        if (!SmoothScroll)
        {
            // With smooth scrolling off, the camera jumps and the callback still runs immediately.
            CenterOn(cell);
            return false;
        }
        if (from == cell) return false;
        while (_scrollPath != null) FinishScroll();
        var (x, y) = GroundGeometry.CellOrigin(cell.X, cell.Y);
        // The scroll target is the cell centre.
        _scrollTarget = new Vector2(x + 32, y + 16);
        var offset = _camera.Position - _scrollTarget;
        var path = SmoothScrollPath.Offsets((int)Math.Round(offset.X), (int)Math.Round(offset.Y));
        // A path with one position or none has nothing to animate.
        if (path.Count <= 1) return false;
        _scrollPath = path;
        _scrollAt = 0;
        _afterScroll = then;
        _scrollClockMs = 0;
        _scrollLastMs = 0;
        _scrollMinMs = double.MaxValue;
        _scrollShown.Clear();
        _scrollTicker.Reset();
        // The first offset is shown at once, so step 0 is recorded.
        ShowScrollPosition();
        return true;
    }

    public bool ScrolledPlay((int X, int Y) cell, bool onlyIfFar, Func<bool> play)
    {
        bool played = false;
        // The left operand runs first. Without a scroll, play has already set played; with a
        // scroll, ScrollThen returns true. The result is true if a scroll started or play returned
        // true.
        return ScrollThen(cell, onlyIfFar, () => played = play()) | played;
    }

    void StepSmoothScroll(double delta)
    {
        if (_scrollPath == null) return;
        _scrollClockMs += delta * 1000;
        // The clock always advances, but the camera moves only when the ticker reports a step is
        // due.
        if (!_scrollTicker.Advance(delta * 1000)) return;
        _scrollAt++;
        // Tracks the shortest gap between steps for the log.
        _scrollMinMs = Math.Min(_scrollMinMs, _scrollClockMs - _scrollLastMs);
        _scrollLastMs = _scrollClockMs;
        ShowScrollPosition();
        if (_scrollAt >= _scrollPath.Count - 1) FinishScroll();
    }

    void ShowScrollPosition()
    {
        var (dx, dy) = _scrollPath[_scrollAt];
        // Clamp can pull the camera away from the planned offset, so the offset recorded is the
        // one actually shown.
        _camera.Position = Clamp(_scrollTarget + new Vector2(dx, dy));
        var shown = _camera.Position - _scrollTarget;
        _scrollShown.Add(((int)Math.Round(shown.X), (int)Math.Round(shown.Y)));
    }

    void FinishScroll()
    {
        var path = _scrollPath;
        if (path == null) return;
        // A scroll cut short jumps to its final position first.
        if (_scrollAt < path.Count - 1)
        {
            _scrollAt = path.Count - 1;
            ShowScrollPosition();
        }
        var then = _afterScroll;
        // The state is cleared before the callback runs, so the callback may start a new scroll.
        _scrollPath = null;
        _afterScroll = null;
        // Adds one scroll and the number of positions it showed.
        ScrollCount = (ScrollCount.Item1 + 1, ScrollCount.Item2 + _scrollShown.Count);
        var (cx, cy) = GroundGeometry.CellAt(_scrollTarget.X, _scrollTarget.Y);
        var minTick = _scrollShown.Count > 1 ? _scrollMinMs.ToString("0.#", CultureInfo.InvariantCulture) : "0";
        GD.Print($"smoothscroll в=({cx},{cy}) положений={_scrollShown.Count} тиков={_scrollShown.Count - 1} " +
            $"мс={_scrollClockMs.ToString("0", CultureInfo.InvariantCulture)} тик_мин_мс={minTick} " +
            $"сдвиги={string.Join(";", _scrollShown.Select(p => $"{p.Item1},{p.Item2}"))}");
        then?.Invoke();
    }

    public bool SelectionHeld => _selectionHeld;

    /// <summary>
    /// Still pending while any message that holds the selection remains in the session's messages.
    /// </summary>
    public bool SelectionPopupsPending => _heldBy.Any(m => Session.State.Messages.Contains(m));

    public bool SelectionShown { get; private set; }

    public void ReleaseSelection()
    {
        if (!_selectionHeld) return;
        _selectionHeld = false;
        _heldBy = [];
        // Redrawing the marks brings the selection frame back.
        Marks();
        GD.Print("selection back " + (_selected ?? "-"));
    }
}
