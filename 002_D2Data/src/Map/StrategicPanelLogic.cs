using System;
using System.Globalization;
using D2.Data.Menu;
using D2.Data.Ui;

namespace D2.Data.Map;

/// <summary>
/// The leader face, his line and the buttons under it.
/// </summary>
public sealed class StrategicPanelLogic : IScreenLogic
{
    /// <summary>
    /// Text ids looked up through the text function. Stats carries %COLOR%, %MOVE1% and %MOVE2%,
    /// and NameLine carries %NAME%.
    /// </summary>
    const string Stats = "X005TA0396";
    const string Black = "X005TA0397";
    const string Red = "X005TA0398";
    const string NameLine = "X005TA0399";


    /// <summary>
    ///     What the panel shows this instant - the world's figures, recomputed after every move.
    /// </summary>
    public StrategicPanelLogic(Func<MapPanelState> state, Func<string, string> text)
    {
        state_ = state;
        text_ = text;
    }

    Func<MapPanelState> state_;
    Func<string, string> text_;

    /// <summary>
    /// Open only draws the current state. Handle ignores events because this panel reflects state
    /// and changes nothing.
    /// </summary>
    public void Open(UiScreenState ui) => Refresh(ui);
    public void Handle(UiEvent e, UiScreenState ui) { }

    /// <summary>
    ///     With a leader every button responds; without one only End Turn, Options, Capital and
    ///     Diplomacy do.
    /// </summary>
    public bool Allows(string element, UiScreenState ui) =>
        state_().LeaderName.Length > 0 || element is
            "BTN_END_TURN" or "BTN_OPTIONS" or "BTN_CAPITAL" or "BTN_DIPLOMACY";

    public void Refresh(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);

        var panel = state_();
        ui.SetImage("IMG_LEADER", panel.LeaderFace, UiImageAlign.Fit);
        // An empty LeaderName means no leader, so the name and stats lines are blanked instead of
        // filled with empty values.
        ui.SetText("TXT_LEADER_NAME", panel.LeaderName.Length == 0 ? ""
            : text_(NameLine).Replace("%NAME%", panel.LeaderName));
        ui.SetText("TXT_LEADER_STATS", panel.LeaderName.Length == 0 ? ""
            : text_(Stats)
                .Replace("%COLOR%", text_(panel.MoveLeft == 0 ? Red : Black))
                .Replace("%MOVE1%", panel.MoveLeft.ToString(CultureInfo.InvariantCulture))
                .Replace("%MOVE2%", panel.MoveMax.ToString(CultureInfo.InvariantCulture)));
        ui.SetText("TXT_TURNNB", panel.Turn.ToString(CultureInfo.InvariantCulture));

        // These flags only enable the buttons. Allows separately limits clicks by whether a leader
        // exists.
        ui.SetEnabled("BTN_EXCHANGE", panel.CanExchange);
        ui.SetEnabled("BTN_NEXT_LEADER", panel.CanNextLeader);
        ui.SetEnabled("BTN_CONT_MOVE", panel.CanContinueMove);
        ui.SetEnabled("BTN_DROP_ROD", panel.CanDropRod);
        ui.SetEnabled("BTN_WAND_SCROLL", panel.CanWandScroll);
        ui.SetEnabled("BTN_GUARD", panel.CanGuard);
    }
}
