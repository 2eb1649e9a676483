/*
 * Builds the list of races the player can pick for a new game, lets the next and previous arrows
 * step through it, and redraws the race art and caption on each step. Open filters the candidates,
 * sorts them by Ring and makes sure Setup.Race is one of them. Handle moves Setup.Race cyclically
 * and plays a transition video when the two races sit side by side in Ring. Show writes the race's
 * saga scenario and campaign into Setup in saga mode, then sets the underlay, images and
 * description. Handle and Show rely on Open having filled _races first.
 */
namespace D2.Data.Menu;

using System;
using System.Collections.Generic;
using System.Linq;
using D2.Data.Game;
using D2.Data.Play;
using D2.Data.Ui;

// Выбор расы.
internal sealed class ChooseRaceLogic(MenuContext context) : IScreenLogic {
	private const string NextText = "X100TA0129";
	private const string PreviousText = "X100TA0128";
	private const int Empire = 0;
	private const int Elves = 5;
	private const string RaceTemplate = "X005TA0484";
	private const string NotAvailable = "X005TA0479";

	private readonly MenuContext _context = context;
	private int[] _races = [];

	// Сага каждой расы.
	private static readonly Dictionary<int, string> SagaOfRace = new() {
		[Empire] = "C000CC0002",
		[3] = "C000CC0003",
		[2] = "C000CC0004",
		[1] = "C000CC0005",
		[Elves] = "C000CC0006",
	};

	/// <summary>
	/// Finds the campaign whose Id is the race's saga id and that has at least one chapter, so Show
	/// can safely read Chapters[0]. Returns null for a race missing from SagaOfRace or when no such
	/// campaign is loaded.
	/// </summary>
	private CampaignInfo? Saga(int race) =>
		SagaOfRace.TryGetValue(race, out var id)
			? _context.Catalog.Campaigns.FirstOrDefault(c => c.Id == id && c.Chapters.Count > 0)
			: null;

	public void Open(UiScreenState ui) {
		// A saga offers the races whose saga exists; otherwise the playable races of the scenario's
		// players. A limit set by the custom campaign choice narrows either list. The order follows
		// Ring, so the arrows step through neighbours.
		var offered = _context.Setup.Saga
			? SagaOfRace.Where(HasSaga).Select(p => p.Key)
			: _context.Catalog.Races.Where(r => r.Playable).Select(r => r.Type);
		// The scenario's own race list filters only outside saga mode, and only when that list is
		// non-empty.
		if (!_context.Setup.Saga && _context.Setup.Scenario.Races is { Count: > 0 } races) {
			offered = offered.Where(races.Contains);
		}
		if (_context.Setup.RaceLimit is { Count: > 0 } limit) {
			offered = offered.Where(limit.Contains);
		}
		// Races found in Ring take their Ring index and the rest go last with int.MaxValue.
		// OrderBy is stable, so those keep their order. Example: offered {2, 0, 5} gives Ring
		// indices 4, 0, 2, so the result is [0, 5, 2].
		_races = [.. offered.Distinct().OrderBy(t => Array.IndexOf(Ring, t) is var i and >= 0 ? i : int.MaxValue)];

		foreach (var arrow in Arrows(ui)) {
			// With fewer than two races there is nothing to step to, so the arrows are hidden and
			// Handle ignores clicks.
			ui.SetHidden(arrow.Id, _races.Length < 2);
		}
		// An empty list leaves Setup.Race as it was and draws nothing.
		if (_races.Length == 0) {
			return;
		}

		// A race kept from an earlier setup stays picked only if it is still on offer.
		if (!_races.Contains(_context.Setup.Race)) {
			_context.Setup.Race = _races[0];
		}
		Show(ui);
	}

	public UiScreen Shape(UiScreen screen) {
		ArgumentNullException.ThrowIfNull(screen);

		// Стрелки рисуются поверх раскадровки: она идёт первой.
		return screen with {
			Elements = [.. screen.Elements.OrderBy(e => e.Id == UiScreenState.BackgroundId ? 0 : 1)],
		};
	}

	public void Handle(UiEvent e, UiScreenState ui) {
		if (e is not UiClicked || _races.Length < 2) {
			return;
		}

		var text = ui.Screen.Elements.First(x => x.Id == e.Element).TextId;
		var step = text == NextText ? 1 : text == PreviousText ? -1 : 0;
		if (step == 0) {
			return;
		}

		var from = _context.Setup.Race;
		// Adding Length before the modulo keeps the index non-negative. Example: races [0, 5, 2],
		// from 0, step -1: (0 - 1 + 3) % 3 = 2, which gives race 2.
		var to = _races[(Array.IndexOf(_races, from) + step + _races.Length) % _races.Length];
		_context.Setup.Race = to;
		Show(ui);

		// The video name joins the two race codes. For races that are not neighbours, null is
		// passed instead.
		var video = Neighbours(from, to) ? "GOD_" + Code(from) + "2" + Code(to) : null;
		ui.SetVideo("BACKGROUND", video, false);
	}

	private void Show(UiScreenState ui) {
		// Only saga mode with an existing saga changes Setup.Scenario and Setup.Campaign.
		// Otherwise they are left untouched.
		var saga = _context.Setup.Saga ? Saga(_context.Setup.Race) : null;
		if (saga != null) {
			_context.Setup.Scenario = saga.Chapters[0].Scenario;
			_context.Setup.Campaign = new CampaignRun(saga.Id, 0, saga.Chapters.Count, false);
		}

		var race = _context.Catalog.Race(_context.Setup.Race);

		ui.SetUnderlay("DLG_CHOOSE_RACE_GOD" + race.Code + "_BG");

		// Races missing from WaterOfRace pass null as the image.
		ui.SetImage("IMG_WATER", WaterOfRace.GetValueOrDefault(_context.Setup.Race), UiImageAlign.Fit);

		ui.SetImage("IMG_FIREFLY",
			_context.Setup.Race == Empire ? "_FIREFLY_HUMAN" : null, UiImageAlign.Fit);

		// A race with an empty TitleText shows the NotAvailable text instead.
		var name = _context.Text(race.TitleText.Length > 0 ? race.TitleText : NotAvailable);
		ui.SetText("TXT_RACE_DESC", _context.Text(RaceTemplate).Replace("%RACE%", name, StringComparison.Ordinal));
	}

	private bool HasSaga(KeyValuePair<int, string> p) => Saga(p.Key) != null;

	// Кольцо смены рас.
	private static readonly int[] Ring = [Empire, 1, Elves, 3, 2];

	private static readonly Dictionary<int, string> WaterOfRace = new() {
		[1] = "_WATER_UNDEAD",
		[Empire] = "_WATER_HUMAN",
		[2] = "_WATER_HERETIC",
	};

	private string Code(int type) => _context.Catalog.Race(type).Code;

	/// <summary>
	/// Two races are neighbours when their Ring positions differ by one, or by Length - 1 for the
	/// wrap-around. Example: Empire at index 0 and race 2 at index 4 differ by 4, so they count as
	/// neighbours.
	/// </summary>
	private static bool Neighbours(int a, int b) {
		var x = Array.IndexOf(Ring, a);
		var y = Array.IndexOf(Ring, b);
		return Math.Abs(x - y) == 1 || Math.Abs(x - y) == Ring.Length - 1;
	}

	/// <summary>
	/// Arrows are found by their text id, not by element id.
	/// </summary>
	private static IEnumerable<UiElement> Arrows(UiScreenState ui) => ui.Screen.Elements
		.Where(e => e.TextId is NextText or PreviousText);
}
