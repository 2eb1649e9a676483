/*
 * Covers three parts of the map view: a self-check driven from the command line, the fog-of-war
 * animation, and stack selection and click commands. The model fog belongs to the viewer's player,
 * and _shownFog is the copy that is drawn. While _fogHold is set, that copy lags behind the model.
 * PlayFogChanges compares the two and queues ring reveals, either from hints or from connected
 * groups of changed cells. NextFogChange scrolls the view to each reveal, and StepFog ticks
 * FogRing, which copies one ring of cells per step. A click goes to Command or RodClick, where a
 * second matching click confirms the move and refusals raise events or log lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using D2.Data.Map;
using D2.Data.Play;
using D2.Rules.Magic;
using D2.Rules.Map;
using Godot;

namespace D2.Godot;

public partial class MapView : Node2D
{
    // Самопроверка: обход точек карты до полной отрисовки блоков, щелчки и
    // конец хода из --clicks, снимок экрана и итог в журнал.
    private async Task RunCheck(string shot, (int X, int Y) at)
    {
        // n is the map side. Without a screenshot path the check visits the centre and the four
        // corners; for size 48 these are (24,24), (0,0), (47,0), (0,47) and (47,47).
        int n = Map.Size;
        (int X, int Y)[] cells = shot != null
            ? new[] { at }
            : new (int X, int Y)[] { (n / 2, n / 2), (0, 0), (n - 1, 0), (0, n - 1), (n - 1, n - 1) };
        var lines = new List<string>();
        bool ok = true;
        // The timeout counts from this one start, so all cells share a single CheckTimeoutMs
        // budget. Once it is spent, each remaining cell gets one frame before it is logged as a
        // timeout.
        var start = DateTime.UtcNow;
        foreach (var cell in cells)
        {
            CenterOn(cell);
            var t0 = DateTime.UtcNow;
            List<(int X, int Y)> visible;
            bool done = false;
            do
            {
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                visible = VisibleChunks().ToList();
                // A cell passes as soon as every chunk visible after centring is in _shown; the
                // test runs once per frame.
                if (visible.All(_shown.ContainsKey))
                {
                    lines.Add($"({cell.X},{cell.Y}) chunks={visible.Count} ms={(DateTime.UtcNow - t0).TotalMilliseconds:F0}");
                    done = true;
                    break;
                }
            } while ((DateTime.UtcNow - start).TotalMilliseconds <= CheckTimeoutMs);
            if (!done)
            {
                lines.Add($"({cell.X},{cell.Y}) ТАЙМАУТ: показано {visible.Count(_shown.ContainsKey)} из {visible.Count}");
                ok = false;
            }
        }

        // --clicks is a list separated by semicolons, and if the argument is absent no clicks run.
        // "end" or "конец" ends the turn; any other entry is parsed as a cell.
        foreach (var click in (MapSource.Arg(OS.GetCmdlineUserArgs(), "--clicks") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            if (click is "end" or "конец")
            {
                EndTurn();
                // AI speed is set to CheckAiSpeed, then the loop polls each frame until the AI
                // stops or CheckAiSeconds pass.
                AiSpeed = CheckAiSpeed;
                var began = DateTime.UtcNow;
                do
                {
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                    if (!AiRunning) break;
                } while ((DateTime.UtcNow - began).TotalSeconds < CheckAiSeconds);
                if (AiRunning)
                {
                    lines.Add("ход ИИ: ТАЙМАУТ");
                    ok = false;
                }
            }
            else
            {
                var (x, y) = ParseCell(click);
                Click(x, y);
                // One frame passes before Walking is tested, then the check waits up to 30 s for
                // the walk to end. A missing preview logs zeros.
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                var t0 = DateTime.UtcNow;
                while (Walking && (DateTime.UtcNow - t0).TotalSeconds < 30)
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                lines.Add($"click {x},{y} выбран={Selected ?? "-"} путь={Preview?.Points.Count ?? 0} "
                    + $"дойдёт={Preview?.Reachable ?? 0} цена={Preview?.Spend ?? 0}");
            }
        }

        var settle = DateTime.UtcNow;
        // Waits up to 60 s for the ground to be ready before the screenshot and the summary.
        while (!GroundReady && (DateTime.UtcNow - settle).TotalSeconds < 60)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        if (shot != null)
        {
            // Five more frames pass before the viewport is captured to a PNG.
            for (int i = 0; i < 5; i++)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            GetViewport().GetTexture().GetImage().SavePng(shot);
            lines.Add("shot=" + shot);
        }

        int hidden = 0;
        // Counts closed (true) cells of the viewer's model fog; the count stays 0 when there is no
        // viewer.
        if (ModelFog() is { } fog)
            foreach (bool closed in fog)
                if (closed) hidden++;

        var view = GetViewportRect().Size;
        GD.Print($"map scenario={MapName.Replace(' ', '_')} size={n} seed={Map.MapSeed} viewer={Viewer ?? "none"} "
            + $"fog={Scene.Sprites.Count(s => s.Layer >= FogLayers)} скрыто={hidden} view={view.X}x{view.Y} "
            + $"chunk={ChunkSize} composed={_chunks.Composed} shown={_shown.Count} sprites={_objects.Shown} "
            + $"missing_names={Scene.Missing.Count} missing_files={_objects.MissingFiles} objects_ms={_objectsMs:F0} | "
            + string.Join(" | ", lines));
        // Exit code is 0 only if every cell and AI turn finished in time and no sprite names or
        // files are missing; otherwise it is 1.
        GetTree().Quit(ok && Scene.Missing.Count == 0 && _objects.MissingFiles == 0 ? 0 : 1);
    }

    private void HintEventFog(IEnumerable<EventFiring> fired)
    {
        // Cut-only firings are skipped. Each unfog effect whose location is a known zone adds a
        // hint centred on that zone with one extra cell of radius. Value -1 on a zone of radius 3
        // gives 4, and value 2 gives 3.
        foreach (var f in fired.Where(f => !f.CutOnly))
            foreach (var u in f.Event.Effects.OfType<UnfogEffect>())
                // Радиус -1 — радиус самой зоны.
                if (Session.State.Events.Zones.GetValueOrDefault(u.LocationId) is { } z)
                    _fogHints.Add((z.X, z.Y, (u.Value == -1 ? z.Radius : u.Value) + 1));
    }

    public (int X, int Y, int Radius)? SpellFog(string spellId, int x, int y)
    {
        // Returns null when there is no book or the spell is unknown, and also for categories
        // other than Unfog and Fog.
        if (Session.Book?.Spells.TryGetValue(spellId, out var sp) != true || sp == null) return null;
        int n = Map.Size;
        // Area acts as a diameter: Unfog with area 5 at (10,10) gives (10,10,3). Whole-map fog is
        // centred on the map middle with radius n/2+1. Whole-map unfog keeps the cast point with
        // radius n+1.
        return sp.Category switch
        {
            SpellCategory.Unfog => (x, y, (sp.Area == WholeMapArea ? n : sp.Area / 2) + 1),
            SpellCategory.Fog =>
                sp.Area == WholeMapArea ? (n / 2, n / 2, n / 2 + 1) : (x, y, sp.Area / 2 + 1),
            _ => null,
        };
    }

    public void HoldFog(int x, int y, int radius)
    {
        // Without a drawn copy there is nothing to animate. Otherwise the hint is queued, and the
        // hold freezes the drawn fog so the next PlayFogChanges can animate the difference.
        if (_shownFog == null) return;
        _fogHints.Add((x, y, radius));
        _fogHold = true;
    }

    public int OpenFogForCheck(int x, int y, int radius)
    {
        var fog = ModelFog();
        if (fog == null) return 0;
        int opened = 0;
        // Changes the model fog itself, not the drawn copy. It clears closed cells in a square of
        // the given radius, clipped to the map, and returns how many it opened; the next
        // PlayFogChanges sees them as changes.
        for (int dx = x - radius; dx <= x + radius; dx++)
            for (int dy = y - radius; dy <= y + radius; dy++)
                if (Map.Contains(dx, dy)
                    && Fog.InSight(dx - x, dy - y, radius, FogShape.Square) && fog[dx, dy])
                {
                    fog[dx, dy] = false;
                    opened++;
                }
        return opened;
    }

    public (int Changes, int Cells) FogShown { get; private set; }

    private void Redraw()
    {
        RefreshGround(false);
        Reload(_hiddenNow);
    }

    public bool PlayFogChanges(bool derive)
    {
        // While a change is playing this returns true and leaves hints untouched; NextFogChange
        // picks them up once the queue drains.
        if (FogChanging) return true;
        var fog = ModelFog();
        var hints = _fogHints.ToList();
        _fogHints.Clear();
        // With no model or no drawn copy nothing can be animated, so the hold is released and the
        // drawn fog is synced.
        if (fog == null || _shownFog == null) { _fogHold = false; SyncFog(); return false; }

        int n = fog.GetLength(0);
        var changed = new HashSet<(int X, int Y)>();
        for (int x = 0; x < n; x++)
            for (int y = 0; y < n; y++)
                if (fog[x, y] != _shownFog[x, y]) changed.Add((x, y));

        // Намеченное открытие идёт кольцами от области события.
        foreach (var (hx, hy, hr) in hints)
        {
            var reveal = new FogReveal(hx, hy, hr, n);
            // Square (Chebyshev) test: a hint at (10,10) with radius 3 claims changed cells from
            // (7,7) to (13,13). A hint that claims nothing is dropped, and cells taken by an
            // earlier hint are gone for later ones.
            var inside = changed.Where(c => Math.Abs(c.X - hx) <= hr && Math.Abs(c.Y - hy) <= hr).ToList();
            if (inside.Count == 0) continue;
            _fogQueue.Enqueue(reveal);
            changed.ExceptWith(inside);
        }

        // With derive, each remaining group of cells connected through eight neighbours becomes
        // its own reveal; without it, those cells are applied at once.
        if (derive)
            foreach (var group in Groups(changed).ToList())
            {
                int uMin = group.Min(c => c.X), uMax = group.Max(c => c.X);
                int vMin = group.Min(c => c.Y), vMax = group.Max(c => c.Y);
                // Центр — середина габаритов сгустка, а радиус — дистанция до
                // его угла.
                int cx = (uMin + uMax) / 2, cy = (vMin + vMax) / 2;
                // A group spanning x 2..7 and y 4..5 gives centre (4,4) and radius max(3,2,1,0)=3.
                // Integer division rounds the centre down, so the larger half sets the radius.
                int radius = Math.Max(Math.Max(uMax - cx, cx - uMin), Math.Max(vMax - cy, cy - vMin));
                _fogQueue.Enqueue(new FogReveal(cx, cy, radius, n));
                changed.ExceptWith(group);
            }

        // Cells no reveal claimed go straight into the drawn fog.
        foreach (var (x, y) in changed) _shownFog[x, y] = fog[x, y];
        // Returns false when nothing was queued, so the caller knows no animation is running.
        if (_fogQueue.Count == 0) { _fogHold = false; if (changed.Count > 0) Redraw(); return false; }
        _fogHold = true;
        // Клетки вне колец отрисовываются сразу.
        if (changed.Count > 0) Redraw();
        NextFogChange();
        return true;
    }

    // Связные группы изменившихся клеток — восемью соседями.
    private static IEnumerable<List<(int X, int Y)>> Groups(HashSet<(int X, int Y)> cells)
    {
        // Works on a copy, so the caller's set is unchanged. Each cell leaves left when it is
        // pushed, so it lands in exactly one group. PlayFogChanges calls ToList before it removes
        // cells from its own set.
        var left = new HashSet<(int X, int Y)>(cells);
        while (left.Count > 0)
        {
            var group = new List<(int X, int Y)>();
            // Both First calls return the same element, because left is not changed between them.
            var stack = new Stack<(int X, int Y)>([left.First()]);
            left.Remove(left.First());
            while (stack.Count > 0)
            {
                var (x, y) = stack.Pop();
                group.Add((x, y));
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        if (left.Remove((x + dx, y + dy))) stack.Push((x + dx, y + dy));
            }
            yield return group;
        }
    }

    // Следующее открытие тумана с его кольцами; когда очередь пуста, рисунок
    // освежается по модели.
    private void NextFogChange()
    {
        // The dequeued reveal becomes _fogNow, which keeps FogChanging true until its last ring.
        if (!_fogQueue.TryDequeue(out _fogNow))
        {
            _fogNow = null;
            // Клетки, добавившиеся вдогонку, пока смена шла: без обязательного
            // запуска часть сценарного открытия оставалась закрытой.
            if (_fogHints.Count > 0 && PlayFogChanges(false)) return;
            // Reached when there are no pending hints or the replay queued nothing; the drawn fog
            // is then forced to match the model.
            _fogHold = false;
            SyncFog(); Redraw();
            return;
        }
        _fogStep = 0;
        // The view scrolls to the reveal centre first, and StartFogChange runs only after that.
        // StepFog ignores frames while Scrolling.
        ScrollThen(new(_fogNow.X, _fogNow.Y), true, StartFogChange);
    }

    private void StartFogChange()
    {
        // Per-reveal timing for the log line in FogRing; the minimum starts at MaxValue so that
        // the first tick sets it.
        _fogClockMs = _fogLastMs = 0; _fogMinMs = double.MaxValue;
        _fogChanged.Clear(); _fogCells.Clear(); _fogCellCount = 0;
        _fogTicker.Reset();
        // Step 0 is drawn at once, without waiting for a tick.
        FogRing();
    }

    private void StepFog(double delta)
    {
        if (_fogNow == null || Scrolling) return;
        _fogClockMs += delta * 1000;
        // Тик FogChangeAnimator — кольцо раскрывается, но не за одну отрисовку
        // окна: не меняется — не перерисовываем.
        if (!_fogTicker.Advance(delta * 1000)) return;
        // Shortest gap between ticks in milliseconds, logged as тик_мин_мс.
        _fogMinMs = Math.Min(_fogMinMs, _fogClockMs - _fogLastMs);
        _fogLastMs = _fogClockMs;
        FogRing();
    }

    // Один шаг: точные клетки кольца доводятся до модели.
    private void FogRing()
    {
        var r = _fogNow;
        if (r == null) return;
        var fog = ModelFog();
        // Only ring cells that still differ from the model are copied. Cells already synced, for
        // example by an earlier overlapping reveal, add nothing.
        int changed = 0;
        var cells = new List<string>();
        if (fog != null && _shownFog != null)
            foreach (var (x, y) in r.Cells(_fogStep))
                if (_shownFog[x, y] != fog[x, y])
                {
                    _shownFog[x, y] = fog[x, y];
                    changed++;
                    cells.Add($"{x},{y}");
                }

        _fogChanged.Add(changed);
        _fogCells.Add(string.Join("/", cells));
        _fogCellCount += cells.Count;
        if (changed > 0) Redraw();
        // Returns until r.Steps steps are done. The last step logs, adds one change and its cell
        // total to FogShown, and moves to the next reveal.
        if (++_fogStep < r.Steps) return;

        // The cell list is logged only when there are at most MaxLoggedFogCells cells; the tick
        // minimum shows 0 for a single-step reveal.
        GD.Print($"fogchange в=({r.X},{r.Y}) радиус={r.Radius} шагов={r.Steps} "
            + $"мс={_fogClockMs.ToString("0", CultureInfo.InvariantCulture)} "
            + $"тик_мин_мс={(r.Steps > 1 ? _fogMinMs : 0).ToString("0.#", CultureInfo.InvariantCulture)} "
            + $"сменилось={_fogChanged.Sum()} по_шагам={string.Join(",", _fogChanged)} "
            + $"клетки={(_fogCellCount <= MaxLoggedFogCells ? string.Join(";", _fogCells) : "-")}");
        FogShown = (FogShown.Changes + 1, FogShown.Cells + _fogChanged.Sum());
        _fogNow = null;
        NextFogChange();
    }

    public int FogMismatch()
    {
        var fog = ModelFog();
        // Counts cells where the drawn fog differs from the model; returns 0 when either one is
        // missing.
        if (fog == null || _shownFog == null) return 0;
        int n = 0;
        for (int x = 0; x < fog.GetLength(0); x++)
            for (int y = 0; y < fog.GetLength(1); y++)
                if (fog[x, y] != _shownFog[x, y]) n++;
        return n;
    }

    private void ResetAnimations()
    {
        // Drops every pending scroll, AI continuation and fog animation, then snaps the drawn fog
        // to the model.
        _scrollPath = null; _afterScroll = null;
        _aiAfterFog = null;
        _fogNow = null; _fogHold = false;
        _fogQueue.Clear(); _fogHints.Clear();
        SyncFog();
    }

    public bool FogChanging => _fogNow != null || _fogQueue.Count > 0;

    private bool[,] ModelFog()
        => Viewer != null && Map.Players.TryGetValue(Viewer, out var p) && Map.Fog.TryGetValue(p.FogId, out var f) ? f : null;
    private void SyncFog()
    {
        var fog = ModelFog();
        // The copy is cloned only when it is missing or its size differs; otherwise the model is
        // copied in place, all elements in row-major order.
        if (fog == null) _shownFog = null;
        else if (_shownFog == null || _shownFog.GetLength(0) != fog.GetLength(0)
            || _shownFog.GetLength(1) != fog.GetLength(1)) _shownFog = (bool[,])fog.Clone();
        else Array.Copy(fog, _shownFog, fog.Length);
    }
    private bool[,] SceneFog()
    {
        // While the hold is set, the drawn fog stays frozen so rings can reveal it; otherwise
        // every read resyncs it.
        if (!_fogHold) SyncFog();
        return _shownFog;
    }

    public event Action<string, string> AttackRequested;

    /// <summary>
    /// True only for mage, merchant, trainer and mercenary sites.
    /// </summary>
    private static bool Trading(SiteKind kind) => kind is
        SiteKind.Mage or SiteKind.Merchant or SiteKind.Trainer
        or SiteKind.Mercenaries;
    public event Action<string> Entered;
    public event Action<string> FortOpened;
    public event Action<string> CityArmyOpened;
    public string SelectedFort { get; private set; }
    public event Action<string, string> SiteVisited;
    public event Action<string, string> RodBreakAsked;
    public event Action AllyRefused;
    public event Action Changed;

    public IReadOnlyList<MapStack> NextLeaders()
        => NextLeaderRule.Of(Map, Owned);

    public void NextLeader()
    {
        var all = NextLeaders();
        if (all.Count == 0) return;
        // If nothing is selected, or the selection is not in the list, the index is -1 and the
        // first leader is chosen. The modulo wraps: with 3 leaders and index 2 it picks all[0].
        int i = _selected == null ? -1 : all.ToList().FindIndex(s => s.Id.Equals(_selected, StringComparison.OrdinalIgnoreCase));
        Select(all[(i + 1) % all.Count].Id);
    }
    public void Select(string stackId)
    {
        // An unknown id is ignored. Unlike SelectStack, this centres the view and plays no voice.
        if (!Map.Stacks.TryGetValue(stackId, out var s)) return;
        _selected = s.Id;
        SelectedFort = null; _preview = null; _target = null;
        ShowRoute();
        CenterOn((s.X, s.Y));
        Marks();
        Changed?.Invoke();
    }

    public void Deselect(string stackId)
    {
        // Clears the selection only when the given id is the selected one, ignoring case.
        if (!string.Equals(_selected, stackId, StringComparison.OrdinalIgnoreCase)) return;
        _selected = null; _preview = null; _target = null;
        Marks();
        Changed?.Invoke();
    }

    public MapStack SelectedStack => _selected == null ? null
        : Map.Stacks.GetValueOrDefault(_selected);
    public string Selected => _selected;
    public StackPath Preview => _preview;

    public void Click(int x, int y)
    {
        if (!Map.Contains(x, y)) return;
        // An owned stack other than the selected one takes the click. An own-fort click is handled
        // only while nothing walks and FortClick accepts it.
        var under = StackAt(x, y);
        if (under != null && Owned(under) && under.Id != _selected)
        { SelectStack(under); return; }
        if (!Walking && OwnFortAt(x, y) is { } fort && FortClick(fort, x, y)) return;
        if (Selected == null || !Map.Stacks.TryGetValue(Selected, out var stack)) return;
        // Пока ведущий идёт — щелчки не его.
        if (Walking) return;
        Command(stack, x, y);
    }

    private void Command(MapStack stack, int x, int y)
    {
        // A click on the stack's own cell does nothing.
        if (x == stack.X && y == stack.Y) return;

        // По щелчку через заметную рогатку — отдельный партикулярный вопрос до
        // любого хода, даже если выбор попадает ровно в её клетку.
        if (Session.BreakableRodAt(stack.Id, x, y) is { } br) { RodClick(stack, br, x, y); return; }

        // Второй щелчок добивает выбранную цель: тот же путь, те же очки.
        if (_target is { } aimed && _preview?.Points?.Count > 0
            && (_preview.Points.Count > 1 || TargetAt(aimed.X, aimed.Y) != null)
            && Session.ClickConfirms(stack, _preview, aimed, x, y, Options(stack)))
        { Move(stack, _preview); return; }

        // When the click is not a confirmation, it becomes an aim cell. An ally or own-fort
        // refusal stops here and leaves the target and preview unchanged.
        var aim = Session.ClickAim(stack, x, y);
        if (Session.AllyRefuses(stack, aim))
        {
            GD.Print($"allyrefused {stack.Id} щелчок=({x},{y}) цель=({aim.X},{aim.Y})");
            AllyRefused?.Invoke();
            return;
        }
        // An own-fort refusal is only logged and raises no event, unlike an ally refusal.
        if (Session.OwnFortRefuses(stack, aim))
        {
            GD.Print($"ownfortrefused {stack.Id} щелчок=({x},{y}) цель=({aim.X},{aim.Y})");
            return;
        }
        _target = aim;

        // The path is stored and remembered per stack. An empty path keeps the target, so a repeat
        // click does not move, and it plays the no-path sound.
        _preview = Session.PathTo(stack, _target.Value.X, _target.Value.Y, Options(stack));
        _routes.Remember(stack.Id, _preview, aim);
        if (_preview.Points.Count == 0) NoPathSound();
        Marks();
        Changed?.Invoke();
    }

    // Заметная рогатка под щелчком: цель через неё — CTMenu::ask_for_break_rod.
    private void RodClick(MapStack stack, MapRod rod, int x, int y)
    {
        // Путь перерасчитывается на каждый новый щелчок у рогатки: иначе выбор
        // «решиться» поехал бы маршрутом от предыдущей цели.
        if (_target != (x, y) || _preview == null)
        {
            _target = (x, y);
            _preview = Session.PathTo(stack, x, y, Options(stack));
            _routes.Remember(stack.Id, _preview, (x, y));
            Marks();
            Changed?.Invoke();
            // A fresh path of exactly one point goes straight to the break question; any other
            // length waits for another click.
            if (_preview.Points.Count != 1) return;
        }
        // An empty path does nothing.
        if (_preview is not { Points.Count: > 0 } path) return;
        // Через и по бесплатному краю ломать нечего — партикулярного вопроса нет.
        if (!GameSession.AsksRodBreak(path)) { Move(stack, path); return; }
        GD.Print($"rodbreak ask {stack.Id} {rod.Id} путь={path.Points.Count}");
        RodBreakAsked?.Invoke(stack.Id, rod.Id);
    }

    // «Решиться» партикулярного вопроса: ход идёт, только если стек и рогатка
    // живы, а цель и маршрут остались прежними.
    public void ConfirmRodBreak(string stackId, string rodId)
    {
        // Moves only if nothing walks, the stack and rod still exist, the preview is non-empty and
        // the target is still the rod's cell.
        if (Walking || !Map.Stacks.TryGetValue(stackId, out var stack)
            || !Map.Rods.TryGetValue(rodId, out var rod) || _preview?.Points?.Count is not > 0
            || _target != (rod.X, rod.Y)) return;
        // The confirming stack becomes the selection before it moves.
        _selected = stackId;
        Move(stack, _preview);
    }

    private void SelectStack(MapStack own)
    {
        _selected = own.Id;
        SelectedFort = null;
        // Plays the selection voice and, unlike Select, leaves the view where it is.
        SelectVoice(own);
        _preview = null; _target = null;
        ShowRoute();
        Marks();
        Changed?.Invoke();
    }
}
