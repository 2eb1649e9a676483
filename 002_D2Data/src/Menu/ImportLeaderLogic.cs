/*
 * Runs the window for choosing a stored leader to import. Leaders from the leaders directory are
 * listed after one fixed first row, so list row n maps to _leaders[n - 1]. Open must run first,
 * because it fills the list that every other handler reads. Button states are recomputed after
 * each selection change, deletion and return from a child window. The result is reported only
 * through pick.Chosen, just before a close request.
 */
using D2.Data.Leaders;
using D2.Data.Ui;
using D2.Data.Ui.Windows;
using D2.Rules.Magic;

namespace D2.Data.Menu;

internal sealed class ImportLeaderLogic : IWindowLogic
{
    private MenuContext context;   
    private LeaderPick pick;   
    private const string List = "LBOX_LEADERS";
    private const int CellHeight = 93;
    private const int FaceHeight = 85;
    private const int TextX = 88;
    private const int CellWidth = 189;

    private readonly UiRequests _requests;
    /// <summary>
    /// Holds the leaders from the last Load, in list order. Row 0 of the list box is the fixed
    /// first card, so it has no entry here.
    /// </summary>
    private IReadOnlyList<StoredLeader> _leaders;
    private UiScreenState? _ui;

    public ImportLeaderLogic(MenuContext context, LeaderPick pick)
    {
        this.context = context;
        this.pick = pick;
        _requests = new UiRequests();
        _leaders = Array.Empty<StoredLeader>();
    }

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        _ui = ui;
        ui.SetText("TXT_SUGG_LEVEL", UiTemplate.Fill(context.Text("X005TA0733"), ("LEVEL", pick.SuggestedLevel)));
        Load(ui);
        // FindIndex gives -1 when no file matches pick.CurrentFile, ignoring case, so the + 1
        // selects row 0. A match at index 2 selects row 3.
        var index = _leaders.ToList().FindIndex(l =>
            l.FileName.Equals(pick.CurrentFile, StringComparison.OrdinalIgnoreCase));
        ui.Select(List, index + 1);
        Buttons(ui);
    }

    public void Handle(UiEvent e, UiScreenState ui)
    {
        switch (e)
        {
            case UiListSelected { Element: List }:
                Buttons(ui);
                break;
            case UiClicked { Element: "BTN_OK" }:
                Choose(ui);
                break;
            case UiClicked { Element: "BTN_CANCEL" }:
                _requests.Add(new UiClose());
                break;
            // View and delete are handled only when a leader row is selected; on row 0 these
            // clicks do nothing.
            case UiClicked { Element: "BTN_VIEW_LEADER" } when Selected(ui) is { } leader:
                _requests.Add(new UiOpen(ViewLeaderLogic.Screen, new ViewLeaderLogic(context, leader.Leader)));
                break;
            case UiClicked { Element: "BTN_DELETE" } when Selected(ui) is { } leader:
                _requests.Add(new UiAsk(UiTemplate.Fill(context.Text("X005TA0884"), ("LDR", leader.FileName)),
                    () => { LeaderStore.Delete(leader); Load(ui); ui.Select(List, 0); Buttons(ui); }));
                break;
        }
    }

    public UiRequest? TakeRequest() => _requests.Take();
    public void Resume(UiScreenState ui) => Buttons(ui);

    /// <summary>
    /// Row 0 reports no leader and closes at once. A leader of pick.Race is confirmed first. A
    /// leader of another race does nothing, which matches the disabled OK button.
    /// </summary>
    private void Choose(UiScreenState ui)
    {
        var leader = Selected(ui);
        if (leader is null)
        {
            pick.Chosen(null);
            _requests.Add(new UiClose());
        }
        else if (leader.Leader.Race == pick.Race)
        {
            _requests.Add(new UiAsk(UiTemplate.Fill(context.Text("X005TA0736"), ("NAME", leader.Leader.Name)),
                () => { 
                      pick.Chosen(leader);
                      _requests.Add(new UiClose()); }));
        }
    }

    private void Load(UiScreenState ui)
    {
        _leaders = LeaderStore.List(context.LeadersDir);
        var text = new UiRect(TextX, 0, 101, CellHeight);
        // The first card has no image. Leader cards put the face 4 pixels lower and are dimmed
        // when their race differs from pick.Race, but they can still be selected.
        ui.SetCards(List,
        [
            new(null, new UiPoint(0, 0), context.Text("X005TA0734"), text),
            .. _leaders.Select(l => new UiCard("Faces:" + l.Leader.UnitType.ToUpperInvariant() + "FACE", new UiPoint(0, 4),
                UiTemplate.Fill(context.Text("X005TA0735"), ("NAME", l.Leader.Name), ("LEVEL", l.Leader.Level)), text,
                Dimmed: l.Leader.Race != pick.Race)),
        ]);
    }

    private StoredLeader? Selected(UiScreenState ui)
    {
        // Maps a list row to a leader index. Row 0, or a row past the end of a reloaded shorter
        // list, yields null.
        var index = ui.ListSelected(List) - 1;
        return index < 0 || index >= _leaders.Count ? null : _leaders[index];
    }

    private void Buttons(UiScreenState ui)
    {
        var leader = Selected(ui);
        ui.SetEnabled("BTN_OK", leader is null || leader.Leader.Race == pick.Race);
        ui.SetEnabled("BTN_VIEW_LEADER", leader is not null);
        ui.SetEnabled("BTN_DELETE", leader is not null);
    }
}
