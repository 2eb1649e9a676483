// Stand-in for the Godot engine's C# API (GodotSharp 4.5), written from the calls 003_D2Godot makes:
// OS, Engine, ProjectSettings (res:// and user://), DirAccess, Time, Performance, DisplayServer
// ("headless"), RenderingServer, ResourceLoader / PackedScene (a scene path stands for the node
// class of its file name), and EngineHost, the hooks the engine executable (stubs/GodotHost) uses.
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Godot;

public static class OS
{
    private static readonly List<Logger> LoggerList = new();

    internal static Logger[] Loggers
    {
        get { lock (LoggerList) return LoggerList.ToArray(); }
    }

    public static int LowProcessorUsageModeSleepUsec { get; set; } = 6900;

    /// <summary>The arguments after "--" on the engine's command line.</summary>
    public static string[] GetCmdlineUserArgs() => (string[])EngineHost.UserArgs.Clone();

    /// <summary>The project runs from source as in the editor, on a desktop platform.</summary>
    public static bool HasFeature(string tagName) => tagName switch
    {
        "editor" or "debug" or "pc" or "dotnet" => true,
        "64" => Environment.Is64BitProcess,
        "linux" => OperatingSystem.IsLinux(),
        "windows" => OperatingSystem.IsWindows(),
        "macos" => OperatingSystem.IsMacOS(),
        "x86_64" => RuntimeInformation.ProcessArchitecture == Architecture.X64,
        "arm64" => RuntimeInformation.ProcessArchitecture == Architecture.Arm64,
        _ => false,
    };

    public static string GetExecutablePath() => Environment.ProcessPath ?? "";
    public static string GetEnvironment(string variable) => Environment.GetEnvironmentVariable(variable) ?? "";
    public static string GetName() => OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "Linux";
    public static int GetProcessId() => Environment.ProcessId;
    public static bool IsDebugBuild() => true;
    public static ulong GetStaticMemoryUsage() => (ulong)GC.GetTotalMemory(false);

    public static string GetKeycodeString(Key code) => code switch
    {
        Key.KpEnter => "Kp Enter",
        Key.Pageup => "PageUp",
        Key.Pagedown => "PageDown",
        Key.Capslock => "CapsLock",
        Key.Numlock => "NumLock",
        Key.Scrolllock => "ScrollLock",
        Key.Sysreq => "SysReq",
        >= Key.Key0 and <= Key.Key9 => ((char)code).ToString(),
        Key.None => "",
        _ => code.ToString(),
    };

    /// <summary>Godot 4.5: the logger receives every message and error printed from now on.</summary>
    public static void AddLogger(Logger logger)
    {
        lock (LoggerList) LoggerList.Add(logger);
    }

    internal static void ClearLoggers()
    {
        lock (LoggerList) LoggerList.Clear();
    }
}

public static class Engine
{
    public static Collections.Dictionary GetVersionInfo() => new()
    {
        ["major"] = 4, ["minor"] = 5, ["patch"] = 0, ["hex"] = 0x040500, ["status"] = "stable", ["build"] = "stand-in",
        ["hash"] = "", ["timestamp"] = 0, ["string"] = "4.5.stable.stand-in",
    };

    /// <summary>The frame pump's rate: it steps a fixed 1/60 s per frame.</summary>
    public static double GetFramesPerSecond() => 1.0 / EngineHost.FrameDelta;

    public static MainLoop GetMainLoop() => SceneTree.Current!;

    public static ulong GetProcessFrames() => (ulong)(SceneTree.Current?.FrameCount ?? 0);
}

public static class ProjectSettings
{
    /// <summary>res:// is the project folder, user:// the user-data folder; other paths are returned as they are.</summary>
    public static string GlobalizePath(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (path.StartsWith("res://", StringComparison.Ordinal))
            return path.Length == 6 ? EngineHost.ResourcePath.TrimEnd('/') + "/" : Path.Combine(EngineHost.ResourcePath, path[6..]);
        if (path.StartsWith("user://", StringComparison.Ordinal))
            return path.Length == 7 ? EngineHost.UserDataPath.TrimEnd('/') + "/" : Path.Combine(EngineHost.UserDataPath, path[7..]);
        return path;
    }
}

public partial class DirAccess : RefCounted
{
    private readonly string _dir;
    private string[] _entries = System.Array.Empty<string>();
    private int _next;
    private bool _currentIsDir;

    private DirAccess(string dir) => _dir = dir;

    public static DirAccess Open(string path)
    {
        string dir = ProjectSettings.GlobalizePath(path);
        return Directory.Exists(dir) ? new DirAccess(dir) : null!;
    }

    public Error ListDirBegin()
    {
        try
        {
            _entries = Directory.EnumerateFileSystemEntries(_dir).Select(Path.GetFileName).OfType<string>()
                .Where(n => !n.StartsWith('.')).Order(StringComparer.Ordinal).ToArray();
            _next = 0;
            return Error.Ok;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Error.FileCantOpen; }
    }

    /// <summary>The next entry's name, "" at the end.</summary>
    public string GetNext()
    {
        if (_next >= _entries.Length) return "";
        string name = _entries[_next++];
        _currentIsDir = Directory.Exists(Path.Combine(_dir, name));
        return name;
    }

    public bool CurrentIsDir() => _currentIsDir;

    public void ListDirEnd()
    {
        _entries = System.Array.Empty<string>();
        _next = 0;
    }
}

public static class Time
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    public static ulong GetTicksMsec() => (ulong)Clock.ElapsedMilliseconds;
    public static ulong GetTicksUsec() => (ulong)(Clock.ElapsedTicks * 1_000_000.0 / Stopwatch.Frequency);
}

public static class Performance
{
    public enum Monitor
    {
        TimeFps = 0,
        ObjectCount = 7,
        ObjectNodeCount = 9,
        RenderTotalDrawCallsInFrame = 13,
        RenderTextureMemUsed = 15,
    }

    /// <summary>From the stand-in's own bookkeeping; nothing is drawn, so no draw calls.</summary>
    public static double GetMonitor(Monitor monitor) => monitor switch
    {
        Monitor.TimeFps => Engine.GetFramesPerSecond(),
        Monitor.ObjectCount => GodotObject.LiveCount,
        Monitor.ObjectNodeCount => SceneTree.Current?.NodesInTree ?? 0,
        Monitor.RenderTextureMemUsed => ImageTexture.MemoryUsed(),
        _ => 0,
    };
}

public static class DisplayServer
{
    public static string GetName() => "headless";
    public static Vector2I ScreenGetSize(int screen = -1) => Vector2I.Zero;
    public static Vector2I MouseGetPosition() => Vector2I.Zero;
}

public static class RenderingServer
{
    private static Color _clear = new(0.3f, 0.3f, 0.3f, 1f);

    public static void SetDefaultClearColor(Color color) => _clear = color;
    public static Color GetDefaultClearColor() => _clear;
    public static string GetVideoAdapterName() => "none";
    public static void ViewportSetMeasureRenderTime(Rid viewport, bool enable) { }
    public static double ViewportGetMeasuredRenderTimeGpu(Rid viewport) => 0;
}

public static class ResourceLoader
{
    public enum CacheMode { Ignore = 0, Reuse = 1, Replace = 2, IgnoreDeep = 3, ReplaceDeep = 4 }

    /// <summary>Scenes only: a .tscn path stands for the node class named like its file.</summary>
    public static T Load<T>(string path, string? typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class
    {
        if (typeof(T) == typeof(PackedScene) && EngineHost.FindNodeType(Path.GetFileNameWithoutExtension(path)) is { } type)
            return (new PackedScene(type) as T)!;
        GD.PushError($"Cannot open file '{path}'.");
        return null!;
    }
}

public partial class PackedScene : Resource
{
    public enum GenEditState { Disabled = 0, Instance = 1, Main = 2, MainInherited = 3 }

    private readonly Type _root;

    internal PackedScene(Type root) => _root = root;

    public Node Instantiate(GenEditState editState = GenEditState.Disabled) => (Node)Activator.CreateInstance(_root)!;
}

/// <summary>
/// Not part of the engine's API: the hooks the stand-in engine executable (stubs/GodotHost) and
/// in-process tests use to set up the paths, run the main loop and find scene classes.
/// </summary>
public static class EngineHost
{
    private static string? _resourcePath;
    private static string? _userDataPath;

    /// <summary>The fixed time step of one frame.</summary>
    public static double FrameDelta { get; set; } = 1.0 / 60.0;

    /// <summary>res://: the 003_D2Godot folder (found upwards from the program and the working folder unless set).</summary>
    public static string ResourcePath
    {
        get => _resourcePath ??= FindProjectDir() ?? Directory.GetCurrentDirectory();
        set => _resourcePath = Path.GetFullPath(value);
    }

    /// <summary>user://: $GODOT_USER_DIR if set, else the engine's app_userdata folder under the user's data folder.</summary>
    public static string UserDataPath
    {
        get => _userDataPath ??= DefaultUserDataPath();
        set => _userDataPath = Path.GetFullPath(value);
    }

    public static string[] UserArgs { get; set; } = System.Array.Empty<string>();

    public static string DefaultUserDataPath()
    {
        string env = Environment.GetEnvironmentVariable("GODOT_USER_DIR") ?? "";
        if (env.Length > 0) return Path.GetFullPath(env);
        return OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Godot", "app_userdata", "D2")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "godot", "app_userdata", "D2");
    }

    /// <summary>The folder holding D2.Godot.csproj: 003_D2Godot beside a parent of the program or working folder.</summary>
    public static string? FindProjectDir()
    {
        foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
            {
                var candidate = Path.Combine(dir.FullName, "003_D2Godot");
                if (File.Exists(Path.Combine(candidate, "D2.Godot.csproj"))) return candidate;
                if (File.Exists(Path.Combine(dir.FullName, "D2.Godot.csproj"))) return dir.FullName;
            }
        return null;
    }

    /// <summary>Where GD.Print and GD.PrintErr write (the console unless set).</summary>
    public static void SetOutput(TextWriter? output, TextWriter? error)
    {
        GD.Out = output ?? Console.Out;
        GD.Err = error ?? Console.Error;
    }

    /// <summary>A node class found by its name among the loaded assemblies (D2.Godot first).</summary>
    public static Type? FindNodeType(string name)
    {
        var types = AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic)
            .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.OfType<Type>().ToArray(); } })
            .Where(t => t.Name == name && typeof(Node).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
            .ToList();
        return types.FirstOrDefault(t => t.Namespace == "D2.Godot") ?? types.FirstOrDefault();
    }

    /// <summary>A new scene tree with its root window; continuations of awaits on this thread run in the frame pump.</summary>
    public static SceneTree CreateTree(Vector2I windowSize)
    {
        SceneTree.Reset();
        Input.Reset();
        AudioServer.Reset();
        OS.ClearLoggers();
        MainThreadContext.Install();
        Directory.CreateDirectory(UserDataPath);
        return new SceneTree(windowSize);
    }

    /// <summary>One frame; false once SceneTree.Quit was called.</summary>
    public static bool Iterate(SceneTree tree) => tree.Iterate(FrameDelta);

    /// <summary>Shuts the tree down (nodes exit and are freed) and returns the exit code given to Quit.</summary>
    public static int Finish(SceneTree tree)
    {
        tree.Finish();
        return tree.ExitCode;
    }
}
