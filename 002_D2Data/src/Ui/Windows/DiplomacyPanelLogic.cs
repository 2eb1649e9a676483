/*
 * Builds the diplomacy panel from a shared DiplomacyModel, taking Players[0] as the panel's own
 * lord and SelectedPlayer as the partner. Clicks become UiRequest objects, which the host drains
 * one at a time through TakeRequest. Deals that need confirmation are wrapped in UiAsk callbacks.
 * Each callback makes the session call only once confirmed, then records LastResult and usually
 * calls _model.Notify. Each click that passes the guard in Handle ends with Refresh, so button
 * states follow the model after every action.
 */
using D2.Data.Menu;
using D2.Rules.Map;
using D2.Data.Play;
using D2.Rules.Magic;

namespace D2.Data.Ui.Windows;

/// <summary>
/// Панель дипломатии: портрет выбранного владетеля и кнопки сделок с ним —
/// обмен картой, обмен предметами и заклинаниями, дань золотом, предложение и
/// разрыв союза.
/// </summary>
public sealed class DiplomacyPanelLogic(
	DiplomacyModel model,
	IReadOnlyDictionary<string, SpellText>? spellTexts = null) : IWindowLogic
{
	public const string Screen = "DLG_DIPLOMACY";

	/// <summary>
	/// Holds opened windows, messages and questions until the host takes them.
	/// </summary>
	private readonly UiRequests _requests = new();

	private DiplomacyModel _model = model;

	private readonly IReadOnlyDictionary<string, SpellText>? _spellTexts = spellTexts;

	public UiRequest? TakeRequest() => _requests.Take();

	/// <summary>Итог последней сделки для сводки.</summary>
	public string? LastResult { get; private set; }

	/// <summary>
	/// Spaces in LastResult become underscores so the summary stays space-separated fields, for
	/// example "ждёт ответа" shows as "ждёт_ответа". A null result shows as "-".
	/// </summary>
	public string Summary => "панель выбран=" + _model.SelectedPlayer.Id
		+ " итог=" + (LastResult ?? "-").Replace(' ', '_');

	public void Open(UiScreenState ui) => Refresh(ui);

	public void Resume(UiScreenState ui) => Refresh(ui);

	public bool Allows(string element, UiScreenState ui) => element == "BTN_BACK";

	/// <summary>Правый щелчок по портрету открывает карточку того же владетеля.</summary>
	public void RightPress(int x, int y, UiScreenState ui)
	{
		ArgumentNullException.ThrowIfNull(ui);
		// The portrait must exist on the screen before the hit test runs, so a layout without it
		// ignores right clicks.
		if (ui.Screen.Elements.Any(e => e.Id == "IMG_LORD_FACE") &&
			SiteLogicLists.Inside(ui, "IMG_LORD_FACE", x, y))
		{
			_requests.Add(new UiOpen("DLG_R_C_PLAYER",
				new PlayerCardLogic(_model.Context, _model.SelectedPlayer.Id)));
		}
	}

	public void Refresh(UiScreenState ui)
	{
		ArgumentNullException.ThrowIfNull(ui);
		WindowContext context = _model.Context;
		MapPlayer self = _model.Players[0];
		MapPlayer selected = _model.SelectedPlayer;
		// Selected == 0 means no partner is chosen. All deal buttons are then disabled, and the
		// label uses the no-selection text.
		bool nobody = _model.Selected == 0;
		ui.SetImage("IMG_LORD_FACE", LordFaces.Small(_model.RaceType(selected), selected.Face), UiImageAlign.Fit);
		ui.SetText("TXT_LABEL1", nobody ? context.Text("X005TA0325")
			: UiTemplate.Fill(context.Text("X005TA0324"),
				("LORDNAME", selected.Name)));
		ui.SetText("TXT_LABEL2", "");
		foreach (string element in new[] { "BTN_TRADE_ITEM", "BTN_TRADE_SPELL", "BTN_GIVE_RESS", "BTN_EXCHANGE_FOG" })
		{
			ui.SetEnabled(element, !nobody);
		}

		// Propose is enabled only without an alliance and break only with one, so at most one of
		// the two is ever active.
		bool allied = !nobody && _model.Allies(self, selected);
		ui.SetEnabled("BTN_PROPOSE_ALLIANCE", !nobody && !allied);
		ui.SetEnabled("BTN_BREAK_ALLIANCE", allied);
	}

	public void Handle(UiEvent e, UiScreenState ui)
	{
		// Non-click events and clicks with no partner chosen return here, before Refresh.
		if (e is not UiClicked { Element: var element } || _model.Selected == 0)
		{
			return;
		}

		WindowContext context = _model.Context;
		MapPlayer self = _model.Players[0];
		MapPlayer selected = _model.SelectedPlayer;
		GameBook book = context.Session.RequireBook();

		switch (element)
		{
			case "BTN_GIVE_RESS":
				// Tribute moves in steps of GoldPerPoint. With GoldPerPoint 100 and 99 gold, the
				// tribute screen could never rise above zero, so it is not opened.
				if (self.Bank.Gold < book.Diplomacy.GoldPerPoint)
				{
					Tell("X005TA0317");
				}
				else
				{
					_requests.Add(new UiOpen(GiveResourceLogic.Screen, new GiveResourceLogic(_model)));
				}

				break;
			case "BTN_EXCHANGE_FOG":
				if (!_model.Peaceful(self, selected))
				{
					_requests.Add(new UiTell(UiTemplate.Fill(
						context.Text("X005TA0597"), ("WHAT", context.Text("X160TA0005")))));
				}
				else if (self.LastMapExchange(selected.Id) is { } last && last >= context.Map.Turn)
				{
					Tell("X160TA0023");
				}
				else
				{
					_requests.Add(new UiAsk(context.Text("X160TA0006"), () =>
					{
						ProposalResult proposal = context.Session.ProposeExchangeMapBy(self.Id, selected.Id);
						// Refusal text wins. Otherwise the tri-state Accepted is recorded, with
						// null meaning the other side has not answered yet.
						LastResult = proposal.Refusal
							?? (proposal.Accepted switch { true => "обмен областями", false => "отказ обмена областями", null => "ждёт ответа" });
						if (proposal.Refusal is { } refused)
						{
							_requests.Add(new UiTell(refused));
						}
						else
						{
							if (proposal.Accepted is { } accepted)
							{
								_requests.Add(new UiTell(UiTemplate.Fill(
									context.Text(accepted ? "X160TA0009" : "X160TA0010"),
									("PLAYER", selected.Name),
									("RACE", _model.RaceName(selected)))));
							}

							// Here Notify runs only when there was no refusal, unlike the alliance
							// branches, which always notify.
							_model.Notify();
						}
					}));
				}

				break;
			case "BTN_TRADE_ITEM":
				_requests.Add(new UiOpen("DLG_TRADE_ITEM",
					new TradeItemLogic(context, selected.Id, context.ItemTexts ?? StackTexts.Empty)));
				break;
			case "BTN_PROPOSE_ALLIANCE":
				// Alliance with a lord not at peace is blocked only for non-human partners. Human
				// players listed in session info can always be asked.
				if (!_model.Peaceful(self, selected) && !context.Session.State.Info.Humans.Contains(selected.Id,
					StringComparer.OrdinalIgnoreCase))
				{
					_requests.Add(new UiTell(UiTemplate.Fill(
						context.Text("X005TA0597"), ("WHAT", context.Text("X005TA0600")))));
				}
				else
				{
					_requests.Add(new UiAsk(UiTemplate.Fill(context.Text("X005TA0462"),
						("NAME", selected.Name), ("RACE", _model.RaceName(selected))), () =>
					{
						// The announcement and message appear only for a definite answer. A null
						// offer just records "ждёт ответа".
						bool? offer = context.Session.ProposeAllianceBy(self.Id, selected.Id);
						LastResult = offer switch { true => "союз", false => "отказ", null => "ждёт ответа" };
						if (offer is { } accepted)
						{
							context.Announce(accepted
								? TurnSightKind.AllianceMade : TurnSightKind.AllianceRefused, selected.Id);
							_requests.Add(new UiTell(UiTemplate.Fill(context.Text(accepted ? "X005TA0290" : "X005TA0300"),
								("PLAYER", selected.Name), ("RACE", _model.RaceName(selected)))));
						}

						_model.Notify();
					}));
				}
				break;
			case "BTN_BREAK_ALLIANCE":
				_requests.Add(new UiAsk(
					UiTemplate.Fill(context.Text("X005TA0319"), ("PLAYER", selected.Name)), () =>
				{
					string? refusal = context.Session.BreakAllianceBy(self.Id, selected.Id);
					LastResult = refusal ?? "союз разорван";
					// AllianceBroken is announced only when the session returns no refusal.
					// Refusal text goes to LastResult but is not shown to the player.
					if (refusal == null)
					{
						context.Announce(TurnSightKind.AllianceBroken, selected.Id);
					}

					_model.Notify();
				}));
				break;
			case "BTN_TRADE_SPELL":
				// Summon spells and ids missing from the book do not count, so a player holding
				// only those is told there is nothing to trade.
				if (!self.KnownSpells.Any(s => book.Spells.TryGetValue(s, out Spell? spell) &&
					spell.Category != SpellCategory.Summon))
				{
					Tell("X005TA0505");
				}
				else if (_spellTexts is not null)
				{
					_requests.Add(new UiOpen("DLG_CAST_SPELL",
						new TradeSpellLogic(context, selected.Id, _spellTexts)));
				}

				break;
		}

		Refresh(ui);
	}

	private void Tell(string id) => _requests.Add(new UiTell(_model.Context.Text(id)));
}
