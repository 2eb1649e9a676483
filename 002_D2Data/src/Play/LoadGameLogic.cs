/*
 * Runs a load-game list screen: on open it works out which list and description elements the
 * template has, fills the list with save slots from the directory (filtered by kind when given)
 * and selects the first. Selecting a row shows its description, and confirming it or clicking load
 * passes its path to the load callback unless the hot-seat rule refuses it. Open must run first,
 * because Handle, Refusal and Selected all index into the slots it reads.
 */
using D2.Data.Menu;
using D2.Data.Ui;

namespace D2.Data.Play;

/// <summary>Select → description. Load → hand the path to whoever owns a session (SlotsScreenX.cs:35-36).
/// Slots loads any MGL; Host/Join only host-saves, as the screen flips on its own HOT_SEAT var.</summary>
public sealed class LoadGameLogic(string dir, Action<string> load,
    bool? hotseat = null, SaveKind? kind = null) : IScreenLogic
{
    /// <summary>
    /// Every index check compares against this list, so list indexes at or past its end are
    /// ignored.
    /// </summary>
    private IReadOnlyList<SaveSlot> _slots = [];
    private string _list = TemplateWord.TLBOX_GAME_LIST, _description = TemplateWord.TXT_DESCRIPTION;

    public void Open(UiScreenState ui)
    {
        // Templates that have TLBOX_GAME_SLOT switch to that list and to TXT_DESC; all others keep
        // the defaults.
        if (ui.Screen.Elements.Any(e => e.Id == TemplateWord.TLBOX_GAME_SLOT))
        {
            _list = TemplateWord.TLBOX_GAME_SLOT;
            _description = TemplateWord.TXT_DESC;
        }
        _slots = new List<SaveSlot>(SaveSlots.List(dir).Where(s => kind == null || s.Kind == kind)).AsReadOnly();
        ui.SetItems(_list, new List<string>(_slots.Select(SaveText.Row)).AsReadOnly());
        // With no slots nothing is selected and the description keeps its template text.
        if (_slots.Count == 0) return;
        ui.Select(_list, 0);
        ui.SetText(_description, SaveText.Describe(_slots[0]));
    }

    public void Handle(UiEvent e, UiScreenState ui)
    {
        switch (e)
        {
            case UiListSelected s when s.Element == _list && s.Index < _slots.Count:
                ui.SetText(_description, SaveText.Describe(_slots[s.Index]));
                return;
            case UiListConfirmed c when c.Element == _list && c.Index < _slots.Count
                                     && RefusalOf(_slots[c.Index]) == null:
                load(_slots[c.Index].Path);
                return;
            case UiClicked { Element: TemplateWord.BTN_LOAD } when Selected(ui) is { } pick && RefusalOf(pick) == null:
                load(pick.Path);
                return;
        }
    }

    /// <summary>Фильтр кнопки LOAD (SlotsScreenX.cs:18,35): на Host/Join кликом не пускает файл, не отвечающий роли.</summary>
    public bool Allows(string element, UiScreenState ui)
        => element != TemplateWord.BTN_LOAD && Refusal(element, ui) == null;

    /// <summary>
    /// Only the load button and the list can be refused, and only while a row is selected.
    /// </summary>
    public string? Refusal(string element, UiScreenState ui)
        => (element == TemplateWord.BTN_LOAD || element == _list) && Selected(ui) is { } pick
            ? RefusalOf(pick) : null;

    /// <summary>
    /// A null hotseat passes every slot. For example, a one-human save under hotseat true gets
    /// X006TA0033.
    /// </summary>
    private string? RefusalOf(SaveSlot slot) => hotseat switch
    {
        true when slot.Humans < 2 => TemplateWord.X006TA0033, /* WRN_NO_TCPIP2 */
        false when slot.Humans > 1 => TemplateWord.X006TA0037,  /* WRN_TCPIP2_FOUND */
        _ => null,
    };

    /// <summary>
    /// Negative or past-the-end indexes give null.
    /// </summary>
    private SaveSlot? Selected(UiScreenState ui)
    {
        int i = ui.ListSelected(_list);
        return i >= 0 && i < _slots.Count ? _slots[i] : null;
    }
}

/// <summary>Element ids and text ids the load screen templates use, named as they are.</summary>
internal static class TemplateWord
{
    public const string TLBOX_GAME_LIST = "TLBOX_GAME_LIST";
    public const string TLBOX_GAME_SLOT = "TLBOX_GAME_SLOT";
    public const string TXT_DESC = "TXT_DESC";
    public const string TXT_DESCRIPTION = "TXT_DESCRIPTION";
    public const string BTN_LOAD = "BTN_LOAD";
    public const string X006TA0033 = "X006TA0033";
    public const string X006TA0037 = "X006TA0037";
}
