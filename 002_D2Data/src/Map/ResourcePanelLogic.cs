using System;
using System.Globalization;
using D2.Data.Menu;
using D2.Data.Ui;
using D2.Rules.Map;

namespace D2.Data.Map;

/// <summary>
/// The gold and the five resource totals beside it. Which numbers they
/// show is decided upstream; this only writes them.
/// </summary>
public sealed class ResourcePanelLogic : IScreenLogic
{
    public ResourcePanelLogic(Func<MapPanelState> state) => state_ = state;
    Func<MapPanelState> state_;


    public void Open(UiScreenState ui) => Refresh(ui);
    public void Handle(UiEvent e, UiScreenState ui) { }

    public void Refresh(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);

        // The state is read once, so all six totals come from one snapshot.
        var bank = state_().Bank;
        ui.SetText("TXT_GOLD", Number(bank.Gold));
        // Element names keep their colour words: ROUGE is infernal, JAUNE life, ORANGE death,
        // BLANC runic and BLUE grove.
        ui.SetText("TXT_ROUGE", Number(bank.Infernal));
        ui.SetText("TXT_JAUNE", Number(bank.Life));
        ui.SetText("TXT_ORANGE", Number(bank.Death));
        ui.SetText("TXT_BLANC", Number(bank.Runic));
        ui.SetText("TXT_BLUE", Number(bank.Grove));
    }

    /// <summary>
    /// Invariant formatting keeps the digits and the minus sign the same under any UI culture.
    /// </summary>
    static string Number(long value) => value.ToString(CultureInfo.InvariantCulture);
}
