/*
 * Handles the strategic map screen's AI turns, the game settings and the capital view. Map events
 * for AI turns are wired once: a wait panel shows the current AI lord, each AI battle runs as an
 * auto-played battle screen, and the turn resumes after that screen's end sequence closes. The
 * battle state moves through three fields in order: StartAiBattleScreen sets _battle and
 * _aiBattle, CloseAiBattle clears them and stores _aiBattleEnding, and EndAiBattle consumes it.
 * While the capital is open, the capital panel takes the command panel's place in the tree and in
 * _screens, and CoverPalette locks the palette buttons whenever the map is covered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using D2.Data;
using D2.Data.Ui;
using D2.Data.Map;
using D2.Data.Menu;
using D2.Data.Play;
using D2.Data.Ui.Windows;
using D2.Rules.Battle;
using D2.Rules.Map;
using Godot;
using BattleLog = System.Collections.Generic.IReadOnlyList<D2.Rules.Battle.TurnRecord>;

namespace D2.Godot;

public partial class MapScreen : Node
{
	/// <summary>
	/// Created on the first AI start and reused on later turns.
	/// </summary>
	UiScreenView _waitView;
	AiWaitLogic _wait;
	/// <summary>
	/// Request of the AI battle shown on screen; it is non-null only between StartAiBattleScreen
	/// and CloseAiBattle.
	/// </summary>
	MapView.AiBattle _aiBattle;
	(BattleScreen, BattleScreen.EndSnapshot)? _aiBattleEnding;
	/// <summary>
	/// Null means settings live only in memory and SaveSettings writes nothing.
	/// </summary>
	string _settingsPath;
	UiNavigator _panelNav;
	UiScreenView _capitalPanel;
	CapitalPanelLogic _capitalLogic;
	CapitalView _capitalView;
	CapitalArt _capitalArt;
	IReadOnlyDictionary<string, BuildingText> _buildingTexts;
	UiScreenView _buildingPanel;
	UiScreenView _palHidden;
	UiScreenView _card;
	IReadOnlyDictionary<string, string> _landmarkNames;
	/// <summary>
	/// Screen whose IMG_PALETTE slot gives the position of the AI wait panel.
	/// </summary>
	const string View = "DLG_ISO_VIEW";
	SubViewportContainer _mapBox;
	MapView _map;
	Vector2 _host;
	Rect2 _mapRect;
	MiniMapView _mini;
	Rect2 _miniRect;
	StrategicPanelLogic _panel;
	Sprite2D _face;
	PanelFace _faceLook;
	Rect2 _faceSlot;
	Vector2 _faceOffset;
	ResourcePanelLogic _resources;
	UiScreenView _panelView;
	UiScreenView _resourceView;
	bool _placed;
	BattleScreen _battle;
	bool _battleEnded;
	/// <summary>
	/// Static, so its value is shared by every MapScreen instance.
	/// </summary>
	static bool _clicksDone;
	bool _leaving;
	((int, int)?, string, bool, bool)? _cursorKey;
	bool _capitalMusic;
	(int, int)? _highlightCell;
	DiplomacyModel _diplo;
	UiScreenView _diploPanel;
	UiScreenView _diploField;
	IReadOnlyDictionary<string, string> _diploRaces;
	UiScreenView _goldView;
	string _dropStack;
	SpellAim _dropInput;
	UiScreenView _dropPanel;
	const string ExchangeCursor = "EXCHANGE";
	string _exchangeStack;
	SpellAim _exchangeInput;
	UiScreenView _exchangePanel;
	Node2D _exchangeMarkNode;
	GivenWatch _givenWatch;
	GameSession _givenSession;
	NoticeWatch _noticeWatch;
	GameSession _noticeSession;
	UiScreenView _overlay;
	bool _endQueued;
	HashSet<string> _conquered;
	(string, int)? _turnAnnounced;
	bool _resumeQueued;
	IScreenLogic _resumeLogic;
	(string, int)? _upgradesFor;
	SkillTexts _skillTexts;
	BattleState _eventBattleCalled;
	bool _defenderCalled;
	MapPaletteLogic _paletteLogic;
	IsoChatLogic _chat;
	UiScreenView _chatView;
	string _rodStack;
	SpellAim _rodInput;
	UiScreenView _rodPanel;
	Node2D _rodMarkNode;
	(int, int)? _rodTarget;
	(string, int, int)? _rodAfterWalk;
	IReadOnlyDictionary<string, SpellText> _spellTexts;
	string _aimSpell;
	UiScreenView _aimPanel;
	Node2D _aimArea;
	SpellAim _aimInput;
	AimView _aimView;
	AnimatedCursor _cursor;
	const string AimChannel = "aim";
	(string Hero, string Item)? _aimItem;
	const int SpellAreaLayer = 895;
	const int SpellFogLayer = 1590;
	UiNavigator _dialogs;
	bool _dialogsStale;
	SaveGameLogic _saving;
	WindowContext _windowContext;
	UnitFaces _faces;
	StackTexts _stackTexts;
	RulesTexts _ruleTexts;
	ThiefTexts _thiefTexts;
	IReadOnlyDictionary<string, string> _raceNames;
	GameSession _summarySession;
	/// <summary>
	/// Re-enabled on the command panel when an AI turn finishes.
	/// </summary>
	const string EndTurnButton = "BTN_END_TURN";
	/// <summary>
	/// Each call adds every handler again, so it must run once per map. AiPopupOpen is a callback
	/// that the map queries, not an event.
	/// </summary>
	void WireAiTurn()
	{
		ApplySettings(_settings, preview: false);
		GameAudio.Of(this).PlayMap();
		_map.AiStarted += OnAiStarted;
		_map.AiPlayer += OnAiPlayer;
		_map.AiBattleRequested += OpenAiBattle;
		_map.AiOfferRequested += (o) => ShowOffers();
		_map.AiPopupRequested += ShowAiPopups;
		_map.AiPopupOpen = () => AiPopupShowing;
		_map.AiTurnFinished += OnAiFinished;
		_map.AiBattleEnded += EndAiBattle;
	}
	/// <summary>Конец боя хода ИИ: неслышанные сообщения идут в очередь перед продолжением хода.</summary>
	void EndAiBattle(BattleState state, int heard, Action resume)
	{
		// With no AI battle screen waiting to close, the notes are played on the map and the turn
		// resumes at once.
		if (_aiBattleEnding is not { } ending) { _map.PlayBattleNotes(state, heard); resume(); return; }
		var (battle, end) = ending;
		_aiBattleEnding = null;
		GD.Print($"aibattle ending сообщений={state.Notes.Count - heard}");
		var resumed = false;
		// Closed, TreeExiting and the catch path can all call this, so the flag makes the AI turn
		// resume at most once.
		void Resume() { if (resumed) return; resumed = true; resume(); }
		try
		{
			battle.Closed += Resume; battle.TreeExiting += Resume;
			// The AI turn continues only when this kept screen closes or leaves the tree.
			battle.PlayEnd(end, _map.UnitRaceType, battle.ShowEnd);
		}
		catch (Exception e) { Failures.Report(this, "MapScreen.EndAiBattle", e); Resume(); }
	}
	void LoadSettings(string[] args)
	{
		_settingsPath = MapSource.Arg(args, "--settings") ?? (args.Contains("--check") ? null : ProjectSettings.GlobalizePath("user://settings.json"));
		_settings = (_settingsPath == null
			? new MapSettings(1, 1, true, 83, 80, 66, 3, false, false, true, true, true, 2, true, false, "sharp", true, true, true, true, false, true, true, false, 0, true)
			: MapSettings.Load(_settingsPath)).Clamped();
		// Static copy of the banner flag; SaveBanners writes it back when it changes.
		MapPalette.Banners = _settings.Banners;
	}
	void SaveSettings()
	{
		// Only I/O and permission errors are logged and swallowed; any other exception propagates.
		try { if (_settingsPath != null) _settings.Save(_settingsPath); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { GD.PrintErr($"MapScreen: настройки не записаны ({_settingsPath}): {e.Message}"); }
	}
	/// <summary>Сохраняет только флажок знамён: он меняется вне диалога.</summary>
	void SaveBanners()
	{
		// Returns early when the flag is unchanged, so nothing is written.
		if (_settings.Banners == MapPalette.Banners) return;
		_settings = _settings with { Banners = MapPalette.Banners };
		SaveSettings();
		GD.Print($"settings знамёна={(_settings.Banners ? 1 : 0)}");
	}
	void ApplySettings(MapSettings settings, bool preview = false)
	{
		_settings = settings.Clamped();
		PortProbe.Av?.Settings(_settings.PlayerSpeed, _settings.OpponentSpeed, _settings.BattleSpeed, _settings.BattleAnim, _settings.StackSmoothScroll, _settings.SmoothScroll, _settings.AnimatedIso);
		_map.WalkSpeed = MapSettings.SpeedFactor(_settings.PlayerSpeed);
		// Under --check the AI speed is fixed at 40 whatever the settings say.
		_map.AiSpeed = OS.GetCmdlineUserArgs().Contains("--check") ? 40f : MapSettings.SpeedFactor(_settings.OpponentSpeed);
		_map.AiAnimate = _settings.PlayAiMoves;
		GameAudio.Of(this).Apply(_settings, preview);
		// The setting is a percentage, so 80 gives a volume of 0.8.
		_map.AckVolume = _settings.Acknowledgements / 100f;
		_map.RegionCount = _settings.AudioRegions;
		_map.AnimatedIso = _settings.AnimatedIso;
		_map.Clouds = _settings.IsoClouds;
		_map.ScrollDelayMs = _settings.ScrollSpeed;
		_map.StackSmooth = _settings.StackSmoothScroll;
		_map.SmoothScroll = _settings.SmoothScroll;
	}
	MapOptionsLogic OptionsLogic() => new(_settings,
		(settings) =>
		{
			// The dialog's banner value is ignored and the current flag is kept, because banners
			// are toggled outside the dialog. preview: true is passed on to the audio.
			ApplySettings(settings with { Banners = _settings.Banners },preview: true);
			SaveSettings();
			GD.Print($"settings скорость={_settings.PlayerSpeed} противник={_settings.OpponentSpeed} ходы_ИИ={(_settings.PlayAiMoves ? 1 : 0)} " +
				$"итоги={(_settings.ShowTurnSummary ? 1 : 0)} автосохранение={(_settings.AutoSave ? 1 : 0)} " +
				$"прокрутка={_settings.ScrollSpeed} за_отрядом={(_settings.StackSmoothScroll ? 1 : 0)} между_действиями={(_settings.SmoothScroll ? 1 : 0)} " +
				$"фоны={_settings.AudioRegions} " +
				$"голоса={_settings.Acknowledgements} слабая={(_settings.LowEndVideoCard ? 1 : 0)}");
		}, Text, inGame: true);
	void OnAiStarted()
	{
		// Reset before the first AI player is reported, so the previous lord's face is not shown.
		_waitState = AiWaitState.Empty;
		if (_waitView == null)
		{
			var slot = Slot(GameData.Content.Screens.First(s => s.Id == View), "IMG_PALETTE");
			_wait = new AiWaitLogic(() => _waitState);
			_waitView = new UiScreenView { Hosted = "DLG_STRAT_WAIT", Name = "DLG_STRAT_WAIT",
				SlotAt = new Vector2(slot.X, slot.Y), SlotHost = _host, Logic = _wait };
			AddChild(_waitView);
		}
		ShowAiPanels();
		SyncWait();
	}
	void ShowAiPanels()
	{
		ShowMap(false, true);
		if (_panelView != null) _panelView.Visible = false;
		if (_face != null) _face.Visible = false;
		// The wait panel is visible but takes no unhandled input.
		if (_waitView != null) { _waitView.Visible = true; _waitView.SetProcessUnhandledInput(false); }
		CoverPalette();
	}
	void OnAiPlayer(string playerId)
	{
		// The lord is null when the player is unknown or there is no rule book; the wait state is
		// still replaced.
		var lord = _map.Map.Players.TryGetValue(playerId, out var player) && _map.Session.Book is { } book
			? AiWaitLogic.LordFace(player, book) : null;
		_waitState = new AiWaitState(lord);
		SyncWait();
		GD.Print($"aiplayer {playerId} лорд={lord ?? "-"}");
	}
	void SyncWait()
	{
		if (_waitView == null || _wait == null) return;
		_wait.Refresh(_waitView.State);
		_waitView.Sync();
	}
	/// <summary>Бой ИИ показывается как обычный бой с автопроигрыванием: просчитывается до победителя сразу.</summary>
	void OpenAiBattle(MapView.AiBattle request)
	{
		var session = _map.Session;
		// With a battle screen already open or no rule book, the request is answered at once
		// through AutoLog.
		if (_battle != null || session.Book == null) { request.Done(AutoLog(request)); return; }
		// When CallDefender keeps the continuation and returns true, the battle opens later
		// through it and the AI panels are restored meanwhile; otherwise the battle opens now.
		if (CallDefender(request.State.DefenderGroup,() => OpenAiBattleNow(request))) { ShowAiPanels(); return; }
		OpenAiBattleNow(request);
	}
	void OpenAiBattleNow(MapView.AiBattle request)
	{
		var session = _map.Session;
		var state = request.State;
		// Checked again because a deferred call can run after another battle has opened.
		if (_battle != null || session.Book == null) { request.Done(AutoLog(request)); return; }
		try { StartAiBattleScreen(request, session, state); }
		catch
		{
			// A half-built screen is unhooked and freed and all AI battle state is cleared before
			// the exception is rethrown.
			var orphan = _battle;
			if (orphan != null)
			{
				orphan.Closed -= CloseAiBattle;
				orphan.EndReached -= CloseAiBattle;
				if (orphan.GetParent() == this) RemoveChild(orphan);
				orphan.QueueFree();
			}
			_battle = null;
			_aiBattle = null;
			_aiBattleEnding = null;
			ShowAiPanels();
			throw;
		}
	}
	void StartAiBattleScreen(MapView.AiBattle request, GameSession session, BattleState state)
	{
		_aiBattle = request;
		ShowMap(false);           // автобой, как бы ни открыли
		if (_waitView != null) _waitView.Visible = false;
		_battle = new BattleScreen { Name = "Battle", Standalone = false, Prepared = state,
			Rules = session.Book.Rules, Rng = session.Rng,
			PlaceName = MapBattle.PlaceOf(session.Map, state.DefenderGroup),
			PlayerIsAttacker = false, OwnsAttackerStack = false, Flipped = _settings.FlippedBattle,
			OwnName = session.OwnName, BackgroundVariant = BackgroundDraw(session, state), CardLogic = BattleCard(),
			LevelMarks = BattleLevelMarks() };
		var screen = _battle;
		// Resolving plays the session automatically with no turn limit and returns its log.
		request.Resolve = () => { screen.Session.Auto = true; screen.Session.PlayOut(int.MaxValue); return screen.Session.Log; };
		// Both events lead to CloseAiBattle; the second call finds _battle null and does nothing.
		_battle.Closed += CloseAiBattle;
		_battle.EndReached += CloseAiBattle;
		AddChild(_battle);
		GD.Print($"aibattle start attacker={state.AttackerGroup} defender={state.DefenderGroup} units={state.Units.Count} " +
			$"place={_battle.PlaceName} flip={(_battle.Flipped ? 1 : 0)} bg={_battle.BackgroundVariant}");
		// Deferred so the screen enters the tree first. The screen is captured: a battle that ended
		// before the call ran has had _battle cleared, and its end screen still waits to be closed.
		if (OS.GetCmdlineUserArgs().Contains("--check")) Callable.From(() => screen.AutoFinish()).CallDeferred();
	}
	/// <summary>Без окна бой просчитывается сразу: так стоит и план, заказанный картой.</summary>
	static BattleLog AutoLog(MapView.AiBattle request) => request.Resolve?.Invoke();
	void CloseAiBattle()
	{
		var screen = _battle;
		// Returns when the other end event has already closed the battle.
		if (screen == null || _aiBattle == null) return;
		_battle = null;
		var request = _aiBattle;
		_aiBattle = null;
		screen.Closed -= CloseAiBattle;
		screen.EndReached -= CloseAiBattle;
		GD.Print($"aibattle end winner={screen.Session.Winner ?? "-"} turns={screen.Session.Log.Count}");
		// The end snapshot is taken before Done so that EndAiBattle can play the end later.
		// NotesHeard tells the map how many notes were already heard.
		_aiBattleEnding = (screen, screen.BeforeEnd());
		request.Done(screen.Session.Log, screen.NotesHeard);
	}
	async Task AiTurnDone()
	{
		// Polls once per frame for up to 120 s of wall-clock time while the AI runs and shows no
		// offer.
		var began = DateTime.UtcNow;
		while (_map.AiRunning && !_map.AiOfferShowing && (DateTime.UtcNow - began).TotalSeconds < 120)
		{
			// Окно события или предупреждения перекрывают карту: ждать под ними нельзя — конец хода
			// «только что передал ход» идёт по карте, которую уже закрыл диалог.
			if (_overlay is { Hosted: "DLG_EVENT_POPUP" or "DLG_HOTSEAT_POPUP" } shown)
			{
				GD.Print($"aipopup ok {shown.Hosted}");
				// Event and hotseat popups are dismissed automatically so the AI turn can proceed.
				DismissPopups();
			}
			CloseChats();
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		}
		// A turn still running after the timeout ends the process with exit code 1.
		if (_map.AiRunning && !_map.AiOfferShowing) { GD.PrintErr($"MapScreen: ход ИИ не кончился за {120} с — зависла передача хода?"); GetTree().Quit(1); }
		// Three more frames pass before returning.
		for (int i = 0; i < 3; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
	}
	void OnAiFinished()
	{
		if (_waitView != null)
		{
			// Logs the final content of the wait panel.
			var aiLord = _waitView.State;
			GD.Print($"aiwait лидер={aiLord.Frame("IMG_LEADER") ?? "-"} имя={(aiLord.TextOf("TXT_LEADER_NAME") is { Length: > 0 } n ? n : "-")} " +
				$"лорд={aiLord.Frame("IMG_LORD_FACE") ?? "-"}");
		}
		if (_waitView != null) _waitView.Visible = false;
		if (_panelView != null) { _panelView.Visible = true; _panelView.State.SetEnabled(EndTurnButton, true); _panelView.RenewButtons(); }
		ShowMap(true);
		SyncPanels();
		CoverPalette();
		ShowOffers();
		// Under --check a failed AI turn ends the process with code 1.
		if (_map.AiFailed && OS.GetCmdlineUserArgs().Contains("--check")) GetTree().Quit(1);
	}
	/// <summary>
	/// Built on first use and rooted at DLG_STRATEGIC.
	/// </summary>
	UiNavigator PanelNav => _panelNav ??= new UiNavigator(GameData.Content.Flow, "DLG_STRATEGIC", UiPhase.Game);
	bool CapitalOpen => _capitalPanel != null;
	void OpenCapital(string capitalId = null)
	{
		// Does nothing while the capital is open, a spell is being aimed, a drop is pending, there
		// is no window context or there is no command panel.
		if (CapitalOpen || Aiming || _dropStack != null || Windows is not { } windows || _panelView == null) return;
		if (capitalId == null)
			capitalId = _map.Map.Sites.FirstOrDefault(s => s.Kind == SiteKind.Capital && s.Owner.Equals(_map.Viewer, StringComparison.OrdinalIgnoreCase))?.Id;
		if (capitalId == null) return;
		// Keeps the navigator in step with the capital button when the strategic panel is on top.
		if (PanelNav.Top == "DLG_STRATEGIC") PanelNav.Activate("BTN_CAPITAL");
		_capitalLogic = new CapitalPanelLogic(windows, capitalId);
		var pos = _panelView.SlotAt ?? Vector2.Zero;
		_capitalPanel = new UiScreenView { Hosted = "DLG_CAPITAL", Name = "DLG_CAPITAL",
			SlotAt = pos, SlotHost = _host, Logic = _capitalLogic };
		_capitalPanel.Fired += CapitalCommands;
		_capitalPanel.Released += CapitalPanelReleased;
		// The command panel leaves the tree and _screens and the capital panel takes its place;
		// CloseCapital reverses this.
		RemoveChild(_panelView); _screens.Remove(_panelView);
		AddChild(_capitalPanel);
		_screens.Add(_capitalPanel);
		if (_capitalArt == null)
			_capitalArt = CapitalArt.Load(GameData.FromGame("data/ui/capital.json"));
		// The picture reacts only while no dialog view is open.
		_capitalView = new CapitalView { Name = "Capital", Active = () => _dialogViews.Count == 0 };
		_capitalView.Hovered += ShowBuildingPanel;
		var capital = capitalId;
		_capitalView.Clicked += () => { ShowBuildingPanel(null); OpenWindow("DLG_BUILD_STRUCTURE", CapitalWindow("DLG_BUILD_STRUCTURE", capital)); };
		_capitalView.RightClicked += (building) =>
		{
			if (Windows is not { } context) return;
			ShowBuildingPanel(null);
			OpenWindow("DLG_R_C_BUILDING", new BuildingCardLogic(context, building, _buildingTexts ??= BuildLogic.LoadTexts(GameData.RulesDir)));
		};
		AddChild(_capitalView);
		// Placed directly after the map box, so it draws above the map and below the palette.
		MoveChild(_capitalView, _mapBox.GetIndex() + 1);   // над картой и под палитрой
		ShowCapitalPicture();
		var pals = CoverPalette();
		var city = windows.Map.Players[windows.Map.Sites.First(s => s.Id == capitalId).Owner];
		GD.Print($"capital open {capitalId} слоёв={_capitalView.Counts.PanesDrawn} нет={_capitalView.Counts.Missing} пал_выкл={pals} " +
			$"постройки={string.Join(",", city.Buildings.DefaultIfEmpty("-"))}");
		ShowMap(_dialogViews.Count == 0, true);
		SyncPanels();
	}
	/// <summary>
	/// True only when the panel is visible, registered in _screens and no AI turn is running.
	/// </summary>
	bool CommandPanelShown => _panelView is { Visible: true } p && _screens.Contains(p) && !_map.AiRunning;
	/// <summary>Пока карту закрывает окно или панель приказов не показана, кнопки приказов заблокированы;
	/// возвращает число заблокированных кнопок.</summary>
	int CoverPalette()
	{
		var panel = PaletteView;
		if (panel == null) return 0;
		// If CoveredPalette holds four ids and a dialog covers the map, all four are disabled and
		// 4 is returned.
		var open = !CoversMap && CommandPanelShown;
		foreach (var id in CoveredPalette)
			panel.State.SetEnabled(id, open);
		panel.Sync();
		return open ? 0 : CoveredPalette.Length;
	}
	void ShowCapitalPicture()
	{
		if (_capitalView == null || _capitalLogic == null || _capitalArt == null || Windows is not { } windows) return;
		var player = windows.Map.Players[windows.Map.Sites.First(s => s.Id == _capitalLogic.CapitalId).Owner];
		// A race missing from the economy gives race type -1.
		int raceType = _map.Session.Book.Economy.Races.TryGetValue(player.RaceId, out var race) ? race.RaceType : -1;
		_capitalView.Show(_capitalArt.Visible(raceType, player.Buildings), GameData.Content.Gfx, GameData.GfxRoot);
	}
	void CloseCapital()
	{
		var panel = _capitalPanel;
		if (panel == null || _panelView == null) return;
		_capitalPanel = null;
		_capitalLogic = null;
		// Removal is deferred because this can run from the panel's own Fired handler through
		// CapitalCommands.
		Callable.From(() =>
		{
			RemoveChild(panel);
			panel.QueueFree();
		}).CallDeferred();
		// Dropped from _screens at once, even though the node leaves the tree only later.
		_screens.Remove(panel);
		AddChild(_panelView);
		_screens.Add(_panelView);
		ShowBuildingPanel(null);
		_capitalView?.QueueFree();
		_capitalView = null;
		CoverPalette();
		ShowMap(_dialogViews.Count == 0, true);
		SyncPanels();
	}
	void CapitalCommands(IReadOnlyList<UiEvent> events)
	{
		foreach (var ev in events)
		{
			if (ev is not UiClicked) continue;
			var id = ev.Element;
			// Clicks that the capital logic does not allow in the current panel state are skipped.
			if (_capitalLogic is not { } logic || !logic.Allows(id,_capitalPanel.State)) continue;
			if (id == "BTN_RESEARCH_SPELL") { OpenResearch(); return; }
			if (id == "BTN_EXIT_CAPITAL")
			{
				var visitor = logic.VisitorId;
				// LeaveFort returns a refusal text, or null when the visitor may leave. With no
				// visitor there is a refusal, and the capital stays open.
				var refusal = visitor.Length > 0 ? _map.Session.LeaveFort(visitor) : "нет гостя";
				if (refusal != null) { GD.Print($"panel exit refused {visitor} {refusal.Replace(' ', '_')}"); continue; }
				CloseCapital();
				// After closing, the view focuses on the stack that left the capital.
				FocusStack(visitor);
				return;
			}
			var step = PanelNav.Activate(id);
			if (step == null) continue;
			GD.Print($"panel {step.Action} {step.From}.{step.Element} -> {step.Target ?? "-"}");
			// A close step back to the strategic panel closes the capital.
			if (step.Action == UiFlowAction.Close && step.Target == "DLG_STRATEGIC") { CloseCapital(); return; }
			if (step.Action == UiFlowAction.Open && step.Target is { } target)
			{
				// The navigator step is undone because the window is opened through OpenWindow
				// instead.
				PanelNav.Pop();
				ShowBuildingPanel(null);
				OpenWindow(target,CapitalWindow(target,logic.CapitalId));
			}
		}
	}
	/// <summary>Щелчок по лидеру-гостю на панели столицы открывает армию города.</summary>
	void CapitalPanelReleased(int x, int y)
	{
		// Ignored when there is no visitor or a dialog is open.
		if (_capitalLogic is not { } logic || logic.VisitorId.Length == 0 || _dialogViews.Count > 0) return;
		var slot = GameData.Content.Screens.First(s => s.Id == "DLG_CAPITAL").Elements.First(e => e.Id == "IMG_LEADER").Rect;
		// Half-open hit test: x must lie in [X, Right) and y in [Y, Bottom).
		if (x < slot.X || x >= slot.Right || y < slot.Y || y >= slot.Bottom) return;
		ShowBuildingPanel(null);
		OpenCityArmy(logic.CapitalId);
	}
}
