using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using D2.Data;
using D2.Data.Content;
using D2.Data.Game;
using D2.Data.Import;
using D2.Data.Play;
using D2.Data.Ui;

namespace D2.Godot;

/// <summary>
/// Content, game root and mod layers. The document cache lives in <see cref="GameContent"/>;
/// this class is Godot registration, directory chosen at startup, mod layers and the language argument.
/// </summary>
public partial class GameData : Node
{
    static GameContent _content;
    static GameBook _book;
    static IReadOnlyList<ModInfo> _mods = Array.Empty<ModInfo>();
    static string _dataDir = "";
    static string _language;

    /// <summary>Rule summary — json/codec.md § Rule summary: specs, cast, sides, fleet.</summary>
    public static GameBook Book => _book ??= GameBook.Load(RulesDir);
    public static string UiAssetsRoot { get; private set; } = "";
    public static string GfxRoot { get; private set; } = "";
    public static string RulesDir { get; private set; } = "";
    public static string ScenariosDir { get; private set; } = "";
    public static string VideoRoot { get; private set; } = "";
    public static string AssetsRoot { get; private set; } = "";

    /// <summary>The original game folder — <c>data/</c> and <c>assets/</c> in it.</summary>
    public static string GameRoot { get; private set; } = "";
    /// <summary>Data directory of the current game.</summary>
    public static string GameDataDir { get; private set; } = "";

    /// <summary>
    /// Loaded once on first read from the root data folder, the mod layers and the game data
    /// folder, so read it only after _Ready has set them. UseGameRoot drops it.
    /// </summary>
    public static GameContent Content => _content ??= Report(GameContent.Load(_dataDir, _mods, GameDataDir));
    /// <summary>UI language — the value of <c>--lang</c> after <c>--</c>; otherwise Russian, or English for a game folder without Russian UI strings.</summary>
    public static string Language => _language ??= LanguageOf(OS.GetCmdlineUserArgs());
    /// <summary>Names in <see cref="Language"/>; a fallback to Russian is stamped into <see cref="GameCatalog.Language"/>.</summary>
    public static GameCatalog Catalog => Content.CatalogIn(Language);
    public static ScenarioData ReadScenario(string path) => Content.Localized(ScenarioFile.Read(path), Language);
    /// <summary>Layer-resolved UI strings; a missing/partial language falls back by missing keys.</summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, string> Strings(string language)
        => Content.Strings(language);
    public static UiFonts Fonts => Content.Fonts;

    public static string LanguageOf(string[] args)
    {
        System.ArgumentNullException.ThrowIfNull(args);
        var i = System.Array.IndexOf(args, "--lang");
        // Only the first --lang counts. An empty value, or --lang as the last argument, falls
        // through to the folder check.
        if (i >= 0 && i + 1 < args.Length && args[i + 1].Length > 0)
            return args[i + 1];
        // a game folder without Russian UI strings is English; otherwise Russian
        if (GameDataDir.Length > 0 && !File.Exists(Path.Combine(GameDataDir, "ui", UiStrings.FileName("ru"))))
            return "en";
        return "ru";
    }

    public static string FromGame(string relative) => Path.GetFullPath(Path.Combine(GameRoot, relative));

    /// <summary>A folder counts as a game — rules under <c>data/rules/</c>, UI under <c>data/ui/</c>, sprites under <c>data/gfx/</c>.</summary>
    public static bool HasGameData(string root) => File.Exists(Path.Combine(root, "data", "rules", "Gunits.json"))
        && File.Exists(Path.Combine(root, "data", "ui", "screens.json"))
        && File.Exists(Path.Combine(root, "data", "ui", "assets.json"))
        && Directory.Exists(Path.Combine(root, "data", "gfx"));

    /// <summary>Where imported games live — user data.</summary>
    public static string UserGameRoot => ProjectSettings.GlobalizePath("user://game");

    /// <summary>
    /// Game folder: <c>--data-dir</c> after <c>--</c> → <c>D2_DATA_DIR</c> → a game in the root folder
    /// → otherwise the game in user data.
    /// </summary>
    static string ResolveGameRoot(string[] args)
    {
        var i = Array.IndexOf(args, "--data-dir");
        // A relative --data-dir is taken from the project folder, while D2_DATA_DIR below is made
        // absolute against the current directory. A trailing --data-dir with no value is ignored.
        if (i >= 0 && i + 1 < args.Length)
            return FromProject(args[i + 1]);
        var env = System.Environment.GetEnvironmentVariable("D2_DATA_DIR");
        if (env is { Length: > 0 })
            return Path.GetFullPath(env);
        // The user folder is returned without checking that it holds a game.
        if (!HasGameData(Root))
            return UserGameRoot;
        return Root;
    }

    /// <summary>
    /// Sets the game folder and everything that depends on it — data directory, assets
    /// and the caches built from the previous game. The original folder of an imported
    /// copy is read from <c>import.json</c> of the folder.
    /// </summary>
    public static void UseGameRoot(string root)
    {
        System.ArgumentException.ThrowIfNullOrEmpty(root);
        GameRoot = Path.GetFullPath(root);
        GameDataDir = Path.Combine(GameRoot, "data");
        var env = System.Environment.GetEnvironmentVariable("D2_ASSETS_DIR");
        // D2_ASSETS_DIR moves only the assets; data stays under the game folder.
        AssetsRoot = env is { Length: > 0 } ? Path.GetFullPath(env) : Path.Combine(GameRoot, "assets");
        UiAssetsRoot = Path.Combine(AssetsRoot, "ui");
        VideoRoot = Path.Combine(AssetsRoot, "video");
        GfxRoot = Path.Combine(AssetsRoot, "gfx");
        RulesDir = Path.Combine(GameDataDir, "rules");
        ScenariosDir = Path.Combine(GameDataDir, "scenarios");
        // Cleared so Content, Book and Language are rebuilt for the new folder. Language depends
        // on the folder through the check for Russian UI strings.
        _content = null; _book = null; _language = null;
        // The bundled root never reads import.json.
        if (GameRoot != Root && ImportedFrom(GameRoot) is { } original)
            GamePaths.Use(original);
    }

    /// <summary>Original game folder recorded by the importer; <c>null</c> for the bundled copy or a hand-made folder.</summary>
    public static string ImportedFrom(string root)
    {
        var path = Path.Combine(root, "import.json");
        if (!File.Exists(path))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // A non-object root or a non-string "game" value throws InvalidOperationException,
            // which is caught below. The recorded folder must also still exist.
            return doc.RootElement.TryGetProperty("game", out var g) && g.GetString() is { Length: > 0 } game && Directory.Exists(game)
                ? game
                : null;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Imports the original game folder — <c>D2_GAME_DIR</c> (through <see cref="GamePaths"/>), else the one
    /// <see cref="GameDirFinder"/> finds — into <paramref name="root"/>. The importer's refusal or a failed
    /// step is printed and gives false.
    /// </summary>
    static bool Import(string root)
    {
        var env = System.Environment.GetEnvironmentVariable("D2_GAME_DIR");
        var original = env is { Length: > 0 } ? env : GameDirFinder.Find();
        if (GameImporter.CheckGameDir(original) is { } refusal)
        {
            GD.PrintErr($"GameData: игра не импортирована — {original ?? "папка игры не найдена, задайте D2_GAME_DIR"}: {refusal}");
            return false;
        }
        GamePaths.Use(original!);
        GD.Print($"import: {GamePaths.GameDir} -> {root}");
        try
        {
            var steps = GameImporter.Run(new ImportContext(GamePaths.GameDir, root, new GodotImageEncoder()));
            GD.Print("import: " + string.Join(" ", steps.Select(s => $"{s.Key}={s.Value}")));
        }
        // Any failure of a required step ends the import, as in GameImporter.Run; the marker names the step.
        catch (Exception e) when (e is not OperationCanceledException)
        {
            GD.PrintErr("GameData: игра не импортирована — " + GameImporter.Unwrap(e).Message);
            return false;
        }
        if (GameImporter.IsComplete(root))
            return true;
        GD.PrintErr($"GameData: импорт не полон — {Path.Combine(root, GameImporter.MarkerFile)}");
        return false;
    }

    /// <summary>
    /// The project folder: <c>res://</c> from the editor, the folder of the executable
    /// in the exported port.
    /// </summary>
    public static string ProjectDir => _projectDir ??= OS.HasFeature("editor")
        ? ProjectSettings.GlobalizePath("res://")
        : System.IO.Path.GetDirectoryName(OS.GetExecutablePath()) ?? ".";
    /// <summary>
    /// In the editor the root is the parent of the project folder; in the export the two are the
    /// same.
    /// </summary>
    public static string Root => _root ??= OS.HasFeature("editor")
        ? System.IO.Path.GetFullPath(System.IO.Path.Combine(ProjectSettings.GlobalizePath("res://"), ".."))
        : ProjectDir;
    static string _projectDir;
    static string _root;

    /// <summary>A path under the root folder.</summary>
    public static string FromRoot(string relative) => System.IO.Path.GetFullPath(System.IO.Path.Combine(Root, relative));

    /// <summary>Relative user paths are next to the project file, not in the current directory.</summary>
    public static string FromProject(string path) => System.IO.Path.IsPathRooted(path)
        ? path
        : System.IO.Path.GetFullPath(System.IO.Path.Combine(ProjectDir, path));

    public override void _Ready()
    {
        // first, so a failure further on gets into the port journal
        PortProbe.Attach(this);
        // black behind the letterbox bars; set before the scene renders its first frame
        RenderingServer.SetDefaultClearColor(Colors.Black);
        _dataDir = FromRoot("data");
        var args = OS.GetCmdlineUserArgs();
        var root = ResolveGameRoot(args);
        // The user-data folder is imported from the original game first when it holds no complete import.
        if (root == UserGameRoot && !GameImporter.IsComplete(root) && !Import(root))
        {
            // An empty GameRoot tells the main scene there is no game.
            GameRoot = "";
            GetTree().Quit(1);
            return;
        }
        UseGameRoot(root);
        var m = System.Array.IndexOf(args, "--mods");
        // --no-mods wins over --mods. Entries are split on ';' and empty ones dropped, so an empty
        // value means no layers.
        var mods = args.Contains("--no-mods")
            ? Array.Empty<string>()
            : m >= 0 && m + 1 < args.Length
                ? args[m + 1].Split(';', System.StringSplitOptions.RemoveEmptyEntries).Select(FromProject).ToArray()
                // mods from the root folder, then from user data (mobile)
                : new[] { FromRoot("mods"), ProjectSettings.GlobalizePath("user://mods") };
        try { _mods = GameContent.Discover(mods); }
        catch (Exception e) when (e is InvalidDataException or IOException)
        {
            // normal task-level validation, not an engine crash — a printed error and exit
            GD.PrintErr("GameData: слой мода не прочитан — " + e.Message);
            // Quits with code 1 whether or not --check is given; _mods keeps its empty default.
            GetTree().Quit(1);
            return;
        }
        GD.Print("mods: " + (_mods.Count == 0 ? "-" : string.Join(", ", _mods.Select(m => m.Id))));
    }

    public override void _ExitTree()
    {
        // background picture decoding stops before the process exits
        if (!GfxTextures.Stop(System.TimeSpan.FromSeconds(10)))
            GD.PrintErr("GameData: фоновые разборы картинок не кончились за 10 с до выхода");
        System.GC.Collect();
        System.GC.WaitForPendingFinalizers();
    }

    static GameContent Report(GameContent content)
    {
        // Printed once per load, since Content keeps the result.
        GD.Print($"content: screens={content.Screens.Count} assets={content.Assets.Count}");
        return content;
    }
}
