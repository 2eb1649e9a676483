/*
 * Builds and runs the map screen. _Ready sizes a SubViewport to the IMG_MAIN slot of the screen
 * design and puts the MapView inside it. It takes the session from Session when Main supplies one,
 * otherwise it builds one from the launch arguments, then creates the surrounding panels and
 * subscribes handlers to MapView events. Later handlers (right-click cards, the capital and
 * building panels, hotseat courier offers and battle opening) rely on fields set up there: _map,
 * _host, _mapRect and _screens. They share _card, _palHidden, _buildingPanel and _battle to know
 * what is currently open. Place is subscribed to viewport resizes, and _placed records the
 * subscription so _ExitTree unsubscribes only once.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Godot;
using D2.Data;
using D2.Data.Gfx;
using D2.Data.Map;
using D2.Data.Menu;
using D2.Data.Play;
using D2.Data.Ui;
using D2.Data.Ui.Windows;
using D2.Rules.Battle;
using D2.Rules.Map;

namespace D2.Godot;

/// <summary>Экран карты: игровое поле на своём <c>SubViewport</c> в кадре карты экрана, панели вокруг него;
/// размер окна меняется без смены сцены.
/// <para>Собранную сессию передаёт <see cref="Main"/>; без неё карта собирается из аргументов запуска.</para></summary>
public partial class MapScreen : Node
{
	/// <summary>Окна, открываемые из столичной панели.</summary>
	private IScreenLogic? CapitalWindow(string screen, string capitalId)
	{
		// Without a window context, or for any screen id other than the two listed, this returns
		// null and no window opens. The building texts are loaded on first use and cached in
		// _buildingTexts.
		if (Windows is not { } windows)
			return null;
		return screen switch
		{
			"DLG_CITY_STACK" => new CityStackLogic(windows, capitalId, GameData.Content.Screens),
			"DLG_BUILD_STRUCTURE" => new BuildLogic(windows, GameData.Content.Flow, GameData.Content.Screens,
				_buildingTexts ??= BuildLogic.LoadTexts(GameData.RulesDir)),
			_ => null,
		};
	}

	/// <summary>Обновляет столичную панель и картинку столицы.</summary>
	private void SyncCapital()
	{
		if (_capitalPanel is null || _capitalLogic is null)
			return;
		// The logic refreshes the panel state before Sync, so the view draws the updated state.
		// The capital picture is redrawn afterwards.
		_capitalLogic.Refresh(_capitalPanel.State);
		_capitalPanel.Sync();
		ShowCapitalPicture();
	}

	/// <summary>Панель выбранного здания — поверх палитры, на её месте; ответ — <see cref="BuildingPanelLogic"/>.</summary>
	private void ShowBuildingPanel(string? building)
	{
		// Any existing building panel is closed first: it is detached, freed and dropped from
		// _screens, and the parked palette is put back. Passing null therefore just restores the
		// palette, and a new building replaces the old panel instead of stacking on it.
		if (_buildingPanel is not null)
		{
			RemoveChild(_buildingPanel);
			_buildingPanel.QueueFree();
			_screens.Remove(_buildingPanel);
			_buildingPanel = null;
			if (_palHidden is not null)
			{
				AddChild(_palHidden);
				_screens.Add(_palHidden);
			}
			_palHidden = null;
		}
		// After restoring, nothing new opens when there is no building, no window context or no
		// palette.
		if (building is null || Windows is not { } windows || PaletteView is not { } pal)
			return;
		// The panel reuses the palette's SlotAt, so it occupies exactly the palette's position.
		_buildingPanel = new UiScreenView
		{
			Hosted = "DLG_BUILDING",
			Name = "DLG_BUILDING",
			SlotAt = pal.SlotAt,
			SlotHost = _host,
			Logic = new BuildingPanelLogic(windows, building),
		};
		// The palette is detached but not freed. It is kept in _palHidden for re-adding, and
		// _Notification frees it if the screen is deleted while it is parked.
		RemoveChild(pal);
		_screens.Remove(pal);
		_palHidden = pal;
		AddChild(_buildingPanel);
		_screens.Add(_buildingPanel);
	}

	/// <summary>Отладочная строка столичного вида.</summary>
	private string CapitalLine()
	{
		var view = _capitalView;
		if (view is null)
			return "столицы нет";
		return $"постройка={view.Hover ?? "-"} пал={(_buildingPanel is not null ? "DLG_BUILDING" : "DLG_ISO_PAL")} анимаций={view.Animated}";
	}

	/// <summary>Столичный диалог по центру кадра карты, масштаб тот же, что у остального кадра.</summary>
	private void PlaceCapital(Vector2 size, float k)
	{
		if (_capitalView is null)
			return;
		// Centres the _host-sized design scaled by k inside size, then shifts by the map rect
		// offset scaled by k. For example, size 1600×1200, _host 800×600 and k=2 give a centring
		// term of (0,0), so the position is _mapRect.Position×2.
		_capitalView.Position = (size - _host * k) / 2 + _mapRect.Position * k;
		_capitalView.Scale = new Vector2(k, k);
	}

	/// <summary>Правый щелчок по карте снимает прежнюю карточку и открывает карточку клетки.</summary>
	private void WireCards()
	{
		// The previous card always closes; a new one opens only when the click actually hit a
		// cell.
		_map.RightButton += cell =>
		{
			CloseCard();
			if (cell is { } at)
				OpenCard(at);
		};
	}

	/// <summary>Карточка клетки, если о ней есть что сказать (<see cref="MapCards"/>); скрытое туманом не
	/// показывается. Карточка — по центру окна.</summary>
	private bool OpenCard((int X, int Y) cell)
	{
		// Returns false, opening nothing, while the AI moves, while aiming or dropping a stack,
		// with any dialog, overlay or battle open, or without a window context.
		if (_map.AiRunning || Aiming || _dropStack is not null || _dialogViews.Count > 0 || _overlay is not null || _battle is not null || Windows is not { } windows)
			return false;
		// Landmark and race names are read once on the first card and cached.
		_landmarkNames ??= MapCards.LandmarkNames(GameData.RulesDir);
		// The Hidden predicate lets MapCards produce nothing for fogged cells, so those return
		// false here.
		var card = MapCards.At(windows, _raceNames ??= RaceNames.Load(GameData.RulesDir), _landmarkNames, cell.X, cell.Y,
			(x, y) => _map.Scene.Hidden(x, y));
		if (card is null)
			return false;
		_card = new UiScreenView { Hosted = card.Screen, Name = "Card", SlotHost = _host, Logic = card.Logic };
		// The card is centred only when Centered finds a position; otherwise it keeps its default
		// slot.
		if (Centered(card.Screen) is { } center)
			_card.SlotAt = center;
		AddChild(_card);
		// The card ignores unhandled input; it is removed by _Input when the right button is
		// released.
		_card.SetProcessUnhandledInput(false);
		GD.Print($"card {cell.X},{cell.Y} окно={card.Screen} объект={card.ObjectId}");
		return true;
	}

	/// <summary>Отпущенная правая кнопка снимает открытую карточку.</summary>
	public override void _Input(InputEvent e)
	{
		// Any right-button release while a card is open closes it.
		if (_card is not null && e is InputEventMouseButton b && b.ButtonIndex == MouseButton.Right && !b.Pressed)
			CloseCard();
	}

	private void CloseCard()
	{
		var card = _card;
		if (card is null)
			return;
		// The field is cleared before detaching, so a repeated call finds no card and returns.
		_card = null;
		RemoveChild(card);
		card.QueueFree();
	}

	/// <summary>Какие портреты показаны в карточке.</summary>
	private string CardLine()
	{
		if (_card is null)
			return "карточка=-";
		// The text comes from TXT_INFO when the screen has it, else TXT_NAME. Newlines and spaces
		// become underscores so the text stays one token, and it is cut to 60 characters below.
		var text = (_card.State.Screen.Elements.Any(e => e.Id == "TXT_INFO") ? "TXT_INFO" : "TXT_NAME");
		var front = _card.State.TextOf(text) ?? "";
		front = front.Replace('\n', ' ').Replace(' ', '_');
		var leader = (_card.State.Screen.Elements.Any(e => e.Id == "ICN_LEADER_SMALL") ? _card.State.Frame("IMG_LEADER") : null) ?? "-";
		var missing = _card.MissingFrames.Count > 0 ? string.Join(",", _card.MissingFrames) : "-";
		// Collects frames of SUB_IMG_ICN_BTN* elements that UiFrameRef.Layers can split, then
		// groups them by the key's first item into "key×count" entries.
		var pictures = _card.State.Screen.Elements.Where(e => e.Id.StartsWith("SUB_IMG_ICN_BTN", StringComparison.Ordinal))
			.Select(e => _card.State.Frame(e.Id)).OfType<string>()
			.Select(f => (Frame: f, Key: UiFrameRef.Layers(f))).Where(p => p.Key is not null).ToList();
		var framedElements = _card.State.Screen.Elements.Count(e => _card.State.Frame(e.Id) is not null);
		var frames = pictures.Count == 0 ? "-" : string.Join(",",
			pictures.GroupBy(p => p.Key!.Value.Item1).Select(g => $"{g.Key}×{g.Count()}"));
		return $"карточка={_card.Hosted} текст={(front.Length > 60 ? front[..60] : front)} лидер={leader} нет_кадров={missing} "
			+ $"портреты={framedElements} в_рамке={pictures.Count} рамки={frames}";
	}

	/// <summary>Предложение своего игрока другому человеку за тем же компьютером — по одному окну за раз.</summary>
	private void CourierOffers()
	{
		var session = _map.Session;
		// Acts only in hotseat play, and only when no exit, AI turn, battle or stale dialogs are
		// pending and a viewer exists.
		if (!session.Hotseat || _leaving || _map.AiRunning || _battle is not null || _dialogsStale || Windows is not { } windows || _map.Viewer is not { } viewer)
			return;
		// окно предложения уже открыто — следующее после него
		if (_logics.Any(l => l is HotseatCourierLogic or AllianceOfferLogic or TradeOfferLogic))
			return;
		// Only offers from the viewer to another human count: alliances, exchanges, and trades.
		var offer = session.State.Offers.FirstOrDefault(o => o.From.Equals(viewer, StringComparison.OrdinalIgnoreCase)
			&& session.State.Info.Humans.Contains(o.To, StringComparer.OrdinalIgnoreCase)
			&& (o.IsAlliance || o.Exchange || o.Trade is not null));
		// Both players must exist on the map; otherwise the offer is left untouched.
		if (offer is null
			|| !session.Map.Players.TryGetValue(offer.To, out MapPlayer? addressee)
			|| !session.Map.Players.TryGetValue(offer.From, out MapPlayer? from))
			return;
		var names = _raceNames ??= RaceNames.Load(GameData.RulesDir);
		// A trade opens DLG_OFFER only if TradeOffer.Of can build it from the map, else nothing
		// opens. Alliances and exchanges open DLG_DIPLO_BOX.
		UiOpen? answer = offer.Trade is not null
			? TradeOffer.Of(offer, _map.Map) is { } trade ? new UiOpen("DLG_OFFER", CourierTrade(windows, trade, names)) : null
			: new UiOpen("DLG_DIPLO_BOX", new AllianceOfferLogic(windows, offer, names));
		if (answer is null)
			return;
		// The hotseat popup shows the addressee's turn probe first and wraps the answer window, so
		// the answer is seen by the receiving player.
		var probe = new HotseatTurnLogic(addressee, GameData.Catalog, Text, HotseatCall.Turn, from);
		GD.Print($"courier from={from.Id} to={addressee.Id} ответ={answer.Screen}");
		OpenWindow("DLG_HOTSEAT_POPUP", new HotseatCourierLogic(probe, answer));
	}

	/// <summary>Окно предложения обмена; ответ уходит в сессию, итог показывается окном сообщения.</summary>
	private TradeOfferLogic CourierTrade(WindowContext context, TradeOffer trade, IReadOnlyDictionary<string, string> raceNames)
	{
		return new TradeOfferLogic(context, trade, raceNames, TradeThingName(trade.IsItem),
			yes =>
			{
				// AnswerTradeOffer returns a refusal, or null on success.
				var refusal = _map.Session.AnswerTradeOffer(trade.From, trade.To, yes);
				if (refusal is not null && yes)
					// согласие не состоялось — предложение снимается отказом
					_map.Session.AnswerTradeOffer(trade.From, trade.To, false);
				// The trade counts as done only when accepted with no refusal, and that choice
				// picks Traded or TradeRefused for the announcement.
				var done = yes && refusal is null;
				context.Announce(done ? TurnSightKind.Traded : TurnSightKind.TradeRefused, trade.ThingId);
				var addressee = _map.Map.Players.TryGetValue(trade.To, out var p) ? p.Name : trade.To;
				GD.Print($"courier trade {trade.From}→{trade.To} принято={(done ? 1 : 0)}");
				// The result box is opened deferred, so it opens after the current callback
				// returns.
				Callable.From(() => OpenWindow("DLG_MESSAGE_BOX",
					MessageBoxLogic.For(new UiTell(TradePriceLogic.Result(context, addressee, done))))).CallDeferred();
				// The session changed, so the map and panels are reloaded from it.
				_map.Reload();
				SyncPanels();
			});
	}

	public override void _Ready()
	{
		var args = OS.GetCmdlineUserArgs();
		try
		{
			var dialogs = GameData.Content.Screens;
			var screen = dialogs.First(s => s.Id == View);
			// _host is the full design size; _mapRect is the IMG_MAIN slot in design units and is
			// reused by PlaceCapital.
			_host = new Vector2(screen.Design.Width, screen.Design.Height);
				var main = Slot(screen, "IMG_MAIN");
				_mapRect = new Rect2(main.X, main.Y, main.Width, main.Height);

			LoadSettings(args);
			// The viewport matches IMG_MAIN's pixel size, and the Stretch container scales it with
			// the frame.
			var viewport = new SubViewport { Size = new Vector2I(main.Width, main.Height) };
			viewport.HandleInputLocally = true;
			// сцена двигается каждый кадр — кадр перерисовывается каждый кадр
			viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
			_mapBox = new SubViewportContainer
			{
				Name = "Map",
				Stretch = true,
			};
			_mapBox.AddChild(viewport);
				AddChild(_mapBox);
			_map = new MapView { Standalone = false, Name = "MapView" };
			viewport.AddChild(_map);
			// A session supplied by Main takes precedence over launch arguments.
			var session = Session ?? LoadSession(args);
			var looks = session.Looks;
			// With a supplied session the viewer is Viewer. Otherwise --player "none" means no
			// viewer, any other value is taken as the id, and an absent argument picks the first
			// human player.
			var player = Session is not null ? Viewer : MapSource.Arg(args, "--player") switch
			{
				"none" => null,
				{ } id => id,
				null => looks.Map.Players.Values.FirstOrDefault(p => p.IsHuman)?.Id,
			};
			_map.Show(session, session.State.Info.ScenarioName, player);
			session.EventBattlesOnScreen = true;
			// --at is honoured only without a supplied session; otherwise the view centres on
			// StartCell, if it finds one.
			if (Session is null && MapSource.Arg(args, "--at") is { } at)
				_map.CenterOn(MapView.ParseCell(at));
			else if (StartCell(session, player) is { } start)
				_map.CenterOn(start);
			_strings = GameData.Strings(GameData.Language);
			_panel = new StrategicPanelLogic(PanelState, Text);
			_resources = new ResourcePanelLogic(PanelState);
			AddScreen(View, null, new IsoViewLogic());
			BuildMiniMap(dialogs, looks, player);
			// Each panel id is placed at its frame slot on the main screen. Ids other than the
			// three listed get no logic.
			foreach (var (id, frame) in Panels)
			{
				var rect = Slot(screen, frame);
				IScreenLogic? logic = id switch
				{
					"DLG_STRATEGIC" => _panel,
					"DLG_ISO_PAL" => PaletteLogic,
					"DLG_ISO" => _chat = new IsoChatLogic(Text),
					_ => null,
				};
				var view = AddScreen(id, new Vector2(rect.X, rect.Y), logic);
				if (id == "DLG_STRATEGIC")
					_panelView = view;
				if (id == "DLG_ISO")
					_chatView = view;
			}
			_resourceView = AddScreen("DLG_ISO_RESPOPUP", Vector2.Zero, _resources);
			ApplyResources();
				var look = Slot(dialogs.First(s => s.Id == "DLG_STRATEGIC"), "IMG_LEADER");
				var palette = Slot(screen, "IMG_PALETTE");
				// The face slot is IMG_LEADER from the DLG_STRATEGIC design, offset by the
				// position of IMG_PALETTE on the main screen.
				_faceSlot = new Rect2(palette.X + look.X, palette.Y + look.Y, look.Width, look.Height);
			if (_panelView is not null)
			{
				_panelView.Fired += Commands;
				_panelView.Released += PanelReleased;
			}
			if (PaletteView is { } pal)
				pal.Fired += events => OnWindowEvents(pal, events);
				_map.Changed += SyncPanels;
			_map.AttackRequested += OpenBattle;
			_map.Entered += OnEntered;
			_map.FortOpened += OnEntered;
			_map.CityArmyOpened += OpenCityArmy;
			WireAiTurn();
			WireCards();
			_map.SiteVisited += OnSiteVisited;
			// Confirming breaks the rod; declining drops the planned route.
			_map.RodBreakAsked += (stack, rod) => OpenWindow("DLG_MESSAGE_BOX", new MessageBoxLogic(Text("X005TA0272"),
				() => _map.ConfirmRodBreak(stack, rod), _map.DropRoute));
			_map.AllyRefused += () => OpenWindow("DLG_MESSAGE_BOX", new MessageBoxLogic(Text("X005TA0303"), null, _map.DropRoute));
			SyncPanels();
			// Lays out once now and again on every viewport resize. _placed lets _ExitTree undo
			// the subscription.
			Place();
			GetViewport().SizeChanged += Place;
			_placed = true;
			// Pending offers are shown deferred, after _Ready has finished.
			Callable.From(ShowOffers).CallDeferred();
			if (args.Contains("--check"))
			{
				// --check switches views to manual time and runs RunCheck, passing the optional
				// --shot value.
				UiScreenView.ManualTime = true;
				Failures.Run(this, () => RunCheck(MapSource.Arg(args, "--shot")), $"{nameof(MapScreen)}.{nameof(RunCheck)}");
			}
		}
		catch (Exception e) when (e is IOException or InvalidDataException or FormatException or InvalidOperationException)
		{
			// Only IO, data, format and invalid-operation errors are caught: the error is printed
			// and the app quits with code 1. Other exceptions propagate.
			GD.PrintErr(nameof(MapScreen) + ": " + e.GetType().Name + ": " + e.Message);
			GetTree().Quit(1);
		}
	}

	/// <summary>Собранная сессия, если карту показывает экран окна (<see cref="Main"/>), иначе <see langword="null"/> —
	/// карту собирают из аргументов запуска.</summary>
	public GameSession? Session { get; set; }

	/// <summary>Игрок, чьими глазами видна карта собранной сессии.</summary>
	public string? Viewer { get; set; }

	/// <summary>Сессия карты из аргументов запуска: сохранение (<c>--state</c>) или карта.</summary>
	private static GameSession LoadSession(string[] args)
	{
		// --state loads a save. Otherwise a map is loaded, and its file name without extension
		// becomes the scenario name.
		var path = MapSource.Arg(args, "--state");
		if (path is not null)
			return new GameSession(GameSave.Read(path), GameData.Content.MapArt, GameData.Book);
		var (map, file) = MapSource.LoadLooks(args);
		var scenario = Path.GetFileNameWithoutExtension(file);
		var state = new GameState(GameInfo.FromMap(scenario, map), map);
		// A .json map also brings its scenario events and sets ScenarioId; a .sg map loads events
		// and progress only when --events is given.
		if (file.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
		{
			var events = GameData.ReadScenario(file).Events;
			state = state with { Events = events, EventProgress = EventProgress.From(events), Info = state.Info with { ScenarioId = scenario } };
		}
		if (args.Contains("--events") && file.EndsWith(".sg", StringComparison.OrdinalIgnoreCase))
		{
			var events = EventLoader.Load(file);
			state = state with { Events = events, EventProgress = EventLoader.LoadProgress(file, events) };
		}
		if (MapSource.Arg(args, "--winner") is { } won)
			state = state with { Info = state.Info with { Winner = won } };
		// люди — из аргумента; иначе единственный человек — выбранный игрок, если людей ещё нет
		if (MapSource.Arg(args, "--humans") is { } people)
			state = state with { Info = state.Info with { Humans = people.Split(',', StringSplitOptions.RemoveEmptyEntries) } };
		else if (MapSource.Arg(args, "--player") is { } viewer and not "none" && state.Info.Humans.Count == 0 && map.Map.Players.ContainsKey(viewer))
			state = state with { Info = state.Info with { Humans = [viewer] } };
		return new GameSession(state, GameData.Content.MapArt, GameData.Book);
	}

	/// <summary>Клетка первого своего стека вне города, иначе — центр своей крепости.</summary>
	private static (int X, int Y)? StartCell(GameSession session, string? viewer)
	{
		if (viewer is null)
			return null;
		var map = session.Map;
		// Picks the viewer's stack that is not inside anything, choosing the lowest Id by ordinal
		// order so the choice is repeatable.
		var own = map.Stacks.Values
			.Where(s => s.Owner.Equals(viewer, StringComparison.OrdinalIgnoreCase) && s.Inside.Length == 0)
			.OrderBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
		if (own is not null)
			return (own.X, own.Y);
		// Falls back to the viewer's capital; a capital at (10,4) gives (12,6).
		if (map.Sites.FirstOrDefault(f => f.Kind == SiteKind.Capital && f.Owner.Equals(viewer, StringComparison.OrdinalIgnoreCase)) is { } fort)
			return (fort.X + 2, fort.Y + 2); // центр крепости — не по углу
		return null;
	}

	public override void _ExitTree()
	{
		// Unsubscribes only if _Ready got as far as subscribing.
		if (!_placed)
			return;
		_placed = false;
		GetViewport().SizeChanged -= Place;
	}

	/// <summary>Снятые с дерева части экрана освобождаются при удалении экрана.</summary>
	public override void _Notification(int what)
	{
		if (what != NotificationPredelete)
			return;
		// Detached nodes (panel view, resource view, parked palette, screens) are freed here,
		// since being off the tree means deleting the screen does not free them. Distinct and
		// IsInstanceValid keep a node from being queued twice or after it was freed.
		var parked = new Node?[] { _panelView, _resourceView, _palHidden }.Concat(_screens).Distinct();
		foreach (var node in parked)
			if (node is not null && GodotObject.IsInstanceValid(node) && node.GetParent() is null)
				node.QueueFree();
	}

	/// <summary>Меню карты просит сборщик сцен загрузить сохранение.</summary>
	public event Action<string>? LoadRequested;

	/// <summary>Меню карты просит сборщик сцен выйти из сеанса — в меню.</summary>
	public event Action? QuitRequested;

	/// <summary>Атака принимается отдельным боем — экран боя поверх карты.</summary>
	private void OpenBattle(string attackerId, string defenderId) => OpenBattle(attackerId, defenderId, null);

	/// <summary>Вариант фона боя броском из Crt; следующий бросок тоже расходуется.</summary>
	private static int BackgroundDraw(GameSession session, BattleState state)
	{
		var gfx = GameData.Content.Gfx;
		var place = MapBattle.PlaceOf(session.Map, state.DefenderGroup);
		// The variant is the roll modulo the place's variant count: a roll of 17 with 4 variants
		// gives 1. The extra roll advances the Crt stream by two per battle.
		var variant = session.Crt.Next() % BattleScene.BackgroundVariants(gfx, place);
		session.Crt.Next();
		return variant;
	}

	/// <summary>Бой на карте: сначала вор, затем вызов защитника, иначе бой сразу.<para><paramref name="variant"/> —
	/// заранее выбранный вариант фона.</para></summary>
	private void OpenBattle(string attackerId, string defenderId, int? variant)
	{
		var session = _map.Session;
		// Only one battle at a time, and none without a book.
		if (_battle is not null || session.Book is null)
			return;
		// A thief takes precedence. CallDefender receives the battle start as a continuation, and
		// a true result means it will start the battle itself later.
		if (OpenThief(attackerId, defenderId))
			return;
		if (CallDefender(defenderId, () => OpenBattleNow(attackerId, defenderId, variant)))
			return;
		OpenBattleNow(attackerId, defenderId, variant);
	}
}
