/*
 * Draws the map's ground, clouds and camera for MapView, and handles scrolling and mouse input.
 * Show builds the scene, the object layer and the chunk cache, then starts background threads that
 * take chunk keys from a queue and compose ground images. _Process runs on the main thread: it
 * requests the chunks in view, turns finished images into sprites and frees the ones off screen. A
 * ground age counter ties each request to the ground it was made for, so results that arrive after
 * RefreshGround are dropped, and old sprites stay as stale until their replacements land.
 * _ExitTree cancels any AI turn and closes the queue so the workers can end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Godot;
using D2.Data.Gfx;
using D2.Data.Map;
using D2.Data.Play;
using D2.Rules.Map;

namespace D2.Godot;

public partial class MapView : Node2D
{
    /// <summary>
    /// Stops a running AI turn. It raises the cancel flag and detaches the session observer first,
    /// so the view gets no more callbacks. It then finishes any battle being shown and releases the
    /// shown step before waiting for the thread.
    /// </summary>
    void CancelAi()
    {
        var thread = _aiThread;
        if (thread is null) return;
        _aiCancel = true;
        Session.Observer = null;
        _aiWalk = null;
        ResetAnimations();
        // Бой, что мы только что показали, надо доиграть: иначе машина спросила бы у
        // последней боевой клетки, а мы с ней разошлись.
        if (_aiShowing is AiBattleRequest request)
        {
            ResolveQuietly(request.Battle);
        }
        if (_aiShowing is not null) AiRelease();
        // Поток, которого никто не запустил, не кончится нипочём.
        if (thread.ThreadState.HasFlag(ThreadState.Unstarted)) thread.Start();
        // The wait is at most CancelJoinSeconds. On a timeout it only logs, and the field is still
        // cleared, so a stuck thread is abandoned. A stored AI error is logged only when the join
        // succeeded.
        if (!thread.Join(TimeSpan.FromSeconds(CancelJoinSeconds)))
            GD.PrintErr($"MapView: ход ИИ не кончился за {CancelJoinSeconds} с после ухода вида");
        else if (_aiError is not null) GD.PrintErr("MapView: ход ИИ прерван: " + _aiError.GetType().Name + ": " + _aiError.Message);
        _aiThread = null;
    }

    /// <summary>Бой, что машина оборвала посреди хода: закончить нечем, но отдать ему время можно.</summary>
    void ResolveQuietly(AiBattle battle)
    {
        // An exception from the battle is reported through Failures and swallowed, so cancelling
        // carries on.
        try { battle.ResolveOnce(); }
        catch (Exception e) { Failures.Report(this, nameof(MapView) + "." + nameof(AiBattle.ResolveOnce), e); }
    }


    /// <summary>
    /// Setting a new value rebuilds the whole cloud list, and setting the same value does nothing.
    /// When clouds are off, BuildClouds places zero clouds.
    /// </summary>
    public bool Clouds
    {
        get => _cloudsOn;
        set
        {
            if (_cloudsOn == value) return;
            _cloudsOn = value;
            BuildClouds();
        }
    }

    /// <summary>Сколько облаков на экране.</summary>
    public int CloudCount => _clouds.Count;

    /// <summary>
    /// Gives 0 when there are no clouds.
    /// </summary>
    public int FirstCloudX => _clouds.Count > 0 ? _clouds[0].Sprite.X : 0;

    /// <summary>
    /// The horizontal drift range, symmetric around zero. For n = 48 it runs from -1920 to 1920
    /// pixels.
    /// </summary>
    private (int First, int Final) CloudX(int n) =>
        (First: -(n + 12) * 32, Final: (n + 12) * 32);

    /// <summary>
    /// The vertical offset range, using integer division in n / 2. For n = 48, topmost = 608 and
    /// lowest = 768, which gives -1376 to -160. Its span of (n - 10) * 32 = 1216 is the span
    /// BuildClouds draws from. For n ≤ 10 the span is not positive, which callers guard with
    /// Math.Max(1, …).
    /// </summary>
    private (int First, int Final) CloudY(int n)
    {
        var topmost = (n - 10) * 16;
        var lowest = n / 2 * 32;
        return (First: -topmost - lowest, Final: topmost - lowest);
    }

    /// <summary>
    /// Rebuilds the clouds from scratch, and does nothing until Show has set the object layer and
    /// the session. Animation names are sorted ordinally, so a given random draw always picks the
    /// same name whatever the archive order.
    /// </summary>
    private void BuildClouds()
    {
        _clouds.Clear();
        if (_objects is null || Session is null) return;
        var n = Map.Size;
        var names = GameData.Content.Gfx.Archive("IsoCmon")?.Anims
            .Where(a => a.Name.StartsWith("CLOUDI", StringComparison.Ordinal))
            .Select(a => a.Name)
            .Order(StringComparer.Ordinal)
            .ToList() ?? [];
        // The cloud count grows with map area as (n / 48)² × 10, truncated: n = 48 gives 10, n =
        // 96 gives 40 and n = 24 gives 2. It is 0 when clouds are off, when there are no
        // animations, or when n ≤ 10.
        var count = _cloudsOn && names.Count > 0 && n > 10 ? (int)(Math.Pow(n / 48d, 2) * 10) : 0;
        var (first, final) = CloudX(n);
        var (firstOffset, _) = CloudY(n);
        var layer = GameData.Content.MapArt.Layer("CLOUD_IMAGE");
        // The loop stops at count or when the anchors run out.
        using var anchors = Anchors(n).GetEnumerator();
        for (var i = 0; i < count && anchors.MoveNext(); i++)
        {
            var (ax, ay) = anchors.Current;
            var anim = GameData.Content.Gfx.Anim("IsoCmon", names[_cloudRandom.Next(names.Count)]);
            var cloud = new Cloud
            {
                Sprite = new MapSprite("IsoCmon", anim.Name, true, anim.Frames.Count, 0, 0, anim.W, anim.H, layer, ax, ay, "облако", false),
                Dx = first + _cloudRandom.Next(final - first),
                Dy = firstOffset + _cloudRandom.Next(Math.Max(1, (n - 10) * 32)),
                Speed = _cloudRandom.Next(5) + 1,
            };
            Place(cloud);
            _clouds.Add(cloud);
        }
        _objects.ShowLayered(CloudChannel, [.. _clouds.Select(c => c.Sprite)], GameData.Content.Gfx, GameData.GfxRoot, false);
    }

    /// <summary>
    /// Lists map cells by anti-diagonals, starting at the corner (n-1, n-1). For n = 3 it yields
    /// (2,2), then (1,2),(2,1), then (0,2),(1,1),(2,0), and so on. d runs to 2n-2 and pairs with a
    /// negative coordinate are skipped, so each cell appears exactly once.
    /// </summary>
    private static IEnumerable<(int X, int Y)> Anchors(int n)
    {
        for (var d = 0; d < 2 * n - 1; d++)
            for (var i = 0; i <= d; i++)
            {
                var ax = n - 1 - d + i;
                var ay = n - 1 - i;
                if (ax >= 0 && ay >= 0) yield return (ax, ay);
            }
    }

    /// <summary>
    /// Recomputes the position from the anchor cell: the sprite's centre goes to the cell centre
    /// (origin + 32, 16), then shifts by Dx and Dy. The sprite is replaced through `with`, so the
    /// cloud stores the new copy.
    /// </summary>
    private static void Place(Cloud cloud)
    {
        var sprite = cloud.Sprite;
        var (x, y) = GroundGeometry.CellOrigin(sprite.AnchorX, sprite.AnchorY);
        cloud.Sprite = sprite with
        {
            X = x + 32 - sprite.Width / 2 + cloud.Dx,
            Y = y + 16 - sprite.Height / 2 + cloud.Dy,
        };
    }

    /// <summary>
    /// Advances the clouds on a fixed tick of CloudTickMs, independent of frame rate. The modulo
    /// keeps the leftover time, but at most one tick runs per frame, even after a long frame.
    /// </summary>
    private void StepClouds(double delta)
    {
        if (_clouds.Count == 0 || _objects is null) return;
        _cloudClock += delta * 1000;
        if (_cloudClock < CloudTickMs) return;
        _cloudClock %= CloudTickMs;
        var n = Map.Size;
        var (first, final) = CloudX(n);
        var (firstOffset, finalOffset) = CloudY(n);
        foreach (var cloud in _clouds)
        {
            cloud.Dx += cloud.Speed;
            // A cloud that passes the right end of its range restarts at the left with a new
            // random height. Its speed and anchor stay the same.
            if (cloud.Dx >= final)
            {
                cloud.Dx = first;
                cloud.Dy = firstOffset + _cloudRandom.Next(Math.Max(1, finalOffset - firstOffset));
            }
            Place(cloud);
        }
        _objects.MoveLayered(CloudChannel, [.. _clouds.Select(c => c.Sprite)]);
    }

    /// <summary>Пауза между шагами прокрутки мс.</summary>
    public double ScrollDelayMs { get; set; } = 120;

    /// <summary>Потоков на сборку кусков земли.</summary>
    private static int ComposeThreads => Math.Clamp(System.Environment.ProcessorCount - 2, 1, 6);

    public bool BannersShown
    {
        // Reads false before the object layer exists, and a value set then is ignored.
        get => _objects is not null && _objects.BannersShown;
        set { if (_objects is not null) _objects.BannersShown = value; }
    }

    public (int Streamers, int Capital) BannerCount() => _objects?.BannerCount() ?? (0, 0);

    public GameSession Session { get; private set; } = null!;
    public MapState Map => Looks.Map;

    public MapScene? Scene { get; private set; }
    /// <summary>
    /// While an AI shown state is set, the view draws it instead of the live session state, and Map
    /// follows the same source.
    /// </summary>
    public MapLooks Looks => (_aiShown ?? Session.State).Looks;

    public string? Viewer { get; private set; }

    public override void _EnterTree() => TextureFilter = TextureFilterEnum.Nearest;

    public override void _Ready()
    {
        // Only a standalone run reads the command line; otherwise nothing shows until Show is
        // called.
        if (!Standalone) return;
        var arguments = OS.GetCmdlineUserArgs();
        try
        {
            var (looks, name) = MapSource.LoadLooks(arguments);
            // "--player none" means no viewer, and any other value is used as given. Without the
            // option, the first human player is used, or null if there is none.
            var viewer = MapSource.Arg(arguments, "--player") switch
            {
                "none" => null,
                { } named => named,
                null => looks.Map.Players.Values.FirstOrDefault(p => p.IsHuman)?.Id,
            };
            var book = Path.GetFileNameWithoutExtension(name);
            Show(new GameSession(new GameState(GameInfo.FromMap(book, looks), looks), GameData.Content.MapArt, GameData.Book), book, viewer);
            // Without --at, the camera starts at the map centre, for example (24, 24) on a 48-cell
            // map.
            var start = MapSource.Arg(arguments, "--at") is { } at ? ParseCell(at) : (looks.Map.Size / 2, looks.Map.Size / 2);
            CenterOn(start);

            if (arguments.Contains("--check")) Failures.Run(this, () => RunCheck(MapSource.Arg(arguments, "--shot"), start), nameof(MapView) + "." + nameof(RunCheck));
        }
        catch (Exception e) when (e is IOException or InvalidDataException or FormatException)
        {
            GD.PrintErr($"{nameof(MapView)}: {e.GetType().Name}: {e.Message}");
            GetTree().Quit(1);
        }
    }
    /// <summary>Игровая карта целиком, один или нескольких зрителей, объекты и камера.</summary>
    public void Show(GameSession session, string name, string? viewer = null)
    {
        // Viewer and Session are set first because Objectives below reads both.
        Viewer = viewer;
        Session = session;
        _routes.Clear();
        _mainThread = Thread.CurrentThread;
        session.Observer = new AiHooks(this);
        var looks = session.Looks;
        var map = looks.Map;
        MapName = name;
        var objectsStart = DateTime.UtcNow;
        _shownFog = null;
        ResetAnimations();
        Scene = MapScene.Build(looks, GameData.Content.MapArt, GameData.Content.Gfx, AnimatedIso, viewer, null, Objectives(), SceneFog());
        var (left, top, width, height) = GroundChunks.MapBounds(map.Size);
        _bounds = new Rect2(left, top, width, height);
        BuildWater();
        // Chunks builds a composer whose Hidden callback reads Scene on worker threads, so Scene
        // must exist first.
        _chunks = Chunks(map);
        _groundLayer = new Node2D { Name = "Ground" };
        AddChild(_groundLayer);
        _objects = new MapObjects { Name = "Objects" };
        AddChild(_objects);
        _objects.Build(Scene, GameData.Content.Gfx, GameData.GfxRoot);
        // Clouds are built after _objects exists, since BuildClouds returns early without it.
        BuildClouds();
        _objectsMs = (DateTime.UtcNow - objectsStart).TotalMilliseconds;

        _camera = new Camera2D { Name = "Camera" };
        AddChild(_camera);
        _camera.MakeCurrent();
        CenterOn((map.Size / 2, map.Size / 2));
        // The workers start last, after _chunks is set, because Compose calls _chunks.Get on each
        // queued key.
        for (var i = 0; i < ComposeThreads; i++)
        {
            var thread = new Thread(Compose) { IsBackground = true, Name = $"ground-chunks-{i}" };
            _workers.Add(thread);
            thread.Start();
        }
    }

    /// <summary>
    /// Rebuilds the scene and objects from the current Looks, optionally hiding one stack, without
    /// touching the ground chunks or the camera.
    /// </summary>
    public void Reload(string? hiddenStack = null)
    {
        _hiddenNow = hiddenStack;
        Scene = MapScene.Build(Looks, GameData.Content.MapArt, GameData.Content.Gfx, AnimatedIso, Viewer, hiddenStack, Objectives(), SceneFog());
        _objects!.Build(Scene, GameData.Content.Gfx, GameData.GfxRoot);
        DropShownTombs();
    }

    /// <summary>
    /// Returns null unless both a viewer and a session exist.
    /// </summary>
    private MapObjectives? Objectives() => Viewer is { } viewer && Session is { } session
        ? new MapObjectives(session.Objectives(viewer), session.State.Events.Zones)
        : null;

    /// <summary>Ставит клетку в середину экрана.</summary>
    public void CenterOn((int X, int Y) cell)
    {
        // Cell origin plus (32, 16) is the cell centre, as in Place. The result is clamped into
        // the map bounds.
        var (x, y) = GroundGeometry.CellOrigin(cell.X, cell.Y);
        _camera.Position = Clamp(new Vector2(x + 32, y + 16));
    }

    public override void _Process(double delta)
    {
        // Nothing runs until Show has built the chunk cache.
        if (_chunks is null) return;
        ForgetLeftDown();
        StepSmoothScroll(delta);
        StepFog(delta);
        StepWalk(delta);
        StepAi(delta);
        StepSpell(delta);
        StepWater(delta);
        StepClouds(delta);
        StepRegions(delta);
        Scroll((float)delta);
        // A result with an older ground age was composed before a RefreshGround. It is dropped and
        // its request mark removed, so the chunk can be requested again.
        while (_done.TryDequeue(out var finished))
        {
            if (finished.Age == _groundAge) Attach(finished.Key, finished.Image);
            else _requested.Remove(finished.Key);
        }
        // One failure per frame is reported and the rest of the frame is skipped, so no new chunks
        // are requested that frame.
        if (_failed.TryDequeue(out var failure))
        {
            Failures.Report(this, "MapView: сборка куска земли", failure);
            return;
        }
        var visible = VisibleChunks().ToHashSet();
        foreach (var key in visible)
            if (!_shown.ContainsKey(key) && _requested.Add(key))
                _queue.Add((key, _groundAge));
        // Off-screen chunks are kept as a cache until the count passes TextureLimit. Then every
        // off-screen one is freed at once.
        if (_shown.Count > TextureLimit)
            foreach (var key in _shown.Keys.Where(k => !visible.Contains(k)).ToList())
            {
                FreeChunk(_shown[key]);
                _shown.Remove(key);
            }
        // Stale chunks live only while visible; once they scroll away they are freed.
        foreach (var key in _stale.Keys.Where(k => !visible.Contains(k)).ToList())
        {
            FreeChunk(_stale[key]);
            _stale.Remove(key);
        }
        CountGroundGaps(visible);
    }

    /// <summary>
    /// The texture is read before the sprite is queued for deletion, then disposed with it.
    /// </summary>
    private static void FreeChunk(Sprite2D sprite)
    {
        var texture = sprite.Texture;
        sprite.QueueFree();
        texture?.Dispose();
    }

    /// <summary>
    /// Clears a left press whose release never reached this view, so a later release can't click
    /// with an old press.
    /// </summary>
    private void ForgetLeftDown()
    {
        if (_leftDown && !Input.IsMouseButtonPressed(MouseButton.Left)) _leftDown = false;
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // The wheel scrolls one step up or down even when pointer input is off.
        if (e is InputEventMouseButton { ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown, Pressed: true } wheel)
        {
            if (ScrollEnabled) Step(0, wheel.ButtonIndex == MouseButton.WheelUp ? -1 : 1);
            return;
        }
        if (!PointerEnabled)
        {
            _dragging = false;
            _leftDown = false;
            return;
        }
        switch (e)
        {
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } left:
                // A click fires on release only if the press was also seen here, so a press that
                // started elsewhere does not click.
                if (left.Pressed) _leftDown = true;
                else if (_leftDown)
                {
                    _leftDown = false;
                    var point = GetGlobalMousePosition();
                    var (x, y) = GroundGeometry.CellAt(point.X, point.Y);
                    Click(x, y);
                }
                break;
            case InputEventMouseButton { ButtonIndex: MouseButton.Right } right:
                var at = GetGlobalMousePosition();
                // Listeners get the cell on press and null on release.
                RightButton?.Invoke(right.Pressed ? GroundGeometry.CellAt(at.X, at.Y) : null);
                break;
            case InputEventMouseButton { ButtonIndex: MouseButton.Middle } middle:
                _dragging = middle.Pressed;
                break;
            case InputEventMouseMotion motion when _dragging:
                // The camera moves against the mouse. Dividing by zoom turns screen pixels into
                // world pixels, so the map follows the pointer.
                _camera.Position = Clamp(_camera.Position - motion.Relative / _camera.Zoom);
                break;
        }
    }

    public event Action<(int X, int Y)?>? RightButton;

    public (int Missing, int StillMissing, int All) GroundGaps { get; private set; }

    /// <summary>
    /// Per-frame counters. Missing counts frames where a chunk drawn last frame and still visible
    /// has lost its sprite. StillMissing counts frames where a visible chunk has only a stale
    /// image. All counts every frame.
    /// </summary>
    private void CountGroundGaps(HashSet<(int Cx, int Cy)> visible)
    {
        var drawn = visible.Where(k => _shown.ContainsKey(k) || _stale.ContainsKey(k)).ToHashSet();
        var erased = _drawnBefore.Any(k => visible.Contains(k) && !drawn.Contains(k));
        var open = visible.Any(k => !_shown.ContainsKey(k) && _stale.ContainsKey(k));
        GroundGaps = (GroundGaps.Missing + (erased ? 1 : 0), GroundGaps.StillMissing + (open ? 1 : 0), GroundGaps.All + 1);
        _drawnBefore = drawn;
    }

    public override void _ExitTree()
    {
        StopRegions();
        CancelAi();
        // CompleteAdding ends each worker's GetConsumingEnumerable once the queue drains, so the
        // joins can finish, each waiting at most 10 seconds.
        _queue.CompleteAdding();
        foreach (var thread in _workers) thread.Join(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// True only when every visible chunk has a current sprite; stale images do not count.
    /// </summary>
    public bool GroundReady => _chunks is not null && VisibleChunks().All(_shown.ContainsKey);
    public int SpriteCount => _objects?.Shown ?? 0;

    private GroundChunks Chunks(MapState map) => new(Composer(map), ChunkSize, TextureLimit);

    private GroundComposer Composer(MapState map)
    {
        // The tiles reference is kept so RefreshGround can detect a land change by reference
        // comparison.
        _groundTiles = map.Tiles;
        _groundArt ??= new GroundArt(GameData.Content.Gfx, GameData.GfxRoot);
        var cells = MapSource.GroundCells(map);
        HoldLand(cells, map);
        // Hidden reads Scene when called, so a rebuilt Scene applies to chunks composed
        // afterwards.
        return new D2.Data.Gfx.GroundComposer(cells, map.MapSeed, _groundArt) { Hidden = (x, y) => Scene!.Hidden(x, y), AnimatedWater = WaterAnimated && AnimatedIso };
    }

    /// <summary>
    /// Bumping _groundAge makes results already in flight get dropped. The current composer is kept
    /// (null passed) when the tiles are the same reference and land is false; otherwise a new one
    /// is built from the current map.
    /// </summary>
    public void RefreshGround(bool land = false)
    {
        SceneFog();
        _groundAge++;
        var kept = _chunks!.Refresh(!land && _groundTiles == Map.Tiles ? null : Composer(Map));
        // Chunks that are not kept move to _stale, so their old image stays on screen until Attach
        // replaces it. Any older stale sprite for that key is freed first.
        foreach (var key in _shown.Keys.Where(k => !kept.Contains(k)).ToList())
        {
            if (_stale.Remove(key, out var stale)) FreeChunk(stale);
            _stale[key] = _shown[key];
            _shown.Remove(key);
        }
        // Clearing the requests lets the next _Process queue every visible chunk again under the
        // new age.
        _requested.Clear();
    }
    public (int X, int Y) CentreCell
    {
        get
        {
            // Before the camera exists, this gives the cell at world (0, 0).
            var position = _camera?.Position ?? Vector2.Zero;
            return GroundGeometry.CellAt(position.X, position.Y);
        }
    }
    public IEnumerable<(int Cx, int Cy)> VisibleChunks()
    {
        // The visible world size is the viewport size divided by zoom, measured around the
        // camera's screen centre. The corner is floored and the size rounded up plus one pixel, so
        // partly shown chunks count.
        var visible = GetViewportRect().Size / _camera.Zoom;
        var centre = _camera.GetScreenCenterPosition();
        var corner = centre - visible / 2;
        return _chunks!.Covering((int)Math.Floor(corner.X), (int)Math.Floor(corner.Y), (int)Math.Ceiling(visible.X) + 1, (int)Math.Ceiling(visible.Y) + 1);
    }

    /// <summary>
    /// Worker loop: it blocks on the queue until CompleteAdding, composes each key and queues the
    /// image with the age it was requested under. An IO, data or argument error is handed to the
    /// main thread and ends only this worker.
    /// </summary>
    private void Compose()
    {
        try
        {
            foreach (var (key, age) in _queue.GetConsumingEnumerable())
                _done.Enqueue((key, _chunks!.Get(key), age));
        }
        catch (Exception e) when (e is IOException or InvalidDataException or ArgumentException)
        {
            _failed.Enqueue(e);
        }
    }

    /// <summary>
    /// Runs on the main thread, and returns early if the key already has a current sprite. The
    /// intermediate Image is disposed once the texture is made from it.
    /// </summary>
    private void Attach(in (int Cx, int Cy) key, RgbaImage image)
    {
        _requested.Remove(key);
        if (_shown.ContainsKey(key)) return;
        using var img = Image.CreateFromData(image.Width, image.Height, false, Image.Format.Rgba8, image.Pixels);
        var texture = ImageTexture.CreateFromImage(img);
        var (x, y) = _chunks!.Origin(key);
        var sprite = new Sprite2D { Texture = texture, Centered = false, Position = new Vector2(x, y), TextureFilter = TextureFilterEnum.Nearest };
        _groundLayer!.AddChild(sprite);
        _shown[key] = sprite;
        // The stale sprite is removed only now, so the chunk never shows a blank gap while it is
        // being composed.
        if (_stale.Remove(key, out var stale)) FreeChunk(stale);
    }

    /// <summary>
    /// Held arrow keys step every frame. Edge scrolling alone steps only after ScrollDelayMs since
    /// the last step, 120 ms by default.
    /// </summary>
    private void Scroll(float delta)
    {
        if (!ScrollEnabled) return;
        _sinceScroll += delta * 1000f;
        var (dx, dy) = (0, 0);
        if (Input.IsActionPressed("ui_left")) dx--;
        if (Input.IsActionPressed("ui_right")) dx++;
        if (Input.IsActionPressed("ui_up")) dy--;
        if (Input.IsActionPressed("ui_down")) dy++;
        var held = dx != 0 || dy != 0;

        // Edge scrolling needs a real display, a focused window and the on-screen pointer inside
        // the window. Keys and edges add up, so left on both gives dx = -2, a 64-pixel step.
        if (DisplayServer.GetName() != "headless" && GetWindow().HasFocus() && MouseOverWindow())
        {
            var mouse = GetViewport().GetMousePosition();
            var size = GetViewportRect().Size;
            if (mouse.X >= 0 && mouse.Y >= 0 && mouse.X < size.X && mouse.Y < size.Y)
            {
                if (mouse.X < EdgeZone) dx--;
                if (mouse.X >= size.X - EdgeZone) dx++;
                if (mouse.Y < EdgeZone) dy--;
                if (mouse.Y >= size.Y - EdgeZone) dy++;
            }
        }

        if ((dx == 0 && dy == 0) || (!held && _sinceScroll < ScrollDelayMs)) return;
        _sinceScroll = 0;
        Step(dx, dy);
    }

    private bool MouseOverWindow() => new Rect2I(GetWindow().Position, GetWindow().Size).HasPoint(DisplayServer.MouseGetPosition());

    public Vector2 ViewCenter => _camera.Position;

    /// <summary>
    /// Moves the camera 32 px per dx and 16 px per dy. The step is refused if the cell under the
    /// new centre is off the map, and it is not clamped to _bounds.
    /// </summary>
    public void Step(int dx, int dy)
    {
        var target = _camera.Position + new Vector2(dx * 32, dy * 16);
        var cell = GroundGeometry.CellAt(target.X, target.Y);
        if (!Map.Contains(cell.X, cell.Y)) return;
        _camera.Position = target;
    }

    /// <summary>
    /// Keeps a point inside the map bounds from GroundChunks.MapBounds.
    /// </summary>
    private Vector2 Clamp(Vector2 p) => new(Math.Clamp(p.X, _bounds.Position.X, _bounds.End.X), Math.Clamp(p.Y, _bounds.Position.Y, _bounds.End.Y));

    /// <summary>
    /// Parses "x,y" with invariant culture, so "12,30" gives (12, 30). A part count other than two
    /// throws FormatException.
    /// </summary>
    internal static (int X, int Y) ParseCell(string text)
    {
        var parts = text.Split(',');
        if (parts.Length != 2) throw new FormatException($"--at ждёт x,y, получено «{text}»");
        return (int.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture), int.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture));
    }
}
