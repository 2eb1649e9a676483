/*
 * Quest log window that lists the viewer's log entries and shows the popup text and image of the
 * event effect each entry points to. Open fills the list, or a single placeholder line when the
 * log is empty, then selects and shows the last entry. A list selection shows that entry again,
 * and the close button queues a close request.
 */
using D2.Data.Menu;
using D2.Rules.Map;

namespace D2.Data.Ui.Windows;

public sealed class QuestLogLogic : IWindowLogic, IScreenLogic
{
    public const string Screen = "DLG_QUEST_LOG";
    private const string List = "LBOX_LOGS";
    private readonly WindowContext _context;
    private readonly UiRequests _requests = new();

    public QuestLogLogic(WindowContext context)
    {
        _context = context;
        // -1 means nothing has been shown yet, and it stays -1 when the log is empty.
        Selected = -1;
    }

    public UiRequest? TakeRequest() => _requests.Take();

    /// <summary>
    /// Recomputed on every access, so Open and Show each filter the session log again by the
    /// viewer, case-insensitively, keeping the log's order.
    /// </summary>
    public IReadOnlyList<QuestLogEntry> Entries =>
        _context.Session.State.EventProgress.Log
            .Where(l => l.PlayerId.Equals(_context.Viewer, StringComparison.OrdinalIgnoreCase)).ToList();

    public int Selected { get; private set; }

    public string Summary => $"журнал={Entries.Count} выбрано={Selected}";

    public bool Allows(string element, UiScreenState ui) => element != "BTN_CLOSE";

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        var entries = Entries;
        ui.SetItems(List,
            entries.Count == 0
                ? [_context.Text("X005TA0916")]
                : entries.Select(e => UiTemplate.Fill(_context.Text("X005TA0912"),
                    ("TYPE", _context.Text("X005TA0913")), ("TURN", e.Turn))).ToList());
        if (entries.Count == 0) return;
        ui.Select(List, entries.Count - 1);
        Show(ui, entries.Count - 1);
    }

    public void Handle(UiEvent e, UiScreenState ui)
    {
        switch (e)
        {
            case UiClicked { Element: "BTN_CLOSE" }:
                _requests.Add(new UiClose());
                break;
            // Out-of-range indexes are ignored by Show. That includes selecting the placeholder
            // row when there are no entries.
            case UiListSelected { Element: List } selected:
                Show(ui, selected.Index);
                break;
        }
    }

    private void Show(UiScreenState ui, int index)
    {
        var entries = Entries;
        if (index < 0 || index >= entries.Count) return;
        Selected = index;
        var entry = entries[index];
        // Both sides are cleared first, so an earlier entry's image does not stay when the new
        // entry has no image or uses the other side.
        ui.SetImage("IMG_LEFTSIDE", null, UiImageAlign.Fit);
        ui.SetImage("IMG_RIGHTSIDE", null, UiImageAlign.Fit);
        // The effect is null when no event has the id, EffectNum falls outside its effects, or the
        // effect is not a popup. The text then becomes empty.
        var effect = _context.Session.State.Events.Events
            .FirstOrDefault(ev => ev.Id.Equals(entry.EventId, StringComparison.OrdinalIgnoreCase))
            is { } found && entry.EffectNum >= 0 && entry.EffectNum < found.Effects.Count
                ? found.Effects[entry.EffectNum] as PopupEffect
                : null;
        ui.SetText("TXT_TEXT", effect?.Text ?? "");
        if (effect?.Image is not { Length: > 0 } image) return;
        string frame = D2.Data.Play.EventPopupLogic.GfxFrame("Events", image);
        // Left-side images are drawn as they are, while any other image is mirrored on the right
        // side.
        if (effect.LeftSide) ui.SetImage("IMG_LEFTSIDE", frame, UiImageAlign.Center);
        else ui.SetImage("IMG_RIGHTSIDE", UiFrameRef.Mirrored(frame), UiImageAlign.Center);
    }
}
