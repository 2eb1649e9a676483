using D2.Data.Menu;

using System.Globalization;

namespace D2.Data.Ui.Windows;

/// <summary>
/// Попап золота — <c>DLG_ISO_GOLDPOPUP</c>. Кнопок на нём нет, панель лишь
/// выводит текущую сумму золота.
/// </summary>
public sealed class GoldPanelLogic(Func<long> gold) : IScreenLogic
{
	public const string Screen = "DLG_ISO_GOLDPOPUP";

	public void Open(UiScreenState ui) => Refresh(ui);

	public void Handle(UiEvent e, UiScreenState ui)
	{
	}

	public void Refresh(UiScreenState ui)
	{
		ArgumentNullException.ThrowIfNull(ui);
		// The invariant culture keeps the number's format independent of the machine's locale. The
		// sum is read fresh through the delegate on every refresh.
		ui.SetText("TXT_GOLD", gold().ToString(CultureInfo.InvariantCulture));
	}
}
