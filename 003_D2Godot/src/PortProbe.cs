/*
 * Records a long run of the Godot port into a JSON-lines journal. Attach creates at most one
 * probe, which opens the journal under a probe directory, writes a start header, and routes engine
 * log output and unhandled .NET exceptions into it. Once in the tree, each frame feeds frame
 * summaries, slow-frame entries and periodic heartbeats, while input logs keys and clicks, and F9
 * writes a mark with a screenshot and, when a session is known, a save. Scene-tree add and remove
 * events keep lists of screen nodes and map views; the topmost visible screen labels most entries.
 * The newest map view's session is checked every second. Static members reach the probe through
 * the single instance and yield nothing when it is absent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using D2.Data.Diagnostics;
using D2.Data.Play;
using D2.Data.Ui;
using Godot;
using DictionaryExtensions = System.Collections.Generic.CollectionExtensions;

namespace D2.Godot;

/// <summary>
/// Долгий прогон порта пишется в журнал сам.
/// F9 метит момент и снимком, и сохранением, чтобы дома взять отрезок живьём.
/// </summary>
public partial class PortProbe : Node
{
    /// <summary>Кадр дольше этого попадает в журнал как медленный.</summary>
    public const double SlowFrameMs = 250;
    /// <summary>Раз в 30 с: жив ли процесс и сколько жрёт память.</summary>
    public const double HeartbeatSeconds = 30;
    /// <summary>Раз в 10 с — сводка по кадрам.</summary>
    public const double FramesSeconds = 10;

    /// <summary>
    /// D2_PORT_PROBE=0 выключает пробу, D2_PORT_PROBE=1 включает её и без экрана;
    /// иначе она работает везде, кроме headless.
    /// </summary>
    static bool Enabled()
    {
        // "0" is checked first, so it switches the probe off even with a display. Any value other
        // than "0" or "1" acts like an unset variable: a headless run then gives false, while a
        // run with a display gives true.
        var flag = System.Environment.GetEnvironmentVariable("D2_PORT_PROBE");
        if (flag == "0") return false;
        return flag == "1" || DisplayServer.GetName() != "headless";
    }

    /// <summary>
    /// Set by Attach and cleared in _ExitTree; every static accessor reads through it, so they give
    /// null or "-" while no probe is attached.
    /// </summary>
    static PortProbe? _instance;

    PortJournal? _journal;
    AvTrace? _av;

    public static PortJournal? Journal => _instance?._journal;
    public static AvTrace? Av => _instance?._av;
    public static string Top => _instance?.TopScreen() ?? "-";
    /// <summary>
    /// For a UiScreenView whose Logic is set, this reports the logic's type name; otherwise it
    /// reports the node's own type, or null when no visible screen is registered.
    /// </summary>
    public static string? TopClass => _instance?.TopNode() is Node n ? n is UiScreenView v ? v.Logic?.GetType().Name ?? n.GetType().Name : n.GetType().Name : null;

    /// <summary>
    /// Пульт подключается к плееру сам, за одну строку в точке звонка.
    /// -1 кадров — видео нет в справочнике.
    /// </summary>
    public static void Video(VideoStreamPlayer player, string name)
    {
        ArgumentNullException.ThrowIfNull(player);
        // Returns quietly when no probe is attached, so call sites need no check of their own.
        var av = Av;
        if (av is null) return;
        var video = DictionaryExtensions.GetValueOrDefault(GameData.Content.VideosByName, name);
        // A name missing from VideosByName gives frames -1 and fps 0, which makes the close entry
        // report 0 frames through.
        long frames = video?.Frames ?? -1; double fps = video?.Fps ?? 0;
        av.Video("open", name, frames, fps, 0, 0);
        ulong start = Time.GetTicksMsec(); bool closed = false;
        void Close()
        {
            if (closed) return; // конец потока и уход с экрана могут встретиться оба
            closed = true;
            long ms = (long)(Time.GetTicksMsec() - start);
            // сколько кадров должно было пройти за это время
            long thru = fps > 0 ? Math.Min(frames, (long)Math.Round(ms * fps / 1000.0)) : 0;
            // Reads Av again instead of the captured one, so nothing is written if the probe has
            // left the tree by the time the video closes.
            PortProbe.Av?.Video("close", name, frames, fps, thru, ms);
        }
        // Both events lead to Close; the closed flag lets only the first one write.
        player.Finished += Close;
        player.TreeExiting += Close;
    }

    /// <summary>Подвешивает пробу к host один раз, если она включена.</summary>
    public static void Attach(Node host)
    {
        // A second call, or a call with the probe disabled, does nothing, so the static accessors
        // stay null in that case.
        if (_instance != null || !Enabled()) return;
        var p = new PortProbe { Name = "PortProbe" };
        _instance = p;
        // Start runs before AddChild, so the journal exists before _Ready and _Process run; those
        // methods return early while it is null.
        p.Start();
        host.AddChild(p);
    }

    string _dir = "";

    // — состояние —
    int _marks;
    double _beat;
    /// <summary>
    /// Zero means no frame has been seen yet, so the first frame counts as 0 ms.
    /// </summary>
    ulong _frameAt;
    /// <summary>
    /// Counters for the current summary window: frame count, longest frame in ms and elapsed
    /// seconds, reset every FramesSeconds.
    /// </summary>
    long _frames; double _framesMax; double _framesFor;
    /// <summary>
    /// Sessions are compared by reference, so each session object gets one watcher regardless of
    /// any Equals override.
    /// </summary>
    readonly HashSet<GameSession> _watched = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Kept in order of addition; TopNode scans from the end, so the most recently added visible
    /// screen counts as top.
    /// </summary>
    readonly List<Node> _screens = new();
    readonly List<MapView> _views = new();
    GameSession? _current;
    // — пометка F9 —
    CanvasLayer? _toastLayer;
    Label? _toast;
    double _toastLeft;
    double _sessionCheck;

    void Start()
    {
        string? given = System.Environment.GetEnvironmentVariable("D2_PORT_PROBE_DIR");
        _dir = given is { Length: > 0 } ? given : ProjectSettings.GlobalizePath("user://probe");
        Directory.CreateDirectory(_dir);
        _journal = new PortJournal(Path.Combine(_dir, "port-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".jsonl"));
        _av = new AvTrace(_journal);
        _journal.Write("start", new Dictionary<string, object?>
        {
            ["when"] = DateTime.Now.ToString("s", CultureInfo.InvariantCulture),
            ["commit"] = Commit(),
            ["godot"] = Engine.GetVersionInfo()["string"].AsString(),
            ["os"] = OS.GetName(),
            ["display"] = DisplayServer.GetName(),
            ["args"] = OS.GetCmdlineUserArgs(),
            ["screen"] = new[] { DisplayServer.ScreenGetSize().X, DisplayServer.ScreenGetSize().Y },
            ["adapter"] = RenderingServer.GetVideoAdapterName(),
            ["journal"] = _journal.Path,
            ["schema"] = "7.6",
        });
        // Engine messages and errors reach the journal through ProbeLogger.
        OS.AddLogger(new ProbeLogger(_journal));
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            _journal?.Error("unhandled", e.ExceptionObject?.ToString() ?? "?", Where(e.ExceptionObject as Exception));
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
            _journal?.Error("task", e.Exception.ToString(), Where(e.Exception));
        // заметно: журнал портового прогона (всегда свежий) и снимки F9
        GD.Print("probe journal=" + _journal.Path.Replace(' ', '_') + " F9=пометка");
    }

    public override void _Ready()
    {
        // Always keeps frames and input logged while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        GetTree().NodeAdded += OnNodeAdded;
        GetTree().NodeRemoved += OnNodeRemoved;
        // Layer 128 draws the F9 notice above canvas layers with lower numbers.
        _toastLayer = new CanvasLayer { Layer = 128 };
        _toast = new Label { Position = new Vector2(16f, 16f), Visible = false, Modulate = new Color(1f, 1f, .6f) };
        _toast.AddThemeFontSizeOverride("font_size", 20);
        _toast.AddThemeColorOverride("font_outline_color", Colors.Black);
        _toast.AddThemeConstantOverride("outline_size", 6);
        _toastLayer.AddChild(_toast);
        AddChild(_toastLayer);
    }

    public override void _Process(double delta)
    {
        if (_journal is null) return;
        ulong now = Time.GetTicksUsec();
        // Frame time comes from microsecond ticks between calls, not from delta. Example: a 300000
        // µs gap gives 300 ms, which is above 250 and yields a slow_frame entry.
        double ms = _frameAt == 0 ? 0 : (now - _frameAt) / 1000.0;
        _frameAt = now; _frames++;
        _framesMax = Math.Max(_framesMax, ms);
        // Once accumulated delta reaches 10 s, the frame count, window length in ms, longest frame
        // and top screen are written, and the window restarts from zero.
        if ((_framesFor += delta) >= FramesSeconds) { _av?.Frames(_frames, (long)Math.Round(_framesFor * 1000), (long)Math.Round(_framesMax), TopScreen()); _frames = 0; _framesMax = 0; _framesFor = 0; }
        if (ms > SlowFrameMs)
            _journal.Write("slow_frame", new Dictionary<string, object?> { ["ms"] = Math.Round(ms), ["screen"] = TopScreen() });
        if ((_beat += delta) >= HeartbeatSeconds)
        {
            // Reset to zero rather than reduced by 30, so any overshoot past the interval is
            // dropped.
            _beat = 0;
            _journal.Write("heartbeat", new Dictionary<string, object?>
            {
                ["fps"] = Engine.GetFramesPerSecond(),
                ["memory_mb"] = Math.Round(OS.GetStaticMemoryUsage() / 1048576.0, 1),
                ["objects"] = Performance.GetMonitor(Performance.Monitor.ObjectCount),
                ["nodes"] = Performance.GetMonitor(Performance.Monitor.ObjectNodeCount),
                ["screen"] = TopScreen(),
                ["day"] = _current?.Map.Turn,
            });
        }
        WatchSession(delta);
        // Hides the notice once the 3 seconds set by Mark have run down.
        if (_toast?.Visible == true && (_toastLeft -= delta) <= 0) _toast.Visible = false;
    }

    public override void _Input(InputEvent e)
    {
        if (_journal is null) return;
        // Only fresh presses are logged; key-repeat echoes are skipped. F9 is written as a key
        // entry before its mark.
        if (e is InputEventKey k && k.Pressed && !k.Echo)
        {
            _journal.Write("key", new Dictionary<string, object?> { ["key"] = OS.GetKeycodeString(k.Keycode), ["mods"] = k.GetModifiersMask().ToString(), ["screen"] = TopScreen() });
            if (k.Keycode == Key.F9) Mark(); // F9 — под руку, на любом экране
        }
        else if (e is InputEventMouseButton b && b.Pressed && b.ButtonIndex is MouseButton.Left or MouseButton.Right or MouseButton.Middle)
            _journal.Write("click", new Dictionary<string, object?> { ["button"] = b.ButtonIndex.ToString(), ["at"] = new[] { (int)b.Position.X, (int)b.Position.Y }, ["double"] = b.DoubleClick, ["screen"] = TopScreen() });
    }

    /// <summary>Штатный выход: WM_CLOSE (запрос закрытия окна); падение — отдельной пометкой.</summary>
    public override void _Notification(int what)
    {
        // A close request writes "closed" and returns; a crash writes "crash". _ExitTree also
        // calls Close with "exit".
        if (what == NotificationWMCloseRequest) { _journal?.Close("closed"); return; }
        if (what == NotificationCrash) _journal?.Close("crash");
    }

    public override void _ExitTree()
    {
        _journal?.Close("exit");
        // Проба ушла с деревом: следующий запуск в том же процессе подвешивает свою.
        if (_instance == this) _instance = null;
    }

    void Mark()
    {
        if (_journal is null) return;
        // Mark numbers start at 1 for each probe and increase by one per F9.
        int n = ++_marks;
        // Example: journal port-X.jsonl gives port-X-mark3.png for the third mark.
        string shot = Path.Combine(_dir, $"{Path.GetFileNameWithoutExtension(_journal.Path)}-mark{n}.png");
        string? save = null;
        try { GetViewport().GetTexture().GetImage().SavePng(shot); }
        catch (Exception ex) { shot = "снимок не записан: " + ex.Message; }
        // A save is attempted only once WatchSession has found a session.
        if (_current is { } s)
        {
            save = Path.ChangeExtension(shot, ".d2save");
            try { GameSave.Write(save, s.State, $"пометка {n}"); }
            catch (Exception ex) { save = "сохранение не записано: " + ex.Message; }
        }
        _journal.Write("mark", new Dictionary<string, object?> { ["n"] = n, ["shot"] = shot, ["save"] = save, ["screen"] = TopScreen(), ["day"] = _current?.Map.Turn });
        if (_toast is not null) { _toast.Text = $"Пометка {n} записана (F9) — {Path.GetFileName(_journal.Path)}"; _toast.Visible = true; _toastLeft = 3; }
    }

    void OnNodeAdded(Node node)
    {
        if (_journal is null) return;
        // Map views are tracked even though they are not screens, so WatchSession can read their
        // sessions.
        if (node is MapView mv) _views.Add(mv);
        var name = ScreenName(node);
        if (name is null) return;
        _screens.Add(node);
        // The name is recomputed after a deferred call, once the node has had a chance to set up;
        // the name seen when the node was added is used if that gives null.
        Callable.From(() => _journal?.Write("screen", new Dictionary<string, object?> { ["action"] = "open", ["name"] = ScreenName(node) ?? name, ["class"] = node.GetType().Name })).CallDeferred();
    }

    void OnNodeRemoved(Node node)
    {
        // Only nodes registered as screens produce close entries; any other removal is ignored.
        if (_journal is null || !_screens.Remove(node)) return;
        _journal.Write("screen", new Dictionary<string, object?> { ["action"] = "close", ["name"] = ScreenName(node), ["class"] = node.GetType().Name });
    }

    static string? ScreenName(Node node) => node switch
    {
        UiScreenView v => v.Hosted ?? nameof(UiScreenView),
        MapScreen => nameof(MapScreen),
        BattleScreen => nameof(BattleScreen),
        UiFlowView => nameof(UiFlowView),
        _ => null,
    };

    string TopScreen() => TopNode() is { } t ? ScreenName(t) ?? "-" : "-";
    Node? TopNode()
    {
        // Freed, hidden and non-CanvasItem nodes are skipped, so a screen that is not a CanvasItem
        // never counts as top.
        for (int i = _screens.Count - 1; i >= 0; i--)
            if (IsInstanceValid(_screens[i]) && _screens[i] is CanvasItem vis && vis.Visible && ScreenName(_screens[i]) is not null)
                return _screens[i];
        return null;
    }

    /// <summary>Каждую секунду: зашли в другую партию — пишем в журнал новую шапку.</summary>
    void WatchSession(double delta)
    {
        // Limits the check to about once a second of accumulated delta.
        if ((_sessionCheck += delta) < 1) return;
        _sessionCheck = 0;
        // Freed views are dropped first, so the newest one left is alive.
        _views.RemoveAll(v => !IsInstanceValid(v));
        GameSession? s;
        try { s = _views.Count > 0 ? _views[^1].Session : null; }
        catch (NullReferenceException) { return; } // карта ещё не собрана или уже разобрана
        if (s is null || s == _current) return;
        _current = s;
        PortJournalWatcher? w = null;
        // Add succeeds only the first time a session is seen; returning to an earlier session
        // rewrites the header but attaches no second watcher.
        if (_watched.Add(s))
        {
            w = new PortJournalWatcher(_journal!, s, true);
            s.Watch(w); s.AiTrace = w; // решения ИИ — не только итоги хода
        }
        _journal!.Write("session", new Dictionary<string, object?> { ["scenario"] = s.State.Info.ScenarioId, ["day"] = s.Map.Turn, ["humans"] = s.State.Info.Humans, ["viewer"] = _views[^1].Viewer });
        // Attached is called only for a newly created watcher, and only while that view is not
        // running the AI.
        if (!_views[^1].AiRunning) w?.Attached(s.ActiveHuman);
    }

    /// <summary>Короткий хеш из .git без запуска git: HEAD → ссылка → хеш.</summary>
    static string Commit()
    {
        // IO, access and argument errors all yield "?" instead of failing the start header.
        try
        {
            var git = GameData.FromRoot(".git");
            var head = File.ReadAllText(Path.Combine(git, "HEAD")).Trim();
            // A HEAD without "ref: " holds the hash itself, cut to at most 8 characters.
            if (!head.StartsWith("ref: ", StringComparison.Ordinal)) return head[..Math.Min(8, head.Length)];
            var refPath = Path.Combine(git, head[5..]);
            // When the ref file is absent, the ref name after "ref: " is returned in place of a
            // hash.
            return File.Exists(refPath) ? File.ReadAllText(refPath).Trim()[..8] : head[5..];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return "?"; }
    }

    /// <summary>
    /// Picks the first stack line that mentions "disciples-godot", ignoring case, and trims it;
    /// null when there is no such line or no stack.
    /// </summary>
    static string? Where(Exception? e) => e?.StackTrace?.Split('\n').FirstOrDefault(l => l.Contains("disciples-godot", StringComparison.OrdinalIgnoreCase))?.Trim();

    /// <summary>Тексты движка в журнал.</summary>
    sealed partial class ProbeLogger : Logger
    {
        readonly PortJournal _journal;
        public ProbeLogger(PortJournal journal) => _journal = journal;
        /// <summary>
        /// Plain engine messages are passed on with their error flag.
        /// </summary>
        public override void _LogMessage(string message, bool error) => _journal.Message(message, error);
        public override void _LogError(string function, string file, int line, string code, string rationale,
            bool editorNotify, int errorType, global::Godot.Collections.Array<ScriptBacktrace> scriptBacktraces)
        {
            // Maps the engine error type to a kind; any value not listed is logged as "error".
            string kind = errorType switch { (int)ErrorType.Warning => "warning", (int)ErrorType.Script => "script", (int)ErrorType.Shader => "shader", _ => "error" };
            // Gives "code: rationale", or the code alone when the rationale is empty.
            string first = rationale.Length > 0 ? code + ": " + rationale : code;
            string stack = string.Join("\n", scriptBacktraces.Select(b => b.Format()));
            // The location is the first line in the message or script stack that mentions the
            // project and not ".godot"; without one, file:line and function are used.
            string? where = (first + "\n" + stack).Split('\n').FirstOrDefault(l => l.Contains("disciples-godot", StringComparison.OrdinalIgnoreCase) && !l.Contains(".godot", StringComparison.Ordinal))?.Trim();
            // An empty script stack is passed as null.
            _journal.Error(kind, first, where ?? $"{file}:{line} {function}", stack.Length > 0 ? stack : null);
        }
    }
}
