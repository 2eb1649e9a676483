using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using D2.Data.Game;
using D2.Data.Map;
using D2.Data.Gfx;
using D2.Data.Play;
using D2.Data.Ui;

namespace D2.Data.Content;

/// Игровой контент из папки <c>data</c>.
///
/// Экраны и элементы меню перечислены декларативно — для правок без кода; модификации
/// накладываются поверх данных игры в порядке их перечисления.
public sealed class GameContent
{
    private IReadOnlyDictionary<string, UiAsset>? _byName;
    private IReadOnlyDictionary<string, UiVideo>? _videosByName;
    private readonly string _dataDir;
    private readonly string _gameDir;
    /// <summary>
    /// Language keys ignore case, so "EN" and "en" share one cached table.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyDictionary<string, string>> _strings = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _stringsLock = new();
    private UiFonts? _fonts;
    private readonly Dictionary<string, GameCatalog> _catalogs = new(StringComparer.OrdinalIgnoreCase);

    private GameContent(IReadOnlyList<UiScreen> screens, IReadOnlyList<UiAsset> assets,
        UiFlow flow, UiDefaults defaults, GameCatalog catalog, UiTransitions transitions,
        IReadOnlyList<UiVideo> videos, GfxAssets gfx, MapArtData mapArt,
        IReadOnlyList<ModInfo> mods, string dataDir, string gameDataDir)
    {
        _dataDir = dataDir;
        _gameDir = gameDataDir;
        Gfx = gfx;
        MapArt = mapArt;
        Videos = videos;
        Transitions = transitions;
        Catalog = catalog;
        Screens = screens;
        Assets = assets;
        Flow = flow;
        Defaults = defaults;
        Mods = mods;
    }

    /// Все экраны.
    public IReadOnlyList<UiScreen> Screens { get; }
    /// Все кадры игрового интерфейса.
    public IReadOnlyList<UiAsset> Assets { get; }
    /// Связи экранов.
    public UiFlow Flow { get; }
    /// Данные игры: сценарии, карты и классы.
    public GameCatalog Catalog { get; }
    /// Графические ресурсы игры.
    public GfxAssets Gfx { get; }
    /// Рисунки, подписи и связи карт мира.
    public MapArtData MapArt { get; }
    /// Видеоролики.
    public IReadOnlyList<UiVideo> Videos { get; }
    /// Именованный ролик → его запись.
    public IReadOnlyDictionary<string, UiVideo> VideosByName => _videosByName ??= UiVideos.ByName(Videos);
    /// Переходы между экранами.
    public UiTransitions Transitions { get; }
    /// Общие размеры окон и поля.
    public UiDefaults Defaults { get; }
    /// Подключённые модификации в порядке применения.
    public IReadOnlyList<ModInfo> Mods { get; }
    /// Именованный кадр игрового интерфейса → его запись; кэш до конца жизни контента.
    public IReadOnlyDictionary<string, UiAsset> AssetsByName => _byName ??= UiAssets.ByName(Assets);
    /// Игровые строки языка: слой игры, затем слои модификаций; запасной язык —
    /// английский. Кэшируется только успешный результат, так что ошибка чтения не
    /// остаётся в кэше.
    public IReadOnlyDictionary<string, string> Strings(string language)
    {
        ArgumentException.ThrowIfNullOrEmpty(language);
        lock (_stringsLock)
        {
            // The check, the load and the store all run under one lock, so two threads asking for
            // one language load it only once.
            if (_strings.TryGetValue(language, out IReadOnlyDictionary<string, string>? cached)) return cached;
            var layers = new List<string> { Path.Combine(_gameDir, "ui") };
            layers.AddRange(Mods.Select(m => Path.Combine(m.Dir, "data", "ui")));
            try
            {
                // The assignment runs only if LoadLayers returns, so a JsonException leaves no
                // cache entry and the next call reads the files again.
                return _strings[language] = UiStrings.LoadLayers(layers, language, "en");
            }
            catch (JsonException e)
            {
                // Испорченный файл — ошибка данных с указанием слоёв, а не голое исключение.
                throw new InvalidDataException($"строки «{language}» ({string.Join(", ", layers)}): {e.Message}", e);
            }
        }
    }

    /// Папки сценариев по приоритету: игровая (<c>scenarios</c>), затем папки модов.
    public IReadOnlyList<string> ScenarioDirs
    {
        get
        {
            var dirs = new List<string> { Path.Combine(_gameDir, "scenarios") };
            dirs.AddRange(Mods.Select(m => Path.Combine(m.Dir, "data", "scenarios")));
            return dirs;
        }
    }

    /// Путь одного сценария (<c>&lt;id&gt;.json</c>) — из самого последнего слоя, где
    /// он есть; неизвестному — из встроенной папки.
    public string ScenarioPath(string id)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        // Searches mods from last to first, so the last mod that has the file wins over earlier
        // mods and the game.
        foreach (var dir in ScenarioDirs.Reverse())
        {
            string candidate = ScenarioFile.PathOf(dir, id);
            if (File.Exists(candidate)) return candidate;
        }
        // An id found in no layer still gets a path in the game scenarios folder, so the returned
        // file may not exist and callers must check.
        return ScenarioFile.PathOf(ScenarioDirs[0], id);
    }

    /// Строки одного сценария по приоритету папок сценариев: игровая сначала, затем
    /// каждый мод.
    public IReadOnlyDictionary<string, string> ScenarioTextsOf(string language, string id) =>
        ScenarioTexts.Load(ScenarioDirs, language, id);

    /// Сценарий с подменёнными игровыми текстами языка.
    public ScenarioData Localized(ScenarioData scenario, string language)
    {
        ArgumentNullException.ThrowIfNull(scenario);
        return ScenarioTexts.Apply(scenario, ScenarioTextsOf(language, scenario.Id));
    }

    /// Каталог игры на языке интерфейса игрока: имена/описания сценариев и классов
    /// иначе остались бы на языке основного файла. Копия кэшируется на язык.
    public GameCatalog CatalogIn(string language)
    {
        ArgumentException.ThrowIfNullOrEmpty(language);
        lock (_stringsLock)
        {
            // Shares the strings lock, so catalog and string caches fill one at a time. A throw
            // from Apply stores nothing, and the next call retries.
            if (_catalogs.TryGetValue(language, out GameCatalog? cached)) return cached;
            return _catalogs[language] = ScenarioTexts.Apply(Catalog, id => ScenarioTextsOf(language, id));
        }
    }

    /// Шрифты игры: файл папки данных, затем дополнения модификаций.
    public UiFonts Fonts
    {
        get
        {
            // A throw from Load or Merge leaves _fonts null, so the next access rebuilds the fonts
            // from scratch.
            if (_fonts is not null) return _fonts;
            // The base fonts file comes from the data folder, not the game data folder that
            // strings and scenarios use.
            var fonts = UiFonts.Load(Path.Combine(_dataDir, "ui", "fonts.json"));
            foreach (var mod in Mods)
            {
                string file = Path.Combine(mod.Dir, "data", "ui", "fonts.json");
                if (!File.Exists(file)) continue;
                try { fonts = UiFonts.Merge(fonts, File.ReadAllText(file), mod.Dir); }
                catch (Exception e) when (e is JsonException or FormatException)
                { throw new InvalidDataException($"мод {mod.Id} ({file}): {e.Message}", e); }
            }
            return _fonts = fonts;
        }
    }

    /// Загружает контент из папки данных и дополняет его модификациями.
    /// <param name="gameDataDir">папка игровых данных; по умолчанию <paramref name="dataDir"/></param>
    public static GameContent Load(string dataDir, IEnumerable<ModInfo>? mods = null, string? gameDataDir = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(dataDir);
        // An empty gameDataDir counts as absent, so both roots point at dataDir.
        var game = string.IsNullOrEmpty(gameDataDir) ? dataDir : gameDataDir;
        IReadOnlyList<UiScreen> screens = UiScreens.Load(Path.Combine(game, "ui", "screens.json"));
        IReadOnlyList<UiAsset> assets = UiAssets.Load(Path.Combine(game, "ui", "assets.json"));
        // Flow, defaults and transitions come from dataDir; screens, assets, catalog, video, gfx
        // and map come from the game folder.
        UiFlow flow = LoadFlow(Path.Combine(dataDir, "ui", "flow.json")) ?? new UiFlow();
        UiFlow? manual = LoadFlow(Path.Combine(dataDir, "ui", "flow.manual.json"));
        // Manual edits merge before any mod, so a mod's flow still layers over them.
        if (manual is not null) flow = UiFlows.Merge(flow, manual); // правки вручную — поверх вывода из игры
        UiDefaults defaults = LoadDefaults(Path.Combine(dataDir, "ui", "defaults.json")) ?? UiDefaults.Empty;
        GameCatalog catalog = GameCatalog.Load(Path.Combine(game, "game"));
        UiTransitions transitions = LoadTransitions(Path.Combine(dataDir, "ui", "transitions.json")) ?? UiTransitions.Empty;
        string videosFile = Path.Combine(game, "video", "videos.json");
        IReadOnlyList<UiVideo> videos = File.Exists(videosFile) ? UiVideos.Load(videosFile) : Array.Empty<UiVideo>();
        GfxAssets gfx = GfxAssets.Load(Path.Combine(game, "gfx"));
        MapArtData mapArt = MapArtData.Load(Path.Combine(game, "map"));
        // The mods are enumerated once, and this same ordered list becomes Mods, so merge order
        // and string and scenario layer order match.
        var modList = mods?.ToList() ?? [];
        foreach (var mod in modList)
        {
            string screensFile = Path.Combine(mod.Dir, "data", "ui", "screens.json");
            string assetsFile = Path.Combine(mod.Dir, "data", "ui", "assets.json");
            // Each mod merges into the result of the ones before it, so a later mod overrides an
            // earlier one.
            try
            {
                if (File.Exists(screensFile)) screens = UiScreens.Merge(screens, UiScreens.Load(screensFile));
                UiFlow? modFlow = LoadFlow(Path.Combine(mod.Dir, "data", "ui", "flow.json"));
                if (modFlow is not null) flow = UiFlows.Merge(flow, modFlow);
                UiDefaults? modDefaults = LoadDefaults(Path.Combine(mod.Dir, "data", "ui", "defaults.json"));
                if (modDefaults is not null) defaults = UiDefaults.Merge(defaults, modDefaults);
                catalog = GameCatalog.Merge(catalog, GameCatalog.Load(Path.Combine(mod.Dir, "data", "game")));
                UiTransitions? modTransitions = LoadTransitions(Path.Combine(mod.Dir, "data", "ui", "transitions.json"));
                if (modTransitions is not null) transitions = UiTransitions.Merge(transitions, modTransitions);
                gfx = GfxAssets.Merge(gfx, GfxAssets.Load(Path.Combine(mod.Dir, "data", "gfx")), Path.Combine(mod.Dir, "assets", "gfx"));
                mapArt = MapArtData.Merge(mapArt, MapArtData.Load(Path.Combine(mod.Dir, "data", "map")));
                string modVideos = Path.Combine(mod.Dir, "data", "video", "videos.json");
                // Video paths are rooted at this mod's assets/video folder before merging, so they
                // stay apart from game files.
                if (File.Exists(modVideos)) videos = UiVideos.Merge(videos, RootedVideos(UiVideos.Load(modVideos), Path.Combine(mod.Dir, "assets", "video")));
                if (File.Exists(assetsFile))
                    assets = UiAssets.Merge(assets, Rooted(UiAssets.Load(assetsFile), Path.Combine(mod.Dir, "assets", "ui")));
            }
            // Ошибка в файле мода — ошибка данных с именем мода, а не голое исключение.
            catch (Exception e) when (e is JsonException or FormatException or IOException or KeyNotFoundException)
            {
                // Only these four exception types get wrapped; any other exception passes through
                // without the mod's name.
                throw new InvalidDataException($"мод {mod.Id} ({mod.Dir}): {e.Message}", e);
            }
        }
        // Validation runs after every mod has merged, so a mod may supply entries the base catalog
        // refers to. All problems are reported together, joined by "; ".
        var problems = catalog.Problems();
        if (problems is { Count: > 0 }) throw new InvalidDataException("каталог игры (data/game и моды): " + string.Join("; ", problems));
        return new GameContent(screens, assets, flow, defaults, catalog, transitions, videos, gfx, mapArt, modList, dataDir, game);
    }

    /// Связи экранов, если файл есть.
    private static UiFlow? LoadFlow(string path) => File.Exists(path) ? UiFlows.Load(path) : null;

    /// Общие размеры окон, если файл есть.
    private static UiDefaults? LoadDefaults(string path) => File.Exists(path) ? UiDefaults.Load(path) : null;

    /// Переходы экранов, если файл есть.
    private static UiTransitions? LoadTransitions(string path) => File.Exists(path) ? UiTransitions.Load(path) : null;

    /// Модификации в папках-корнях: каждая подпапка с файлом <c>mod.json</c> —
    /// одна модификация. Порядок внутри корня — по имени папки.
    public static IReadOnlyList<ModInfo> Discover(params string[] roots)
    {
        ArgumentNullException.ThrowIfNull(roots);
        // Missing roots are skipped and roots keep their given order. For roots a and b, where a
        // holds Zeta and alpha, the order is a/alpha, a/Zeta, then b's folders.
        return roots.Where(Directory.Exists)
            .SelectMany(root => Directory.EnumerateDirectories(root)
                .Where(dir => File.Exists(Path.Combine(dir, "mod.json")))
                .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
            .Select(Read)
            .ToList();
    }

    /// Ролики модификации с абсолютными путями файлов.
    private static IEnumerable<UiVideo> RootedVideos(IEnumerable<UiVideo> videos, string root) =>
        videos.Select(v => v with { File = Path.GetFullPath(Path.Combine(root, v.File.Replace('/', Path.DirectorySeparatorChar))) });

    /// Кадры модификации с абсолютными путями файлов, даже когда подмена задана
    /// относительным путём.
    private static IEnumerable<UiAsset> Rooted(IEnumerable<UiAsset> assets, string root) =>
        assets.Select(a => a with { File = Path.GetFullPath(Path.Combine(root, a.File.Replace('/', Path.DirectorySeparatorChar))) });

    /// <summary>
    /// Property names match in any case, so "ID" and "id" both fill Id.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private static ModInfo Read(string dir)
    {
        string file = Path.Combine(dir, "mod.json");
        ModJson? meta;
        try { meta = JsonSerializer.Deserialize<ModJson>(File.ReadAllText(file), Json); }
        catch (JsonException e) { throw new InvalidDataException(file + ": " + e.Message, e); }
        // Also catches a mod.json holding only null. One bad mod.json makes the whole Discover
        // call throw.
        if (string.IsNullOrWhiteSpace(meta?.Id)) throw new InvalidDataException(file + ": нет поля id");
        // A blank name falls back to the id.
        return new ModInfo(meta.Id, string.IsNullOrWhiteSpace(meta.Name) ? meta.Id : meta.Name, dir);
    }

    private sealed record ModJson(string Id, string Name, string Description);
}
