/*
 * Lists every catalog scenario by name. Each selection stores that scenario in Setup and shows its
 * description, map size and up to four race icons. Open selects the first entry, Handle follows
 * changes in the slot list, and Allows keeps BTN_LOAD blocked while Setup.Scenario is null.
 */
namespace D2.Data.Menu;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using D2.Data.Game;
using D2.Data.Ui;

// Выбор сражения: одиночка.
internal sealed class ChooseSkirmishLogic(MenuContext context) : IScreenLogic {
	private const string List = "TLBOX_GAME_SLOT";
	private const string MapSizeText = "X005TA0478";

	private readonly MenuContext _context = context;

	private static readonly string[] RaceImages = ["IMG_RACE_1", "IMG_RACE_2", "IMG_RACE_3", "IMG_RACE_4"];

	// Картинка есть не у каждой расы: остальных прячем.
	private static readonly HashSet<string> IconRaces = new(StringComparer.Ordinal) {
		"HU", "HE", "UN", "DW", "EL",
	};

	/// <summary>
	/// Joins "GOD" with the race code for codes in IconRaces, so "HU" becomes "GODHU". Any other
	/// code gives null.
	/// </summary>
	internal static string? Icon(string code) => IconRaces.Contains(code) ? "GOD" + code : null;

	public void Open(UiScreenState ui) {
		ui.SetItems(List, _context.Catalog.Scenarios.Select(s => s.Name).ToList());
		// With no scenarios the list stays empty and Setup.Scenario keeps its previous value.
		if (_context.Catalog.Scenarios.Count == 0) {
			return;
		}

		ui.Select(List, 0);
		Show(ui, 0);
	}

	public void Handle(UiEvent e, UiScreenState ui) {
		if (e is UiListSelected && e.Element == List) {
			Show(ui, ((UiListSelected)e).Index);
		}
	}

	public bool Allows(string element, UiScreenState ui) =>
		element != "BTN_LOAD" || _context.Setup.Scenario != null;

	private void Show(UiScreenState ui, int index) {
		var scenario = _context.Catalog.Scenarios[index];
		_context.Setup.Scenario = scenario;

		ui.SetText("TXT_DESCRIPTION", scenario.Description);
		var size = scenario.MapSize.ToString(CultureInfo.InvariantCulture);
		// The single MapSize value fills both placeholders, so 48 puts 48 into %X% and %Y%.
		ui.SetText("TXT_MAP_SIZE", _context.Text(MapSizeText).Replace("%X%", size, StringComparison.Ordinal).Replace("%Y%", size, StringComparison.Ordinal));

		// Slots past the scenario's race count get a null icon. Races beyond the fourth are not
		// shown.
		for (var i = 0; i < RaceImages.Length; i++) {
			var icon = i < scenario.Races.Count
				? ChooseSkirmishLogic.Icon(_context.Catalog.Race(scenario.Races[i]).Code)
				: null;
			ui.SetImage(RaceImages[i], icon, UiImageAlign.Fit);
		}
	}
}
