// Stand-in for the Godot engine's executable (the main loop), for the project run from source as
// `godot --path 003_D2Godot` would run it:
//   dotnet run --project stubs/GodotHost -- [--scene NAME | res://…/NAME.tscn] [--resolution WxH]
//       [--quit-after N] [--path DIR] [-- USER ARGS]
// It creates the SceneTree and its root Window, adds the GameData autoload, then the main scene's
// root node — scenes are not written: a scene path stands for the D2.Godot node class named like
// its file (default UiFlowView, the main scene) — and pumps frames until SceneTree.Quit(code),
// exiting with that code. res:// is the 003_D2Godot folder (--path, else found upwards from the
// program and the working folder); user:// is $GODOT_USER_DIR, else the engine's app_userdata
// folder under the user's data folder; OS.GetCmdlineUserArgs() is what follows the second "--".
using System.Globalization;
using System.Reflection;
using Godot;

namespace GodotHost;

public static class Program
{
    private const string MainScene = "UiFlowView";
    private const string Autoload = "GameData";

    public static int Main(string[] args) => Run(args);

    /// <summary>Runs the engine in this process; GD.Print/PrintErr go to <paramref name="output"/>/<paramref name="error"/> (the console if null).</summary>
    public static int Run(string[] args, TextWriter? output = null, TextWriter? error = null)
    {
        ArgumentNullException.ThrowIfNull(args);
        int split = Array.IndexOf(args, "--");
        var engine = split < 0 ? args : args[..split];
        EngineHost.UserArgs = split < 0 ? Array.Empty<string>() : args[(split + 1)..];
        EngineHost.SetOutput(output, error);
        var err = error ?? Console.Error;
        var previous = SynchronizationContext.Current;
        try
        {
            string scene = MainScene;
            var size = new Vector2I(800, 600);
            long quitAfter = 0;
            string? path = null;
            for (int i = 0; i < engine.Length; i++)
            {
                string a = engine[i];
                string Next() => i + 1 < engine.Length ? engine[++i] : throw new ArgumentException($"Missing value after {a}.");
                switch (a)
                {
                    case "--scene": scene = SceneName(Next()); break;
                    case "--path": path = Next(); break;
                    case "--resolution":
                        var wh = Next().Split('x');
                        size = new Vector2I(int.Parse(wh[0], CultureInfo.InvariantCulture), int.Parse(wh[1], CultureInfo.InvariantCulture));
                        break;
                    case "--quit-after": quitAfter = long.Parse(Next(), CultureInfo.InvariantCulture); break;
                    case "--headless": break;
                    default:
                        if (a.EndsWith(".tscn", StringComparison.OrdinalIgnoreCase) || a.EndsWith(".scn", StringComparison.OrdinalIgnoreCase))
                            scene = SceneName(a);
                        else
                            throw new ArgumentException($"Unknown engine argument {a}.");
                        break;
                }
            }
            EngineHost.ResourcePath = path ?? EngineHost.FindProjectDir()
                ?? throw new DirectoryNotFoundException("No 003_D2Godot folder (D2.Godot.csproj) above the program or the working folder; give --path.");
            EngineHost.UserDataPath = EngineHost.DefaultUserDataPath();
            LoadProjectAssembly();

            var tree = EngineHost.CreateTree(size);
            if (EngineHost.FindNodeType(Autoload) is { } autoload)
            {
                var node = (Node)Activator.CreateInstance(autoload)!;
                node.Name = Autoload;
                tree.Root.AddChild(node);
            }
            else GD.PrintErr($"ERROR: autoload {Autoload}: no such node class in D2.Godot.");
            if (EngineHost.FindNodeType(scene) is not { } type)
            {
                GD.PrintErr($"ERROR: Failed loading scene: no node class {scene} in D2.Godot.");
                EngineHost.Finish(tree);
                return 1;
            }
            var root = (Node)Activator.CreateInstance(type)!;
            root.Name = type.Name;
            tree.Root.AddChild(root);
            for (long frame = 1; EngineHost.Iterate(tree); frame++)
                if (quitAfter > 0 && frame >= quitAfter) break;
            return EngineHost.Finish(tree);
        }
        catch (Exception e) when (e is ArgumentException or FormatException or DirectoryNotFoundException or IndexOutOfRangeException)
        {
            err.WriteLine($"ERROR: {e.Message}");
            return 1;
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
            EngineHost.SetOutput(null, null);
        }
    }

    /// <summary>"res://scenes/dev/GroundTest.tscn" and "GroundTest" both name the node class GroundTest.</summary>
    private static string SceneName(string value) => Path.GetFileNameWithoutExtension(value);

    /// <summary>The project's assembly (D2.Godot), referenced by this program, loaded so its classes can be found.</summary>
    private static void LoadProjectAssembly()
    {
        try { Assembly.Load("D2.Godot"); }
        catch (FileNotFoundException) { }
    }
}
