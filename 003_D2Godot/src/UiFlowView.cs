/*
 * Drives the menu side of the program as a Godot node. At startup it reads content, settings,
 * imported leaders and campaigns into a menu context, then Sync keeps one UiScreenView per entry
 * of the navigator's screen stack under the stage. Views report UI events to OnFired, which checks
 * the screen logic and feeds allowed elements to the navigator; Follow then marks the views for
 * rebuild and sets messages, music and transition videos. Window logic pushed on the stack is kept
 * by stack index, and Drain carries out its requests. When the stack reaches the game screen, or a
 * save is loaded, the menu views are freed and a MapScreen session takes over until its load, quit
 * or next-chapter events bring the menu back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using D2.Data;
using D2.Data.Content;
using D2.Data.Game;
using D2.Data.Leaders;
using D2.Data.Map;
using D2.Data.Menu;
using D2.Data.Play;
using D2.Data.Ui;
using D2.Data.Ui.Windows;
using Godot;
namespace D2.Godot;

/// <summary>Навигация экранов меню: граф переходов из данных, экраны — стеком,
/// окна логики — поверх них; начатая партия показывается картой.</summary>
public partial class UiFlowView : Node
{
    /// <summary>
    /// Menu canvas size in pixels; transition videos are sized and letterboxed against it.
    /// </summary>
    static readonly Vector2 MenuSize = new(800f, 600f);

    /// <summary>
    /// One view per navigator stack entry, in the same order: index 0 is the bottom screen and ^1
    /// is the top, the only one that takes input.
    /// </summary>
    readonly List<UiScreenView> _views = [];
    /// <summary>
    /// Events and transitions seen during the current script step; Run clears them before each step
    /// and prints them after it.
    /// </summary>
    readonly List<UiEvent> _events = [];
    readonly List<UiTransition> _transitions = [];
    /// <summary>
    /// Holds an empty flow until _Ready replaces it with a navigator built from the content flow.
    /// </summary>
    UiNavigator _nav = new(new UiFlow(), "-", UiPhase.Menu);
    /// <summary>
    /// Stays null if the game root is empty; later menu paths assume _Ready has set it.
    /// </summary>
    MenuContext? _menu;
    /// <summary>
    /// Non-null while a game is on the stage; Sync and unhandled input do nothing then, and no menu
    /// views exist.
    /// </summary>
    MapScreen? _game;
    string _language = "ru";
    /// <summary>
    /// Set when an --input script drives the flow; frames then skip their work unless a load is
    /// pending, and live unhandled input is ignored.
    /// </summary>
    bool _scripted;
    /// <summary>
    /// Element ids from --probe, printed by Probe after each script step.
    /// </summary>
    string[] _probe = [];
    /// <summary>
    /// The transition video now playing; while it is set, the top view gets no unhandled input and
    /// any click or key skips the video.
    /// </summary>
    VideoStreamPlayer? _transition;
    Vector2 _transitionSize = MenuSize;
    /// <summary>
    /// Text id for a message that the next Sync gives to the top view it builds; Sync clears it
    /// afterwards.
    /// </summary>
    string? _message;
    /// <summary>
    /// Save path whose briefing is on screen; it is used once the stack reaches the game screen, so
    /// the game starts from that save rather than from the setup.
    /// </summary>
    string? _loaded;
    /// <summary>
    /// Marks that the stack changed and the views need a rebuild; OnFired drops the rest of an
    /// event batch once it is set, and Sync clears it.
    /// </summary>
    bool _stale;
    /// <summary>
    /// After a Goto or a new navigator, Sync rebuilds the top view even when its screen id still
    /// matches.
    /// </summary>
    bool _replacedTop;
    /// <summary>
    /// Running count of views created, printed as built= in each step's protocol line.
    /// </summary>
    int _built;

    // Курсор меню: форму задаёт верхний экран.
    readonly AnimatedCursor _cursor = new() { Name = "Cursor" };

    /// <summary>Логика окон, положенных на стек поверх экранов, по индексу
    /// в стеке.</summary>
    readonly Dictionary<int, IScreenLogic> _windows = [];

    /// <summary>
    /// Screen ids the flow treats specially: the strategic and hotseat loader screens start a game,
    /// the message box shows refusals and window messages, and the briefing opens loaded saves and
    /// next chapters.
    /// </summary>
    const string GameScreen = "DLG_STRATEGIC";
    const string MessageBox = "DLG_MESSAGE_BOX";
    const string HotseatLoader = "CMenuHotseatLobbyLoaderInterf";
    const string Briefing = "DLG_SCENARIO_BRIEFING";

    /// <summary>Файл настроек; в прогонах проверки и сценария его нет.</summary>
    static string? SettingsPath(string[] args)
    {
        // Check and script runs neither read nor write user settings, so they get no path and
        // callers fall back to defaults.
        if (args.Contains("--check") || args.Contains("--input"))
            return null;
        return global::Godot.ProjectSettings.GlobalizePath("user://settings.json");
    }

    /// <summary>Приём новых настроек из окна «Настройки»: звук сразу
    /// применяется, запись на диск вне прогонов проверки — тоже; ошибка
    /// записи не роняет меню, пишется в лог.</summary>
    Action<MapSettings> SettingsChanged(string[] args) => settings =>
    {
        // Audio takes the new settings before any disk work, so a failed write below still leaves
        // the new sound in effect.
        GameAudio.Of(this).Apply(settings, true);
        var path = SettingsPath(args);
        if (path == null)
            return;
        try
        {
            // Баннеры принимает само меню: в приёмнике они те, что на диске.
            var onDisk = MapSettings.Load(path);
            (settings with { Banners = onDisk.Banners }).Save(path);
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            // Only IO and permission errors are caught here; the menu keeps running with the
            // settings already applied to audio.
            GD.PrintErr($"{nameof(UiFlowView)}: настройки не записаны ({path}): {x.Message}");
        }
    };

    /// <summary>
    /// Screens, the game map and transition layers are all added under the stage's Stage node, not
    /// under this node.
    /// </summary>
    Node Host => _stage.Stage;
    ScreenStage _stage = null!;

    /// <summary>Режим вписывания холста в окно: --scale на запуск, в прогонах
    /// проверки и сценария — ближайший пиксель без чтения диска, иначе пункт
    /// настроек.</summary>
    static ScreenScaling ScalingMode(string[] args)
    {
        // An explicit --scale wins. An unknown value is reported and falls back to Sharp instead
        // of the settings file, so --scale foo gives Sharp.
        var arg = Arg(args, "--scale");
        if (arg != null)
        {
            if (ScreenFit.Parse(arg) is { } mode)
                return mode;
            GD.PrintErr($"{nameof(UiFlowView)}: --scale {arg} — неизвестный режим (sharp, integer, nearest), показ чёткий");
            return ScreenScaling.Sharp;
        }
        // Without --scale, check and script runs use Nearest, so their output does not depend on
        // the user's settings file.
        if (args.Contains("--check") || args.Contains("--input"))
            return ScreenScaling.Nearest;
        var path = SettingsPath(args);
        return path == null ? ScreenScaling.Sharp : MapSettings.Load(path).ScreenScaling;
    }

    public override void _Ready()
    {
        // GameData found no game (the import was refused) and quits; there is nothing to show.
        if (GameData.GameRoot.Length == 0)
        {
            // Frames stop, so _Process never touches the stage or the navigator, which are not set
            // up.
            SetProcess(false);
            return;
        }
        var args = OS.GetCmdlineUserArgs();
        // The stage and cursor are created before any content is read; the hub sends all stage
        // input to StageInput and unhandled input to StageUnhandledInput.
        _stage = new ScreenStage { Name = "Stage", Mode = ScalingMode(args) };
        AddChild(_stage);
        AddChild(_cursor);
        _stage.Hub.OnInput = StageInput;
        _stage.Hub.OnUnhandled = StageUnhandledInput;
        if (args.Contains("--input") || args.Contains("--check"))
            GD.Print($"stage {_stage.Describe()}");

        _language = GameData.Language;
        // --probe takes a comma list with empty entries dropped; without the flag the list is
        // empty and no probe lines print.
        _probe = (Arg(args, "--probe") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            var content = GameData.Content;
            // The context combines the catalog and strings for the current language, a fresh
            // new-game setup, and the OS user name from SystemName.
            _menu = new MenuContext(content.CatalogIn(_language), GameData.Strings(_language),
                new NewGameSetup(), SystemName())
            {
                SavesDir = SavesDir(args),
                Screens = content.Screens,
                LeadersDir = LeadersDir(args),
                Book = GameData.Book,
                ItemTexts = StackTexts.Load(GameData.RulesDir),
                Rules = RulesTexts.Load(GameData.RulesDir),
                SettingsChanged = SettingsChanged(args)
            };
            var path = SettingsPath(args);
            // In check and script runs Settings keeps the context's default value.
            if (path != null)
                _menu.Settings = MapSettings.Load(path);
            // A game folder without an original one (hand-made, or its original gone) has nothing to bring in.
            var original = GamePaths.GameDir;
            // --ldr overrides the source folder; the returned count is logged only when it is
            // positive.
            var imported = LeaderStore.Import(Arg(args, "--ldr") ?? (original == null ? "" : GamePaths.Exports), _menu.LeadersDir);
            if (imported > 0)
                GD.Print($"leaders imported={imported}");
            var campaigns = CampaignsDir(args);
            // Campaign import follows the same pattern, reading from --csg or the original's
            // Campaign folder and passing the catalog races along.
            var importedCampaigns = CampaignStore.Import(Arg(args, "--csg")
                    ?? (original == null ? "" : Path.Combine(original, "Campaign")),
                campaigns, content.Catalog.Races);
            if (importedCampaigns > 0)
                GD.Print($"campaigns imported={importedCampaigns}");
            // Свои кампании из каталога идут в меню вслед за встроенными.
            _menu = _menu with
            {
                Catalog = _menu.Catalog with
                {
                    Campaigns = [.. _menu.Catalog.Campaigns, .. CampaignStore.List(campaigns)]
                }
            };
            var start = Arg(args, "--start");
            // The cinematic plays on a plain launch without --start, --input or --check, or when
            // --intro is given and --start is absent or names the cinematic. For example, --input
            // with --intro starts at DLG_CINEMATIC, and --input alone starts at the main menu.
            if (start == null && !args.Contains("--input") && !args.Contains("--check")
                || args.Contains("--intro") && (start == null || start == "DLG_CINEMATIC"))
            {
                _menu.Cinematic = Cinematic.Startup(_menu.Settings.Intro);
                start ??= "DLG_CINEMATIC";
            }
            // Any --start id becomes the bottom screen; without one it is the main menu.
            _nav = new UiNavigator(content.Flow, start ?? "DLG_MAIN_MENU");
            // Под заставкой музыка меню не играет.
            if (_nav.Top != "DLG_CINEMATIC")
                GameAudio.Of(this).PlayMenu();
        }
        catch (Exception x) when (x is IOException or InvalidDataException or FormatException
            or System.Text.Json.JsonException or KeyNotFoundException)
        {
            GD.PrintErr($"{nameof(UiFlowView)}: данные не читаются — {x.GetType().Name}: {x.Message}");
            // Returning here skips Sync and the script, and frames stop, so no view is built on missing data.
            SetProcess(false);
            // Exit code 1 reports that the data could not be loaded.
            GetTree().Quit(1);
            return;
        }
        // The first Sync builds views for the initial stack before any script step needs a top
        // view.
        Sync();

        // The whole script runs synchronously inside _Ready. A failed step quits with 1 and a full
        // run quits with 0, unless a game started under --check.
        var script = Arg(args, "--input");
        if (script == null)
            return;
        _scripted = true;
        var ok = Run(script);
        // Прогон начатой партии с проверкой живёт дальше.
        if (!ok || _game == null || !args.Contains("--check"))
            GetTree().Quit(ok ? 0 : 1);
    }

    public override void _Process(double delta)
    {
        // Scripted runs do no frame work except when a load was requested, so a save chosen by a
        // step still opens through Sync.
        if (_scripted && _menu?.Setup.LoadPath == null)
            return;
        // Window logic can queue requests between events, so the top view's queue is drained every
        // frame before syncing.
        if (_views.Count > 0)
            Drain(_views[^1]);
        Sync();
        // Scripted runs decide their own exit in _Ready, so the navigator's quit flag is ignored
        // there.
        if (!_scripted && _nav.Quit)
            GetTree().Quit();
    }

    /// <summary>Держит виды по стеку навигатора: экран виден, пока он в стеке.</summary>
    void Sync()
    {
        // With a game on the stage there are no menu views to keep.
        if (_game != null)
            return;
        // Загрузка из меню: сохранение открывается брифингом, иначе партией.
        if (_menu?.Setup.LoadPath is { } path)
        {
            // LoadPath is cleared first so the load runs only once; if the briefing cannot be
            // shown, the save starts directly.
            _menu.Setup.LoadPath = null;
            if (!ShowLoadedBriefing(path))
            {
                StartGame(path);
                return;
            }
        }

        // Reaching the strategic or hotseat loader screen starts the game, from the save kept by
        // ShowLoadedBriefing if there is one, otherwise from the setup; _loaded is cleared so a
        // later game does not reuse it.
        if ((_nav.Top == GameScreen || _nav.Top == HotseatLoader) && _menu != null)
        {
            var loaded = _loaded;
            _loaded = null;
            StartGame(loaded);
            return;
        }

        // Окна, ушедшие со стека, больше не держатся.
        foreach (var k in _windows.Keys.Where(k => k >= _nav.Stack.Count).ToList())
            _windows.Remove(k);

        // keep counts the leading views that still match the stack by screen id, and for window
        // slots by the same logic object. For example, stack A>B>C with views A>B>D keeps 2 and
        // rebuilds only the third.
        var keep = 0;
        while (keep < _views.Count && keep < _nav.Stack.Count
               && _views[keep].Hosted == _nav.Stack[keep]
               && (!_windows.TryGetValue(keep, out var w) || _views[keep].Logic == w))
            keep++;
        // After a Goto or a navigator replacement the top view is rebuilt even if its id matches;
        // with an empty stack keep stays 0.
        if (_replacedTop)
            keep = Math.Max(0, Math.Min(keep, _nav.Stack.Count - 1));
        _replacedTop = false;
        _stale = false;

        // Views are removed from the top down so the kept indices stay valid; Fired is detached
        // first so a freed view cannot reach OnFired.
        for (var i = _views.Count - 1; i >= keep; i--)
        {
            _views[i].Fired -= OnFired;
            Host.RemoveChild(_views[i]);
            _views[i].QueueFree();
            _views.RemoveAt(i);
        }
        for (var i = keep; i < _nav.Stack.Count; i++)
        {
            // Window slots reuse their stored logic; other screens get logic from MenuLogic for
            // their id, or none when there is no menu context.
            var logic = _windows.TryGetValue(i, out var own) ? own
                : _menu == null ? null : MenuLogic.For(_nav.Stack[i], _menu);
            var view = new UiScreenView { Hosted = _nav.Stack[i], Language = _language,
                Name = _nav.Stack[i], Logic = logic };
            // Окно меньше холста — по центру.
            if (_windows.ContainsKey(i) && Centered(_nav.Stack[i]) is { } at)
                view.SlotAt = at;
            // A pending message replaces the top view's logic, so a message box pushed by a
            // refusal or an Open transition shows that text.
            if (i == _nav.Stack.Count - 1 && _message != null)
                view.Logic = new MessageLogic(_menu!.Text(_message));
            view.Fired += OnFired;
            // Whenever the view raises Pointed, its window requests are drained at once instead of
            // on the next frame.
            view.Pointed += () => Drain(view);
            Host.AddChild(view);
            _views.Add(view);
            _built++;
        }
        _message = null;

        // Ввод принимает только верхний экран, и то не под роликом.
        for (var i = 0; i < _views.Count; i++)
            _views[i].SetProcessUnhandledInput(i == _views.Count - 1 && _transition == null);
        // The cursor takes the shape defined for the top screen; a screen without one leaves the
        // current shape.
        if (_views.Count > 0
            && UiCursor.Of(GameData.Content.Screens.FirstOrDefault(s => s.Id == _views[^1].Hosted)) is { } shape)
            _cursor.ShowUi(shape);
    }

    /// <summary>Сохранение открывается брифингом своего сценария: сетап получает
    /// сценарий и расу игрока, партия начнётся с экрана игры. Нечитаемый файл
    /// или сценарий не из каталога — <c>false</c>.</summary>
    bool ShowLoadedBriefing(string path)
    {
        GameState loaded;
        try
        {
            // Only IO and data-format errors give false; Sync then passes the same path to
            // StartGame, which reports its own failure.
            loaded = GameSave.Read(path);
        }
        catch (Exception x) when (x is IOException or InvalidDataException)
        {
            return false;
        }
        var setup = _menu!.Setup;
        // The saved scenario must be in the catalog, stored campaigns included; otherwise the save
        // starts without a briefing.
        if (_menu.Catalog.Scenario(loaded.Info.ScenarioId) is not { } scenario)
            return false;
        setup.Scenario = scenario;
        // The seat is the active human, else the first listed human, else an empty id that matches
        // no player, in which case the setup race is left unchanged.
        var seat = loaded.ActiveHuman.Length > 0
            ? loaded.ActiveHuman : loaded.Info.Humans.FirstOrDefault() ?? "";
        // Race ids are matched against the catalog ignoring case.
        if (loaded.Looks.Map.Players.TryGetValue(seat, out var player)
            && _menu.Catalog.Races.FirstOrDefault(r => r.Id.Equals(player.RaceId,
                StringComparison.OrdinalIgnoreCase)) is { } race)
            setup.Race = race.Type;
        _loaded = path;
        // A new navigator in the game phase replaces the whole menu stack with the briefing;
        // _replacedTop forces its view to be rebuilt.
        _nav = new UiNavigator(GameData.Content.Flow, Briefing, phase: UiPhase.Game);
        _replacedTop = true;
        PlayBriefingMusic();
        // Spaces become underscores so each protocol field stays a single token.
        GD.Print($"load briefing save={Path.GetFileName(path).Replace(' ', '_')}"
            + $" scenario={scenario.Id.Replace(' ', '_')}");
        // В проверке — без пробега брифинга, партия начинается сразу.
        if (_scripted && OS.GetCmdlineUserArgs().Contains("--check"))
            _nav = new UiNavigator(GameData.Content.Flow, GameScreen, phase: UiPhase.Game);
        return true;
    }

    /// <summary>Начинает партию из сохранения или из сетапа меню: экраны меню
    /// снимаются, карта садится на сцену. Партия, которая не начинается,
    /// завершает приложение с кодом 1.</summary>
    void StartGame(string? savePath)
    {
        // Menu views are freed but the navigator keeps its stack; Sync does not rebuild them while
        // _game is set.
        foreach (var view in _views)
        {
            view.Fired -= OnFired;
            Host.RemoveChild(view);
            view.QueueFree();
        }
        _views.Clear();
        var setup = _menu!.Setup;
        try
        {
            // В проверке случай не пересевается: прогоны повторяемы.
            uint? seed = OS.GetCmdlineUserArgs().Contains("--check")
                ? null : (uint)System.Environment.TickCount;
            GameSession session;
            if (savePath != null)
            {
                var saved = GameSave.Read(savePath);
                session = new GameSession(seed is { } s ? RandomReseed.Reseeded(saved, s, false) : saved,
                    GameData.Content.MapArt, GameData.Book);
            }
            else
            {
                // A missing scenario throws InvalidOperationException, which is caught below like
                // load errors.
                var scenario = setup.Scenario
                    ?? throw new InvalidOperationException("сценарий не выбран");
                // Rooted paths are read as they are. Otherwise the content scenario path is looked
                // up by the file name without extension, or by scenario id when File is empty, so
                // "Maps/abc.sg" looks up abc.
                var file = Path.IsPathRooted(scenario.File) ? scenario.File
                    : GameData.Content.ScenarioPath(scenario.File.Length > 0
                        ? Path.GetFileNameWithoutExtension(scenario.File) : scenario.Id);
                session = NewGame.Begin(GameData.ReadScenario(file), setup, _menu.Catalog,
                    GameData.Book, GameData.Content.MapArt, null, seed);
            }
            var state = session.State;
            // Viewer is the active human, or null when the scenario has no humans.
            _game = new MapScreen
            {
                Name = "Game",
                Session = session,
                Viewer = state.Info.Humans.Count > 0 ? session.ActiveHuman : null,
                NewGame = savePath == null
            };
            // CloseGame detaches these three handlers again.
            _game.LoadRequested += LoadFromGame;
            _game.QuitRequested += QuitGame;
            _game.NextChapterRequested += NextChapter;
            Host.AddChild(_game);
            var from = savePath == null ? "new" : "save";
            var humanId = state.Info.Humans.FirstOrDefault();
            // The start line logs the first listed human's seat and holdings, or human=- when
            // there is none or the id is not among the map players.
            if (humanId == null || !session.Map.Players.TryGetValue(humanId, out var human))
                GD.Print($"game scenario={state.Info.ScenarioName.Replace(' ', '_')} from={from} human=- day={session.Map.Turn}");
            else
                GD.Print($"game scenario={state.Info.ScenarioName.Replace(' ', '_')} from={from} "
                    + $"human={human.Id} race={human.RaceId} lord={human.LordId} "
                    + $"name={human.Name.Replace(' ', '_')} face={human.Face} difficulty={state.Info.Difficulty} "
                    + $"day={session.Map.Turn} gold={human.Bank.Gold} stacks={session.Map.Stacks.Values.Count(x => x.Owner == human.Id)} "
                    + $"buildings={string.Join(",", human.Buildings.DefaultIfEmpty("-"))}");
        }
        catch (Exception x) when (x is IOException or InvalidDataException
            or InvalidOperationException or KeyNotFoundException)
        {
            GD.PrintErr($"{nameof(UiFlowView)}: партия не начинается — {x.GetType().Name}: {x.Message}");
            // A game that cannot start quits with 1; the menu views are already gone by then.
            GetTree().Quit(1);
        }
    }

    /// <summary>Загрузка из партии: карта закрывается, сохранение читает меню.</summary>
    void LoadFromGame(string path)
    {
        // Setting LoadPath makes the next Sync open the save through the briefing; CloseGame has
        // already cleared _game, so Sync no longer returns early.
        CloseGame();
        _menu!.Setup.LoadPath = path;
    }

    /// <summary>Конец партии: закрыть карту, вернуться в главное меню; выигранная
    /// последняя глава кампании показывает ролик конца.</summary>
    void QuitGame()
    {
        // The session is taken before CloseGame clears _game, because the campaign check below
        // needs it.
        var session = _game?.Session;
        CloseGame();
        // Texture release is deferred instead of running inside the map's own event handler.
        Callable.From(GfxTextures.Release).CallDeferred();
        _nav = new UiNavigator(GameData.Content.Flow, "DLG_MAIN_MENU");
        GameAudio.Of(this).PlayMenu();
        var run = session?.State.Info.Campaign;
        // The ending video plays only for a non-custom run whose last chapter the active human
        // won, when the catalog campaign has a non-empty conclusion and passes the race check.
        if (run != null && run.LastChapter && !run.Custom
            && session!.Won(session.ActiveHuman) is true
            && _menu!.Catalog.Campaigns.FirstOrDefault(c => c.Id == run.CampaignId)
                is { Conclusion: { Length: > 0 } conclusion } campaign
            && campaign.Race != 5)
        {
            GD.Print($"campaign conclusion video={campaign.Conclusion}");
            // Video names are looked up in upper case.
            PlayTransition(conclusion.ToUpperInvariant());
        }
    }

    /// <summary>Результат главы ведёт к следующей главе кампании: сетап берёт
    /// игрока прошедшей партии и перенос, меню показывает брифинг.</summary>
    void NextChapter(CarryOver carry)
    {
        var session = _game?.Session;
        CloseGame();
        var setup = _menu!.Setup;
        var run = session?.State.Info.Campaign;
        // Any missing piece sends the player to the main menu without applying the carry: no
        // campaign run, a last chapter, a campaign not in the catalog, or no chapter after this
        // one. For example, chapter index 2 of a three-chapter campaign gives 2 + 1 = 3 >= 3 and
        // stops here.
        if (run == null || run.LastChapter || _menu.Catalog.Campaigns
            .FirstOrDefault(c => c.Id == run.CampaignId) is not { } campaign
            || run.Chapter + 1 >= campaign.Chapters.Count)
        {
            GD.PrintErr($"{nameof(UiFlowView)}: следующей главы нет в каталоге"
                        + $" ({session?.State.Info.Campaign}) — перенос не применён,"
                        + " выход в меню");
            _nav = new UiNavigator(GameData.Content.Flow, "DLG_MAIN_MENU");
            return;
        }
        // Сетап берёт состав игрока из прошедшей партии: раса, класс лорда,
        // лицо и имя.
        var human = session!.Map.Players.GetValueOrDefault(session.ActiveHuman);
        // A lord id that is not among the race's lords keeps the setup's current category.
        if (human != null && _menu.Catalog.Races.FirstOrDefault(r
            => r.Id.Equals(human.RaceId, StringComparison.OrdinalIgnoreCase)) is { } race)
        {
            setup.Race = race.Type;
            setup.LordCategory = race.Lords.FirstOrDefault(l
                => l.Id.Equals(human.LordId, StringComparison.OrdinalIgnoreCase))?.Category
                ?? setup.LordCategory;
            setup.Face = human.Face;
            setup.LordName = human.Name;
        }
        setup.Difficulty = session.State.Info.Difficulty;
        // Hotseat seats and the imported leader are cleared so nothing from an earlier setup
        // carries into the chapter.
        setup.Hotseat = [];
        setup.ImportedLeader = null;
        // Chapters of stored campaigns are files on disk; if one is missing, a message box shows
        // over the main menu instead of a briefing.
        if (campaign.Custom && !File.Exists(campaign.Chapters[run.Chapter + 1].Scenario.File))
        {
            GD.PrintErr($"{nameof(UiFlowView)}: глава {campaign.Chapters[run.Chapter + 1].Scenario.Id}"
                        + " своей кампании не читается");
            _nav = new UiNavigator(GameData.Content.Flow, "DLG_MAIN_MENU");
            _nav.Push(MessageBox);
            // The text id is resolved by Sync when it builds the message box on top.
            _message = "X005TA0740";
            return;
        }
        setup.Scenario = campaign.Chapters[run.Chapter + 1].Scenario;
        // The advanced campaign run and the carry travel in the setup that StartGame later passes
        // to NewGame.Begin.
        setup.Campaign = run.Next();
        setup.Carry = carry;
        GD.Print($"next chapter campaign={run.CampaignId}"
                 + $" chapter={run.Chapter + 1} scenario={setup.Scenario.Id}");
        _nav = new UiNavigator(GameData.Content.Flow, Briefing, phase: UiPhase.Game);
        _replacedTop = true;
        PlayBriefingMusic();
        // В проверке — без пробега брифинга, партия начинается сразу.
        if (_scripted && OS.GetCmdlineUserArgs().Contains("--check"))
        {
            _nav = new UiNavigator(GameData.Content.Flow, GameScreen, phase: UiPhase.Game);
            // Scripted frames skip Sync unless a load is pending, so a deferred Sync is queued to
            // start the chapter.
            Callable.From(Sync).CallDeferred();
        }
    }

    void CloseGame()
    {
        var game = _game;
        if (game == null)
            return;
        // _game is cleared at once, so Sync and the input handlers treat the menu as active again
        // in the same frame.
        _game = null;
        // Настройки могли смениться в партии — меню перечитывает их.
        if (_menu != null && SettingsPath(OS.GetCmdlineUserArgs()) is { } path)
            _menu.Settings = MapSettings.Load(path);
        game.LoadRequested -= LoadFromGame;
        game.QuitRequested -= QuitGame;
        game.NextChapterRequested -= NextChapter;
        // Снос карты откладывается на кадр: обработчик её события ещё идёт.
        Callable.From(() =>
        {
            Host.RemoveChild(game);
            game.QueueFree();
        }).CallDeferred();
    }

    public static string CampaignsDir(string[] args)
        => Arg(args, "--campaigns") ?? global::Godot.ProjectSettings.GlobalizePath("user://campaigns");

    public static string LeadersDir(string[] args)
        => Arg(args, "--leaders") ?? global::Godot.ProjectSettings.GlobalizePath("user://leaders");

    public static string SavesDir(string[] args)
        => Arg(args, "--saves") is { } saves
            ? Path.GetFullPath(saves)
            : global::Godot.ProjectSettings.GlobalizePath("user://saves");

    void OnFired(IReadOnlyList<UiEvent> events)
    {
        foreach (var e in events)
        {
            // Once a transition has marked the stack for rebuild, the rest of the batch is
            // dropped, since it came from a screen that is being replaced.
            if (_stale)
                break;
            _events.Add(e);
            // События окна ведёт его логика, не граф.
            if (_windows.ContainsKey(_views.Count - 1))
                continue;
            var element = ElementOf(e);
            // Events without an element are only recorded in _events.
            if (element is null)
                continue;
            // Логика экрана может не пустить элемент: отказ с текстом
            // показывается окном сообщения.
            if (_views[^1].Logic is { } screen
                && !screen.Allows(element, _views[^1].State))
            {
                // A refusal without text just ignores the element.
                if (screen.Refusal(element, _views[^1].State) is not { } msg)
                    continue;
                // The refusal pushes a message box with the text id and stops handling the batch;
                // Sync builds the box with MessageLogic.
                _nav.Push(MessageBox);
                _message = msg;
                _stale = true;
                GD.Print($"flow refusal {_views[^1].Hosted}.{element} message={msg}");
                return;
            }
            // Activate gives the top screen's transition for the element, or null when the graph
            // has none, and then nothing moves.
            if (_nav.Activate(element) is { } transition)
                Follow(transition);
        }
        // Draining afterwards runs at once any window requests made while these events were
        // handled.
        if (_views.Count > 0)
            Drain(_views[^1]);
    }

    void PlayBriefingMusic() => GameAudio.Of(this)
        .PlayBriefing(_menu?.Catalog.BriefingMusic(_menu.Setup.Scenario?.Id));

    void Follow(UiTransition t)
    {
        _transitions.Add(t);
        GD.Print($"flow {t.Action} {t.From}.{t.Element ?? "-"} -> {t.Target ?? "-"}"
                 + $" via={t.Via ?? "-"} " + $"phase={t.Phase?.ToString() ?? "-"}" + $" message={t.Message ?? "-"}");
        // Open, Goto and Close change the stack and need a rebuild; other actions leave the views
        // as they are.
        if (t.Action is UiFlowAction.Open or UiFlowAction.Goto or UiFlowAction.Close)
            _stale = true;
        if (t.Action is UiFlowAction.Goto)
            _replacedTop = true;
        // Only Open carries a message into the new top view.
        if (t.Message != null && t.Action is UiFlowAction.Open)
            _message = t.Message;
        // Going to the cinematic stops music, and going to the briefing starts the track for the
        // chosen scenario.
        if (t.Target == "DLG_CINEMATIC")
            GameAudio.Of(this).StopMusic(1500);
        if (t.Target == Briefing)
            PlayBriefingMusic();
        if (TransitionVideo(t) is { } video)
            PlayTransition(video);
    }

    /// <summary>Любой клик или клавиша уводят экран его переходом без элемента,
    /// если логика экрана это разрешает.</summary>
    bool Dismiss()
    {
        // Dismiss works only for a non-window top whose logic sets AnyInputLeaves, and only if the
        // current screen has an edge without an element.
        if (_views.Count == 0 || _windows.ContainsKey(_views.Count - 1)
            || _views[^1].Logic is not { AnyInputLeaves: true }
            || _nav.EdgesOf(null).Count == 0)
            return false;
        if (_nav.Activate(null) is not { } transition)
            return false;
        Follow(transition);
        return true;
    }

    void StageUnhandledInput(InputEvent @event)
    {
        // Ignored while a video plays (StageInput handles that), during a game, and in scripts,
        // which call Dismiss themselves.
        if (_transition != null || _game != null || _scripted)
            return;
        // Only presses count; releases and motion pass through.
        if (@event is not (InputEventMouseButton { Pressed: true } or InputEventKey { Pressed: true }))
            return;
        if (Dismiss())
            _stage.Stage.SetInputAsHandled();
    }

    /// <summary>Исполняет просьбы логики окна: сообщения и окна кладутся на
    /// стек, звук играет, уход и закрытие ведёт навигатор. После закрытия окна
    /// экран под ним возобновляется.</summary>
    void Drain(UiScreenView view)
    {
        // Only window logic queues requests; plain screen logic returns at once.
        if (view.Logic is not IWindowLogic logic)
            return;
        var closed = false;
        // Requests are taken one at a time until the queue is empty or the window closes itself.
        // For example, Sound then Close plays the sound and pops the window, and any later
        // requests stay queued.
        while (!closed && logic.TakeRequest() is { } request)
        {
            switch (request)
            {
                case UiAsk ask:
                    // Asks and tells become message-box windows with their own logic, stacked
                    // above this view.
                    PushWindow(MessageBox, MessageBoxLogic.For(ask));
                    break;
                case UiTell tell:
                    PushWindow(MessageBox, MessageBoxLogic.For(tell));
                    break;
                case UiOpen open:
                    PushWindow(open.Screen, open.Logic);
                    break;
                case UiSound sound:
                    GameAudio.Of(this).PlayFx("Midgard", sound.Name);
                    break;
                case UiLeave:
                    // Leave acts only while this view is still on top; otherwise the request is
                    // dropped.
                    if (_views.Count == 0 || !ReferenceEquals(_views[^1], view))
                        break;
                    // Leave follows the screen's edge without an element; if there is none, the
                    // flow resets to the main menu.
                    if (_nav.Activate(null) is { } next)
                        Follow(next);
                    else
                    {
                        GD.PrintErr($"{nameof(UiFlowView)}:"
                                    + $" у {_nav.Top} нет перехода без элемента"
                                    + " — главное меню");
                        _nav = new UiNavigator(GameData.Content.Flow, "DLG_MAIN_MENU");
                        _stale = true;
                    }
                    GameAudio.Of(this).PlayMenu();
                    // Returns before the close handling below, with menu music resumed.
                    return;
                case UiClose:
                    // Close pops only when the top stack slot holds this view's own logic, and Pop
                    // must succeed too.
                    closed = _windows.TryGetValue(_nav.Stack.Count - 1, out var top)
                        && ReferenceEquals(top, view.Logic)
                        && _nav.Pop();
                    break;
            }
        }
        if (!closed)
            return;
        // After the pop, the closed window's slot equals the new stack count, so its logic is
        // dropped.
        _windows.Remove(_nav.Stack.Count);
        _stale = true;
        var index = _nav.Stack.Count - 1;
        if (index < 0 || index >= _views.Count)
            return;
        var below = _views[index];
        // The view below is resumed: window logic gets its state back through Resume, the view
        // syncs, and requests made while resuming are drained recursively.
        if (below.Logic is IWindowLogic resume)
        {
            resume.Resume(below.State);
            below.Sync();
            Drain(below);
        }
        else
            below.Sync();
    }

    void PushWindow(string screen, IScreenLogic logic)
    {
        _nav.Push(screen);
        // The logic is stored under the new top index, where Sync picks it instead of MenuLogic.
        _windows[_nav.Stack.Count - 1] = logic;
        _stale = true;
        GD.Print($"flow window {screen}");
    }

    /// <summary>Окно меньше холста 800×600 садится по его центру.</summary>
    static Vector2? Centered(string screen)
    {
        // For example, a 400×300 design gives (200,150); a design of 800×600 or larger returns
        // null and stays at the origin.
        if (GameData.Content.Screens.FirstOrDefault(s => s.Id == screen)?.Design is { } design
            && (design.Width < 800 || design.Height < 600))
            return new Vector2((800 - design.Width) / 2, (600 - design.Height) / 2);
        return null;
    }

    /// <summary>Сценарий шагов через «;»: каждый шаг идёт в верхний экран, итог
    /// шага — строка протокола. Шаг после выхода, после начала партии или
    /// неразобранный — провал прогона.</summary>
    bool Run(string script)
    {
        // Steps are split on ';', trimmed, and empty ones are dropped, so "click OK; ;key Escape"
        // gives two steps.
        var steps = script.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The clear color is printed once so the protocol records the background behind the views.
        GD.Print($"flow clear={RenderingServer.GetDefaultClearColor().ToHtml(false)}");
        for (var i = 0; i < steps.Length; i++)
        {
            var step = steps[i];
            if (_nav.Quit)
            {
                GD.PrintErr($"{nameof(UiFlowView)}: шаг «{step}» после выхода из игры");
                return false;
            }
            _events.Clear();
            _transitions.Clear();
            if (_game != null)
            {
                GD.PrintErr($"{nameof(UiFlowView)}: шаг «{step}» после начала партии — ввод карты сценарием меню не идёт");
                return false;
            }
            // Step applies the text to the top view and reports in at where it acted; false fails
            // the run.
            if (!_views[^1].Step(step, out var at))
            {
                GD.PrintErr($"{nameof(UiFlowView)}: шаг «{step}» не разобран на {_nav.Top}");
                return false;
            }
            // Window requests raised by the step run before the result is examined.
            Drain(_views[^1]);
            var verb = step.Split(' ')[0];
            // Клик или клавиша мимо элементов — как живой ввод на фоне.
            if (_events.Count == 0 && _transitions.Count == 0 && verb is "click" or "key")
                Dismiss();
            // Sync applies the step's stack changes before the state is printed.
            Sync();
            var go = _transitions.Count == 0 ? "-"
                : string.Join(",", _transitions.Select(t => $"{t.Action}:{t.Target ?? "-"}"));
            // stack is - after quit, GAME once a game has started, and otherwise screen ids joined
            // by >, such as DLG_MAIN_MENU>DLG_MESSAGE_BOX.
            var stack = _nav.Quit ? "-" : _game != null ? "GAME" : string.Join(">", _nav.Stack);
            var video = _transition == null ? "-" : _transition.GetMeta("video").AsString();
            var rect = TransitionRect();
            // The video name and its rectangle are captured before the video is skipped, so every
            // step starts without one.
            SkipTransition();
            GD.Print($"flow step={i + 1} do={verb} at={at} "
                     + $"events={List(_events.Select(UiScreenView.Describe))} go={go} stack={stack} phase={_nav.Phase} "
                     + $"quit={(_nav.Quit ? 1 : 0)} built={_built} video={video} vrect={rect} cursor={_cursor.Current ?? "-"}");
            // Probes run only while the menu is still shown.
            if (!_nav.Quit && _game == null)
                foreach (var id in _probe)
                    Probe(id);
        }
        return true;
    }

    string? TransitionVideo(UiTransition t)
    {
        // Only Goto and Open into a known target can have a video. It is chosen by source, target
        // and the code of the race picked in setup, which is empty when no race matches.
        if (t.Target == null || t.Action is not (UiFlowAction.Goto or UiFlowAction.Open)
            || _menu == null)
            return null;
        var code = _menu.Catalog.Races.FirstOrDefault(r
                => r.Type == _menu.Setup.Race)?.Code ?? "";
        return GameData.Content.Transitions.VideoFor(t.From, t.Target, code);
    }

    /// <summary>Ролик смены на своём слое поверх экранов; клик или клавиша его
    /// пропускают. Нет файла ролика — смена идёт без него, с записью в лог.</summary>
    void PlayTransition(string name)
    {
        // The name must be in the content's video list and resolve to an existing file; otherwise
        // the flow goes on without a video.
        if (!GameData.Content.VideosByName.TryGetValue(name, out var video)
            || UiVideos.PathOf(video, GameData.VideoRoot) is not { } path
            || !File.Exists(path))
        {
            GD.PrintErr($"{nameof(UiFlowView)}: нет ролика смены {name}"
                        + " (ролики приносит шаг импорта video, ему нужен ffmpeg)");
            return;
        }
        // Any video already playing is removed first, so at most one transition layer exists.
        SkipTransition();
        // Layer 10 draws the video above canvas layers with lower indices.
        var layer = new CanvasLayer { Name = "Transition", Layer = 10 };
        _transition = new VideoStreamPlayer
        {
            Stream = new VideoStreamTheora { File = path },
            Expand = true,
            MouseFilter = Control.MouseFilterEnum.Stop
        };
        _transition.SetMeta("video", name);
        // A width or height of 0 falls back to the menu canvas; a 640×480 video stays 640×480 and
        // PlaceTransition centers it.
        _transitionSize = new Vector2(video.W > 0 ? video.W : MenuSize.X, video.H > 0 ? video.H : MenuSize.Y);
        var player = _transition;
        // The finish handler checks that this player is still current, so a video that was
        // replaced does not remove its successor.
        player.Finished += () =>
        {
            if (_transition == player)
                SkipTransition();
        };
        layer.AddChild(_transition);
        Host.AddChild(layer);
        PlaceTransition();
        // Placement follows stage resizes until SkipTransition detaches the handler.
        _stage.Stage.SizeChanged += PlaceTransition;
        _transition.Play();
        PortProbe.Video(_transition, name);
    }

    /// <summary>Ролик садится в холст меню, вписанный в окно: кадр меньше
    /// холста — по центру.</summary>
    void PlaceTransition()
    {
        if (_transition == null)
            return;
        // Letterbox gives the origin and scale that fit the menu canvas into the visible area. The
        // frame is scaled and offset by half the size difference: with origin (0,0) and scale 2, a
        // 640×480 frame becomes 1280×960 at (160,120).
        var (origin, scale) = UiScreenView.Letterbox(_stage.Stage.GetVisibleRect().Size, MenuSize);
        _transition.Size = _transitionSize * scale;
        _transition.Position = origin + (MenuSize - _transitionSize) / 2f * scale;
    }

    /// <summary>
    /// Position and size are rounded to whole pixels with invariant culture, giving for example
    /// 160,120,1280x960.
    /// </summary>
    string TransitionRect()
        => _transition == null ? "-"
            : string.Create(CultureInfo.InvariantCulture,
                $"{_transition.Position.X:0},{_transition.Position.Y:0},{_transition.Size.X:0}x{_transition.Size.Y:0}");

    void SkipTransition()
    {
        if (_transition == null)
            return;
        // Detaches the resize handler, frees the whole layer and gives input back to the top view.
        _stage.Stage.SizeChanged -= PlaceTransition;
        var layer = _transition.GetParent();
        Host.RemoveChild(layer);
        layer.QueueFree();
        _transition = null;
        if (_views.Count > 0)
            _views[^1].SetProcessUnhandledInput(true);
    }

    /// <summary>Клик или клавиша под роликом смены пропускают его.</summary>
    void StageInput(InputEvent @event)
    {
        // Only presses skip the video; the event is then marked handled so no screen sees it.
        if (_transition != null
            && @event is InputEventMouseButton { Pressed: true }
                or InputEventKey { Pressed: true })
        {
            SkipTransition();
            _stage.Stage.SetInputAsHandled();
        }
    }

    /// <summary>Строка протокола об элементе верхнего экрана: текст, кадр, ролик
    /// и список.</summary>
    void Probe(string id)
    {
        var state = _views[^1].State;
        // UNDERLAY reports only the screen's underlay frame.
        if (id == "UNDERLAY")
        {
            GD.Print($"probe screen={state.Screen.Id} id={id} text=- frame={state.Underlay ?? "-"} video=- items=-");
            return;
        }
        // Ids that are not on the screen print nothing, except BACKGROUND.
        if (!state.Screen.Elements.Any(e => e.Id == id) && id != "BACKGROUND")
            return;
        var items = "-";
        var videoRef = state.VideoOf(id);
        var video = videoRef != null ? $"{videoRef.Name}#{videoRef.Run}" : "-";
        var element = state.Screen.Elements.FirstOrDefault(e => e.Id == id);
        // Lists print their item count and the selected index as count@selected.
        if (element?.Kind is UiKind.List or UiKind.TextList)
            items = $"{state.Items(id).Count}@{state.ListSelected(id)}";
        // BACKGROUND shows the background frame, images, buttons and toggles show their current
        // frame, and other kinds show -.
        var frame = id == "BACKGROUND"
            ? state.Background.Length > 0 ? state.Background : "-"
            : element?.Kind is UiKind.Image or UiKind.Button or UiKind.Toggle
                ? state.Frame(id) ?? "-"
                : "-";
        // Text appears only for text, edit and spin elements, flattened to one token.
        var text = element?.Kind is UiKind.Text or UiKind.Edit or UiKind.Spin
            ? Flat(state.TextOf(id))
            : "-";
        GD.Print($"probe screen={state.Screen.Id} id={id} text={text} frame={frame} video={video} items={items}");
    }

    static string SystemName()
    {
        // USERNAME is read first, and USER is used when it is empty.
        var name = OS.GetEnvironment("USERNAME");
        return name.Length != 0 ? name : OS.GetEnvironment("USER");
    }

    /// <summary>Текст одним словом для протокола.</summary>
    static string Flat(string? s) => s is null ? "-" : s.Replace(' ', '_').Replace('\n', '/');

    static string List(IEnumerable<string> items)
    {
        var list = items.ToList();
        // An empty sequence prints as - so the protocol field is never blank.
        return list.Count == 0 ? "-" : string.Join(",", list);
    }

    static string? Arg(string[] args, string name)
    {
        // Returns the value after the first occurrence of the flag, or null when the flag is
        // missing or is the last argument.
        var index = Array.IndexOf(args, name);
        return index < 0 || index + 1 >= args.Length ? null : args[index + 1];
    }

    /// <summary>
    /// Maps each event kind to the element id the flow graph uses; for a group change that is the
    /// chosen member.
    /// </summary>
    static string? ElementOf(UiEvent e) => e switch
    {
        UiClicked click => click.Element,
        UiToggled toggled => toggled.Element,
        UiGroupChanged group => group.Member,
        UiListConfirmed list => list.Element,
        _ => null
    };
}
