/*
 * Lets the player choose how much gold to give the selected lord as tribute. Amount starts at zero
 * and moves in steps of GoldPerPoint, between zero and the own gold rounded down to a whole step.
 * OK with a positive amount calls GiveGold, closes the window, shows any refusal and notifies the
 * shared model. Open sets the texts and portraits once, while Refresh redraws only the counter and
 * button states.
 */
using D2.Data.Menu;
using D2.Rules.Map;
using D2.Data.Play;

namespace D2.Data.Ui.Windows;

/// <summary>
/// Экран дани золотом: портреты обоих владетелей и счётчик со стрелками, шаг
/// которого — курс сделки. OK передаёт выбранную сумму выбранному владетелю.
/// </summary>
public sealed class GiveResourceLogic(DiplomacyModel model) : IWindowLogic
{
	public const string Screen = "DLG_GIVE_RESOURCE";

	private readonly DiplomacyModel _model = model;

	private readonly UiRequests _requests = new();

	/// <summary>Сколько золота передаётся. Начало — ноль.</summary>
	public long Amount { get; private set; }

	public UiRequest? TakeRequest() => _requests.Take();

	public string Summary => $"дань={Amount}";

	/// <summary>Один щелчок добавляет курс сделки, а не одну монету.</summary>
	private long Step => _model.Context.Session.RequireBook().Diplomacy.GoldPerPoint;

	/// <summary>
	/// Example: 250 gold with a step of 100 gives Max 200, so Up can never pass the gold actually
	/// held.
	/// </summary>
	private long Max => _model.Players[0].Bank.Gold / Step * Step;

	/// <summary>Разрешены все элементы, кроме OK и отмены.</summary>
	public bool Allows(string element, UiScreenState ui) => element is not ("BTN_OK" or "BTN_CANCEL");

	public void Open(UiScreenState ui)
	{
		ArgumentNullException.ThrowIfNull(ui);
		WindowContext context = _model.Context;
		MapPlayer self = _model.Players[0];
		MapPlayer selected = _model.SelectedPlayer;
		ui.SetText("TXT_ACTION", UiTemplate.Fill(context.Text("X005TA0329"),
			("PLAYER", selected.Name)));
		ui.SetText("TXT_INFO", context.Text("X005TA0322"));
		ui.SetImage("IMG_FACE1", LordFaces.Small(_model.RaceType(self), self.Face), UiImageAlign.Fit);
		ui.SetImage("IMG_FACE2", LordFaces.Small(_model.RaceType(selected), selected.Face), UiImageAlign.Fit);
		Refresh(ui);
	}

	public void Handle(UiEvent e, UiScreenState ui)
	{
		if (e is UiClicked { Element: var element })
		{
			switch (element)
			{
				case "BTN_UP":
					Amount = Math.Min(Max, Amount + Step);
					break;
				case "BTN_DOWN":
					Amount = Math.Max(0, Amount - Step);
					break;
				case "BTN_CANCEL":
					_requests.Add(new UiClose());
					return;
				// The guard means OK at zero matches no case and just redraws.
				case "BTN_OK" when Amount > 0:
					string? refusal = _model.Context.Session
						.GiveGold(_model.Players[0].Id, _model.SelectedPlayer.Id, Amount);
					// The close request is queued before the refusal message, so the host receives
					// them in that order.
					_requests.Add(new UiClose());
					if (refusal is not null)
					{
						_requests.Add(new UiTell(refusal));
					}

					_model.Notify();
					return;
			}
		}

		// Up, Down and any unmatched click end here. Cancel and OK return earlier and skip the
		// redraw.
		Refresh(ui);
	}

	private void Refresh(UiScreenState ui)
	{
		ui.SetText("TXT_GOLD", $"{Amount}");
		ui.SetEnabled("BTN_UP", Amount < Max);
		ui.SetEnabled("BTN_DOWN", Amount > 0);
		ui.SetEnabled("BTN_OK", Amount > 0);
	}
}
