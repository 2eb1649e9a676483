/*
 * Runs a fixed list of named performance cases inside a Godot scene, prints a timing summary for
 * each one, and then quits the tree. Main resolves the corpus directory and waits one frame. It
 * then either loops a single case for a set time or passes the filtered cases to Run, which does
 * setup, warmup, timed samples and teardown. Each sample returns microseconds. Cases share
 * _mapScreen, _mapView and _battle between their Setup and Teardown, and they write side details
 * into _notes and _worst, which are printed after all cases finish. With --save= the sorted
 * samples are written out as JSON.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using D2.Data.Battle;
using D2.Data.Corpus;
using D2.Data.Gfx;
using D2.Data.Map;
using D2.Data.Play;
using Godot;
using GD = Godot.GD;
using Array = Godot.Collections.Array;
using Dictionary = Godot.Collections.Dictionary;

namespace D2.Godot;

/// <summary>Замеры на сцене: каждый случай проходит разогрев и серию прогонов, в журнал пишутся медиана,
/// минимум, максимум и межквартильный размах в микросекундах. `--filter=` отбирает случаи, `--save=`
/// сохраняет выборки в JSON, `--loop=` гоняет один случай `--seconds=` секунд.</summary>
public partial class BenchScene : Node
{
    /// <summary>
    /// Warmup samples run through the same Sample delegate, but their times are thrown away.
    /// </summary>
    private const int Warmup = 3;
    /// <summary>
    /// With 15 samples, Run reads the median at index 7 and the quartiles at indices 3 and 11 of
    /// the sorted list.
    /// </summary>
    private const int Runs = 15;
    /// <summary>
    /// Number of frames FrameMean measures and divides by.
    /// </summary>
    private const int Frames = 64;
    /// <summary>
    /// Frame limit for waiting on GroundReady. OpenMap throws when it is exceeded; the setup loops
    /// simply stop waiting and go on.
    /// </summary>
    private const int GroundTimeoutFrames = 2000;

    /// <summary>
    /// Filled in Main before Cases runs, because Cases and BattleCases build their file paths from
    /// it.
    /// </summary>
    private string _corpus = "";
    /// <summary>
    /// Each sample overwrites its key, so the printed note holds the value from the last sample of
    /// that case.
    /// </summary>
    private readonly Dictionary<string, string> _notes = new(StringComparer.Ordinal);
    /// <summary>Худший кадр каждого случая за всё время прогона.</summary>
    private readonly Dictionary<string, double> _worst = new(StringComparer.Ordinal);
    /// <summary>
    /// These are valid only between the Setup and Teardown of the map frame cases; Teardown resets
    /// them to null.
    /// </summary>
    private MapScreen _mapScreen = null!;
    private MapView _mapView = null!;

    private const int ShownOpponentSpeed = 3;
    /// <summary>
    /// Created on first use in ComposeView and then reused, so only the first sample pays to build
    /// it.
    /// </summary>
    private GroundArt? _groundArt;

    /// <summary>
    /// Shared by IdleSetup, PlaybackSetup and Teardown in BattleCases, so sampling can run on a
    /// screen that is already open.
    /// </summary>
    private BattleScreen _battle = null!;

    /// <summary>
    /// Sample returns elapsed microseconds. Setup runs once before warmup and Teardown once after
    /// the last sample.
    /// </summary>
    private sealed record SceneCase(string Name, Func<Task<double>> Sample, Func<Task>? Setup = null, Func<Task>? Teardown = null);

    /// <summary>
    /// Main is started without awaiting it; all its exceptions are caught inside Main.
    /// </summary>
    public override void _Ready() { _ = Main(); }

    private async Task Main()
    {
        // Only the user arguments given after "--" on the command line.
        string[] args = OS.GetCmdlineUserArgs();
        int code = 0;
        try
        {
            // Zero sleep in low processor usage mode, so measured frame intervals are not padded
            // by that sleep.
            OS.LowProcessorUsageModeSleepUsec = 0;
            string? env = System.Environment.GetEnvironmentVariable("D2_CORPUS_DIR");
            // A non-empty D2_CORPUS_DIR wins. Otherwise the "corpus" folder next to the project
            // directory is used.
            _corpus = env is { Length: > 0 } ? env : Path.GetFullPath(Path.Combine(ProjectSettings.GlobalizePath("res://"), "..", "corpus"));
            // One processed frame passes before any case adds nodes.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            List<SceneCase> cases = Cases();
            // First throws when no case has that name; the catch below turns this into exit code
            // 1.
            if (Arg(args, "--loop=") is { } loopName)
                await Loop(cases.First(x => x.Name == loopName), args);
            else
                await RunAll(cases, args);
        }
        catch (Exception e) { GD.PrintErr($"BenchScene: {e}"); code = 1; }
        // Exit code 1 means some exception escaped a setup, sample or teardown.
        GetTree().Quit(code);
    }

    private async Task RunAll(List<SceneCase> cases, string[] args)
    {
        // "headless" is fixed text, not detected. The header goes both to the log and into the
        // saved JSON.
        string header = $"Godot {Engine.GetVersionInfo()["string"]}, debug={OS.IsDebugBuild()}, csharp={CSharpConfig}, headless";
        GD.Print(header);
        // --filter= takes a comma-separated list of exact case names. Empty entries are dropped,
        // and no filter runs every case.
        string[] only = (Arg(args, "--filter=") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
        Dictionary results = new();
        // Cases run one after another in list order. Results are keyed by name, so duplicate names
        // would overwrite each other.
        foreach (SceneCase one in cases.Where(x => only.Length == 0 || only.Contains(x.Name)))
            results[one.Name] = await Run(one);
        // Notes are printed after all cases, one line per key.
        foreach (var (k, v) in _notes) GD.Print($"note {k}: {v}");
        if (Arg(args, "--save=") is { } path) Save(path, header, results);
    }

    /// <summary>
    /// Reports "Debug" only when the assembly carries exactly one DebuggableAttribute with the JIT
    /// optimizer disabled. Any other case, including no attribute at all, reports "Release".
    /// </summary>
    private static string CSharpConfig =>
        typeof(BenchScene).Assembly.GetCustomAttributes(typeof(System.Diagnostics.DebuggableAttribute), false)
            is [System.Diagnostics.DebuggableAttribute { IsJITOptimizerDisabled: true }] ? "Debug" : "Release";

    private List<SceneCase> Cases()
    {
        string human = Path.Combine(_corpus, "20260919-human");
        // Picks the ordinally last file matching "*-t48-*.sg". Last throws if the folder has no
        // such file.
        string t48 = Directory.GetFiles(human, "*-t48-*.sg").Order(StringComparer.Ordinal).Last();
        List<SceneCase> cases = [
            new SceneCase("map_open_t48", () => OpenMap(() => SaveSession(t48), groundReady: false)),
            new SceneCase("map_open_ground_t48", () => OpenMap(() => SaveSession(t48), groundReady: true)),
            new SceneCase("map_open_ground_s142", () => OpenMap(() => ScenarioSession("S142SC0000"), groundReady: true)),
            // холодное открытие — после сброса кэшей текстур и картинок интерфейса
            new SceneCase("map_open_cold_t48", () => Cold(() => OpenMap(() => SaveSession(t48), groundReady: false))),
            new SceneCase("map_open_ground_cold_t48", () => Cold(() => OpenMap(() => SaveSession(t48), groundReady: true))),
        ];
        cases.AddRange(MapFrameCases(t48));
        cases.Add(new SceneCase("ground_compose_view_t48", () => ComposeView(t48)));
        cases.Add(new SceneCase("ai_turn_view_t48", () => AiTurnOnView(t48)));
        cases.Add(new SceneCase("ai_turn_logic_t48", () => AiTurnLogic(t48)));
        string? save = System.Environment.GetEnvironmentVariable("D2_BENCH_SAVE");
        // This case exists only when D2_BENCH_SAVE names a save file.
        if (save is { Length: > 0 })
            cases.Add(new SceneCase("ai_turn_shown_save", () => AiTurnShown(save)));
        cases.AddRange(BattleCases());
        // These dialog names become UiScreenView.Hosted in OpenUi.
        string[] screens = ["DLG_CITY_STACK", "DLG_OPTIONS", "DLG_BATTLE_A", "DLG_CAST_SPELL", "DLG_MAIN_MENU"];
        foreach (string screen in screens)
            cases.Add(new SceneCase("ui_open_" + screen, () => OpenUi(screen)));
        return cases;
    }

    private static GameSession SaveSession(string sg)
    {
        // The viewer is the first human player, and First throws if there is none. Humans is then
        // narrowed to that single player.
        MapLooks looks = MapLooksLoader.Load(sg);
        string viewer = looks.Map.Players.Values.First(p => p.IsHuman).Id;
        GameState state = new(GameInfo.FromMap(Path.GetFileNameWithoutExtension(sg), looks) with { Humans = [viewer] }, looks);
        return new(state, GameData.Content.MapArt, GameData.Book);
    }

    /// <summary>Стартовое состояние сценария: тот же путь, что при начале партии.</summary>
    private static GameSession ScenarioSession(string id)
    {
        ScenarioData scenario = ScenarioFile.Read(ScenarioFile.PathOf(GameData.ScenariosDir, id));
        MapLooks looks = scenario.Looks;
        // Unlike SaveSession, this state also gets the scenario's events and an EventProgress
        // built from them.
        GameState state = new GameState(GameInfo.FromMap(id, looks), looks) with
        { Events = scenario.Events, EventProgress = D2.Rules.Map.EventProgress.From(scenario.Events) };
        return new(state, GameData.Content.MapArt, GameData.Book);
    }

    private static string ViewerOf(GameSession session) =>
        session.State.Info.Humans.FirstOrDefault() ?? session.Map.Players.Values.FirstOrDefault(p => p.IsHuman)?.Id ?? session.Map.Players.Keys.Order(StringComparer.Ordinal).FirstOrDefault()!;

    private async Task<double> OpenMap(Func<GameSession> session, bool groundReady)
    {
        GameSession s = session();
        MapScreen screen = new() { Session = s, Viewer = ViewerOf(s), Name = "BenchMap" };
        // Without waiting for the ground, the time covers only AddChild, meaning the synchronous
        // entry of the screen into the tree.
        long t0 = Stopwatch.GetTimestamp();
        AddChild(screen);
        double us = Stopwatch.GetElapsedTime(t0).TotalMicroseconds;
        MapView view = (MapView)screen.FindChild("MapView", true, false)!;
        // с землёй — время до первого кадра, на котором земля под камерой готова
        if (groundReady)
        {
            int frames = 0;
            while (!view.GroundReady)
            {
                // Gives up after GroundTimeoutFrames frames instead of waiting forever.
                if (++frames > GroundTimeoutFrames) throw new TimeoutException("земля под камерой не собралась");
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
            // The time is measured again here, so it now runs up to the first frame on which
            // GroundReady was true.
            us = Stopwatch.GetElapsedTime(t0).TotalMicroseconds;
        }
        // Ground notes carry the scenario name, so t48 and S142SC0000 stay apart. map_open_t48 and
        // its cold variant share the key "map_open", and the last writer wins. The node count is
        // read before Close, so it includes the screen.
        _notes[groundReady ? $"map_open_ground_{s.State.Info.ScenarioName}" : "map_open"] = $"nodes={(int)Performance.GetMonitor(Performance.Monitor.ObjectNodeCount)} sprites={view.SpriteCount} size={s.Map.Size}";
        await Close(screen);
        return us;
    }

    /// <summary>Холодный замер: перед ним сбрасываются кэши текстур и картинок интерфейса.</summary>
    private static Task<double> Cold(Func<Task<double>> sample)
    {
        // Only the texture and UI image caches are dropped. Warmup also goes through Cold, so
        // every sample starts cold.
        GfxTextures.Release();
        UiArt.ForgetImages();
        return sample();
    }

    private async Task Close(Node node)
    {
        // The node is detached at once. QueueFree deletes it at the end of the frame, and the two
        // awaited frames let that happen before the next sample.
        RemoveChild(node);
        node.QueueFree();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>Кадры на открытой карте: в покое, под боем поверх карты, перезагрузка и прокрутка.</summary>
    private IEnumerable<SceneCase> MapFrameCases(string t48)
    {
        // All four cases share the local Setup and Teardown. BattleSetup runs Setup first and then
        // opens a battle.
        yield return new SceneCase("map_frame_idle_t48", () => FrameMean("map_frame_idle_t48", null), Setup, Teardown);
        yield return new SceneCase("battle_over_map_frame_t48", () => FrameMean("battle_over_map_frame_t48", null), BattleSetup, Teardown);
        yield return new SceneCase("map_reload_t48", () =>
        {
            long t0 = Stopwatch.GetTimestamp();
            // Reload is timed synchronously; frames rendered afterwards are not included.
            _mapView.Reload();
            return Task.FromResult(Stopwatch.GetElapsedTime(t0).TotalMicroseconds);
        }, Setup, Teardown);
        (int dx, int dy)[] ring = [(1, 0), (1, 1), (0, 1), (-1, 1), (-1, 0), (-1, -1), (0, -1), (1, -1)];
        yield return new SceneCase("map_frame_scroll_t48",
            () => FrameMean("map_frame_scroll_t48", i => _mapView.Step(ring[(i / 8) % ring.Length].dx, ring[(i / 8) % ring.Length].dy)),
            Setup, Teardown);

        async Task Setup()
        {
            GameSession s = SaveSession(t48);
            _mapScreen = new MapScreen { Session = s, Viewer = ViewerOf(s), Name = "BenchMap" };
            AddChild(_mapScreen);
            _mapView = (MapView)_mapScreen.FindChild("MapView", true, false)!;
            // Unlike OpenMap, this wait stops quietly at the limit, even if the ground is not
            // ready.
            for (int i = 0; i < GroundTimeoutFrames && !_mapView.GroundReady; i++)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // Draw calls are recorded, but the note itself says they read 0 when headless.
            _notes["map_frame"] = $"nodes={(int)Performance.GetMonitor(Performance.Monitor.ObjectNodeCount)} sprites={_mapView.SpriteCount} draw_calls={(int)Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame)} (headless — 0)";
        }

        async Task BattleSetup()
        {
            await Setup();
            GameSession s = _mapScreen.Session ?? throw new InvalidOperationException("карта без партии");
            string viewer = ViewerOf(s);
            // Both the attacker and the defender are the first matching stack in dictionary order.
            // Owners are compared case-insensitively, and First throws if either side has no
            // stack.
            D2.Rules.Map.MapStack attacker = s.Map.Stacks.Values.First(x => x.Owner.Equals(viewer, StringComparison.OrdinalIgnoreCase));
            D2.Rules.Map.MapStack defender = s.Map.Stacks.Values.First(x => !x.Owner.Equals(viewer, StringComparison.OrdinalIgnoreCase));
            // OpenBattleNow is not public, so it is looked up and invoked by reflection with the
            // two stack ids and 0.
            typeof(MapScreen).GetMethod("OpenBattleNow", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(_mapScreen, [attacker.Id, defender.Id, 0]);
            // Ten frames pass before sampling starts.
            for (int i = 0; i < 10; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }

        async Task Teardown()
        {
            // Clearing the fields afterwards means the next case never sees a screen that has
            // already been closed.
            if (_mapScreen != null) await Close(_mapScreen);
            _mapScreen = null!; _mapView = null!;
        }
    }

    /// <summary>Средние микросекунды на кадр за <see cref="Frames"/> кадров; худший кадр копится в
    /// <see cref="_notes"/> под именем случая.</summary>
    private async Task<double> FrameMean(string name, Action<int>? perFrame)
    {
        // Waiting one frame first puts start on a frame boundary, so each interval measures one
        // full frame.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        long start = Stopwatch.GetTimestamp(), last = start;
        double worst = 0;
        for (int i = 0; i < Frames; i++)
        {
            // The per-frame action runs before the frame is awaited, so its cost falls inside that
            // frame's interval.
            perFrame?.Invoke(i);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            long now = Stopwatch.GetTimestamp();
            worst = Math.Max(worst, Stopwatch.GetElapsedTime(last, now).TotalMicroseconds);
            last = now;
        }
        // The worst frame is kept across every call for this name, warmup included. If an earlier
        // call saw 9000 us and this one 7000 us, the note shows 9000.
        _notes[name + " worst_frame_us"] = $"{Math.Max(worst, _worst.GetValueOrDefault(name)):F0}";
        _worst[name] = Math.Max(worst, _worst.GetValueOrDefault(name));
        // Mean time from start to the last frame. For example, 64000 us over 64 frames gives 1000
        // us per frame.
        return Stopwatch.GetElapsedTime(start, last).TotalMicroseconds / Frames;
    }

    /// <summary>Ход компьютера на карте в дереве сцены, без анимации.</summary>
    private async Task<double> AiTurnOnView(string t48)
    {
        GameSession s = SaveSession(t48);
        MapView view = new() { Standalone = false, Name = "BenchAiView" };
        AddChild(view);
        view.Show(s, "bench", ViewerOf(s));
        // Animation is off and the speed is high, so the measured time is mostly the turn's logic
        // plus frame waits.
        view.AiAnimate = false;
        view.AiSpeed = 1000;
        for (int i = 0; i < GroundTimeoutFrames && !view.GroundReady; i++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        TaskCompletionSource done = new();
        // Subscribing before EndTurn means a turn that finishes synchronously is still caught.
        // TrySetResult ignores repeat firings.
        view.AiTurnFinished += () => done.TrySetResult();
        ulong frame0 = Engine.GetProcessFrames();
        long t0 = Stopwatch.GetTimestamp();
        view.EndTurn();
        await done.Task;
        double us = Stopwatch.GetElapsedTime(t0).TotalMicroseconds;
        // Notes how many process frames the turn spanned, and the map's Turn value.
        _notes["ai_turn_view_t48"] = $"frames={Engine.GetProcessFrames() - frame0} day={s.Map.Turn}";
        // One more frame passes before Close.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await Close(view);
        return us;
    }

    /// <summary>Ход компьютера без дерева сцены: только логика партии.</summary>
    private static Task<double> AiTurnLogic(string t48)
    {
        GameSession s = SaveSession(t48);
        long t0 = Stopwatch.GetTimestamp();
        // No nodes are involved here: the whole turn runs synchronously, so Task.FromResult only
        // wraps the time.
        s.EndTurn();
        return Task.FromResult(Stopwatch.GetElapsedTime(t0).TotalMicroseconds);
    }

    /// <summary>Ход компьютера на сохранённой партии (`D2_BENCH_SAVE`) с анимацией: время хода, худший кадр
    /// и паузы сборщика мусора.</summary>
    private async Task<double> AiTurnShown(string path)
    {
        GameState state = GameSave.Read(path);
        GameSession session = new(state, GameData.Content.MapArt, GameData.Book);
        MapView view = new() { Standalone = false, Name = "BenchAiShown" };
        AddChild(view);
        // The viewer is the save's first listed human, which can be null if the list is empty.
        view.Show(session, "bench", state.Info.Humans.FirstOrDefault());
        view.AiAnimate = true;
        view.AiSpeed = D2.Data.Map.MapSettings.SpeedFactor(ShownOpponentSpeed);
        for (int i = 0; i < GroundTimeoutFrames && !view.GroundReady; i++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        bool finished = false;
        // A flag is polled each frame here instead of a TaskCompletionSource, because the loop
        // must also time every frame.
        view.AiTurnFinished += () => finished = true;
        double worst = 0;
        TimeSpan pause0 = GC.GetTotalPauseDuration();
        // Baselines for the GC pause time and the collection counts of generations 0, 1 and 2, so
        // the note reports only this sample's share.
        int g0 = GC.CollectionCount(0), g1 = GC.CollectionCount(1), g2 = GC.CollectionCount(2);
        long t0 = Stopwatch.GetTimestamp(), last = t0;
        view.EndTurn();
        while (!finished)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            long now = Stopwatch.GetTimestamp();
            worst = Math.Max(worst, Stopwatch.GetElapsedTime(last, now).TotalMicroseconds);
            last = now;
        }
        double us = Stopwatch.GetElapsedTime(t0).TotalMicroseconds;
        _worst["ai_turn_shown_save"] = Math.Max(worst, _worst.GetValueOrDefault("ai_turn_shown_save"));
        // The worst frame is kept across all samples. The GC pause and counts cover only this last
        // sample.
        _notes["ai_turn_shown_save"] = $"day={state.Looks.Map.Turn} worst_frame_us={_worst["ai_turn_shown_save"]:F0} "
            + $"last_gc_pause_ms={(GC.GetTotalPauseDuration() - pause0).TotalMilliseconds:F0} "
            + $"last_gc={GC.CollectionCount(0) - g0}/{GC.CollectionCount(1) - g1}/{GC.CollectionCount(2) - g2}";
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await Close(view);
        return us;
    }

    /// <summary>Сборка кусков земли, покрывающих окно 1024×640 вокруг центра карты.</summary>
    private Task<double> ComposeView(string t48)
    {
        D2.Rules.Map.MapState map = MapLooksLoader.Load(t48).Map;
        _groundArt ??= new(GameData.Content.Gfx, GameData.GfxRoot);
        // A new GroundChunks is built for each sample, so chunks are never reused from earlier
        // samples; only _groundArt is shared.
        GroundChunks chunks = new(new GroundComposer(MapSource.GroundCells(map), map.MapSeed, _groundArt), 256, 96);
        (int ox, int oy) = GroundGeometry.CellOrigin(map.Size / 2, map.Size / 2);
        // The window is centred on the origin of the middle cell: 512 to the left and 320 above,
        // spanning 1024×640.
        List<(int x, int y)> cells = chunks.Covering(ox - 512, oy - 320, 1024, 640).ToList();
        long t0 = Stopwatch.GetTimestamp(), bytes = 0;
        // Only the Get calls are timed. Loading the map and computing Covering happen before t0.
        foreach (var c in cells) bytes += chunks.Get(c).Pixels.Length;
        double us = Stopwatch.GetElapsedTime(t0).TotalMicroseconds;
        _notes["ground_compose_view_t48"] = $"chunks={cells.Count} bytes={bytes}";
        return Task.FromResult(us);
    }

    /// <summary>Бой на сцене: открытие, холодное открытие, кадры в покое и при проигрывании, автозавершение.</summary>
    private IEnumerable<SceneCase> BattleCases()
    {
        string journal = Path.Combine(_corpus, "sample", "one_battle.jsonl");
        // Rules are loaded once, when Cases enumerates this iterator, and are shared by every
        // screen.
        D2.Rules.Battle.GameRules rules = RulesLoader.Load(GameData.RulesDir);
        yield return new SceneCase("battle_open", OpenBattle);
        yield return new SceneCase("battle_open_cold", () => Cold(OpenBattleCold));
        yield return new SceneCase("battle_frame_idle", () => FrameMean("battle_frame_idle", null), IdleSetup, Teardown);
        yield return new SceneCase("battle_frame_playback", () => FrameMean("battle_frame_playback", null), PlaybackSetup, Teardown);
        yield return new SceneCase("battle_autofinish_screen", AutoFinishScreen);

        D2.Rules.Battle.BattleState Prepare()
        {
            // Uses the first battle in the journal that has an End. A load failure throws with the
            // loader's message.
            var battle = CorpusReader.Battles(journal).First(b => b.End != null);
            if (!CorpusBattleLoader.TryLoad(battle, rules, out var state, out var error))
                throw new InvalidDataException(error);
            return state;
        }

        // Each screen gets a freshly loaded battle state, because Prepare runs on every call.
        BattleScreen NewScreen() => new() { Prepared = Prepare(), Rules = rules, Name = "BenchBattle" };

        async Task<double> OpenBattle()
        {
            BattleScreen battle = NewScreen();
            long t0 = Stopwatch.GetTimestamp();
            AddChild(battle);
            // Only AddChild is timed, meaning the screen's synchronous entry into the tree.
            double us = Stopwatch.GetElapsedTime(t0).TotalMicroseconds;
            _notes["battle_open"] = $"nodes={(int)Performance.GetMonitor(Performance.Monitor.ObjectNodeCount)}";
            await Close(battle);
            return us;
        }

        async Task<double> OpenBattleCold()
        {
            BattleScreen battle = NewScreen();
            long t0 = Stopwatch.GetTimestamp();
            AddChild(battle);
            double us = Stopwatch.GetElapsedTime(t0).TotalMicroseconds;
            // Records texture memory and GfxTextures.Bytes after a cold open.
            _notes["battle_open_cold"] = $"texture_mem={Performance.GetMonitor(Performance.Monitor.RenderTextureMemUsed)} gfx_bytes={GfxTextures.Bytes}";
            await Close(battle);
            return us;
        }

        async Task IdleSetup()
        {
            _battle = NewScreen();
            AddChild(_battle);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }

        async Task PlaybackSetup()
        {
            _battle = NewScreen();
            AddChild(_battle);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            _battle.Session.Auto = true;
            // Automatic play is switched on and started before sampling, so FrameMean measures
            // frames while it runs.
            _battle.Continue(200);
        }

        async Task<double> AutoFinishScreen()
        {
            BattleScreen battle = NewScreen();
            AddChild(battle);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // Timing starts after one frame, so entering the tree is not counted in the sample.
            long t0 = Stopwatch.GetTimestamp();
            battle.AutoFinish();
            double us = Stopwatch.GetElapsedTime(t0).TotalMicroseconds;
            await Close(battle);
            return us;
        }

        async Task Teardown()
        {
            if (_battle != null) await Close(_battle);
            _battle = null!;
        }
    }

    /// <summary>Открытие экрана интерфейса по имени диалога.</summary>
    private async Task<double> OpenUi(string screen)
    {
        UiScreenView view = new() { Hosted = screen, Name = screen };
        long t0 = Stopwatch.GetTimestamp();
        AddChild(view);
        double us = Stopwatch.GetElapsedTime(t0).TotalMicroseconds;
        // Counts the screen node itself plus all of its descendants.
        _notes["ui_open_" + screen] = $"nodes_in_screen={CountNodes(view)}";
        await Close(view);
        return us;
    }

    /// <summary>
    /// Recursive count: 1 for the node, plus the counts of each child.
    /// </summary>
    private static int CountNodes(Node node) => 1 + node.GetChildren().Sum(CountNodes);

    /// <summary>Разогрев, затем серия замеров со сборкой мусора перед каждым; строка со сводкой в журнал.</summary>
    private async Task<Array> Run(SceneCase one)
    {
        // Setup runs outside the try, so Teardown runs only once Setup has completed.
        if (one.Setup != null) await one.Setup();
        try
        {
            for (int i = 0; i < Warmup; i++)
                await one.Sample();
            List<long> samples = new();
            for (int i = 0; i < Runs; i++)
            {
                // Garbage left by earlier samples is collected before the timer starts rather than
                // during a sample.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                // Rounded to whole microseconds.
                samples.Add((long)Math.Round(await one.Sample()));
            }
            samples.Sort();
            // For 15 samples: median at index 7, IQR from index 3 to index 11.
            long median = samples[samples.Count / 2];
            GD.Print($"{one.Name,-26} median {median,10} us | min {samples[0],10} | max {samples[^1],10} | "
                + $"IQR {samples[samples.Count / 4]}-{samples[3 * samples.Count / 4]}");
            Array result = new();
            // The saved result is the sorted list of samples, warmup excluded.
            foreach (long sample in samples) result.Add(sample);
            return result;
        }
        finally
        {
            if (one.Teardown != null) await one.Teardown();
        }
    }

    /// <summary>Один случай по кругу заданное число секунд — для внешнего профилировщика.</summary>
    private async Task Loop(SceneCase one, string[] args)
    {
        // --seconds defaults to 30 and is parsed with the invariant culture; text that is not a
        // number throws.
        double seconds = double.Parse(Arg(args, "--seconds=") ?? "30", CultureInfo.InvariantCulture);
        // The process id is printed so an external profiler can attach to it.
        GD.Print($"loop {one.Name} pid={OS.GetProcessId()}");
        if (one.Setup != null) await one.Setup();
        DateTime until = DateTime.UtcNow.AddSeconds(seconds);
        int n = 0;
        // The deadline is checked only between samples, so the last sample can run past it.
        while (DateTime.UtcNow < until)
        {
            await one.Sample();
            n++;
        }
        // Teardown here is not in a finally block, so it runs only if every sample completed.
        if (one.Teardown != null) await one.Teardown();
        GD.Print($"loop done runs={n}");
    }

    private static void Save(string path, string header, Dictionary results)
    {
        // A relative path is resolved against the project directory, and missing folders are
        // created.
        string full = Path.IsPathRooted(path) ? path : Path.GetFullPath(Path.Combine(ProjectSettings.GlobalizePath("res://"), path));
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // "iterations" is always written as 1.
        Dictionary doc = new() { ["header"] = header, ["iterations"] = 1, ["results"] = results };
        File.WriteAllText(full, Json.Stringify(doc, "\t"));
        GD.Print("saved " + full);
    }

    private static string? Arg(string[] args, string prefix) =>
        args.FirstOrDefault(a => a.StartsWith(prefix, StringComparison.Ordinal)) is { } arg ? arg.Substring(prefix.Length) : null;
}
