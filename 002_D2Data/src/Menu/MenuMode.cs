using D2.Data.Ui;
using D2.Data.Ui.Windows;

namespace D2.Data.Menu;

/// <summary>A mode menu: marks itself as the current mode when it opens, then reports each
/// element clicked there.</summary>
internal sealed class MenuModeLogic(Action mark, Action<string>? clicked = null) : IScreenLogic
{
    public void Open(UiScreenState ui) => mark();

    public void Handle(UiEvent e, UiScreenState ui)
    {
        // Only clicks are reported. Other events are ignored, and with no callback clicks go
        // nowhere.
        if (e is UiClicked click) clicked?.Invoke(click.Element);
    }
}

/// <summary>Shows a message box's text; with <c>okOnly</c>, sets the box's buttons for OK alone.</summary>
public sealed class MessageLogic(string text, bool okOnly = false) : IScreenLogic
{
    public void Open(UiScreenState ui)
    {
        // Each step is skipped when the box lacks that element, so boxes without TXT_INFO or
        // BTN_OK still open.
        if (ui.Screen.Elements.Any(e => e.Id == "TXT_INFO")) ui.SetText("TXT_INFO", text);
        if (okOnly && ui.Screen.Elements.Any(e => e.Id == "BTN_OK")) MessageBoxLogic.Buttons(ui, false);
    }

    public void Handle(UiEvent e, UiScreenState ui) { }
}
