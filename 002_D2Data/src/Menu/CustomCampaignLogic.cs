/*
 * Lists custom campaigns that have at least one chapter and shows the chapter count, leader level,
 * author and race art of the selected one. On BTN_LOAD, Choose sets up Setup to start the
 * campaign's first chapter. It turns saga mode off, clears Carry and sets RaceLimit to the
 * campaign's race, which ChooseRaceLogic.Open then uses to narrow its list.
 */
namespace D2.Data.Menu;

using System;
using System.Collections.Generic;
using System.Linq;
using D2.Data.Game;
using D2.Data.Play;
using D2.Data.Ui;
using D2.Data.Ui.Windows;

// Загрузка пользовательской кампании: список, сведения о выбранной и запуск её первой миссии.
internal sealed class CustomCampaignLogic(MenuContext context) : IScreenLogic {
	private const string List = "TLBOX_GAME_SLOT";
	private readonly MenuContext _context = context;
	private IReadOnlyList<CampaignInfo> _campaigns = [];

	public void Open(UiScreenState ui) {
		// Taken once per Open. List indexes refer to this snapshot.
		_campaigns = [.. _context.Catalog.Campaigns.Where(c => c.Custom && c.Chapters.Count > 0)];
		ui.SetItems(List, _campaigns.Select(c => UiTemplate.Fill(_context.Text("X005TA0739"),
			("NAME", c.Name), ("RACE", _context.Text(_context.Catalog.Race(c.Race).NameText)))).ToList());
		// Load is disabled for an empty list, and Allows blocks it as well.
		ui.SetEnabled("BTN_LOAD", _campaigns.Count > 0);
		if (_campaigns.Count == 0) {
			return;
		}

		ui.Select(List, 0);
		Show(ui, 0);
	}

	public void Handle(UiEvent e, UiScreenState ui) {
		switch (e) {
			case UiListSelected selected when e.Element == List:
				Show(ui, selected.Index);
				break;
			case UiClicked {
				Element: "BTN_LOAD",
			}:
				var index = ui.ListSelected(List);
				// A selection index outside the snapshot, including a negative one, is ignored.
				if (index >= 0 && index < _campaigns.Count) {
					Choose(_campaigns[index]);
				}

				break;
		}
	}

	public bool Allows(string element, UiScreenState ui) =>
		element != "BTN_LOAD" || _campaigns.Count > 0;

	private void Show(UiScreenState ui, int index) {
		if (index < 0 || index >= _campaigns.Count) {
			return;
		}

		var campaign = _campaigns[index];
		ui.SetText("TXT_QTY", campaign.Chapters.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
		ui.SetText("TXT_LEVEL", campaign.LeaderLevel.ToString(System.Globalization.CultureInfo.InvariantCulture));
		ui.SetText("TXT_AUTHOR", campaign.Author);
		ui.SetImage("IMG_RACE_1", "DLG_HOTSEAT_LOBBY_RACE_R" + _context.Catalog.Race(campaign.Race).Art, UiImageAlign.Fit);
	}

	private void Choose(CampaignInfo campaign) {
		_context.Setup.Saga = false;
		_context.Setup.Scenario = campaign.Chapters[0].Scenario;
		// The last argument is true here, while ChooseRaceLogic.Show passes false for sagas.
		_context.Setup.Campaign = new CampaignRun(campaign.Id, 0, campaign.Chapters.Count, true);
		_context.Setup.Carry = null;
		_context.Setup.RaceLimit = [campaign.Race];
	}
}
