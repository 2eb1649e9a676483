using D2.Data.Menu;
using D2.Data.Play;
using D2.Rules.Map;
using System.Collections.Generic;
using System.Linq;

namespace D2.Data.Ui.Windows;

/// <summary>One line of the turn summary: its kind, its text and the id of the object it is about.</summary>
public sealed record TurnSummaryEntry(int Kind, string Text, string ObjectId);

/// <summary>
/// The turn summary window: each entry becomes one list card, OK asks for the window to close, and
/// a right-click on a spell line asks to open that spell's card.
/// </summary>
public sealed class TurnSummaryLogic : IWindowLogic, IScreenLogic
{
    public const string Screen = "DLG_TURNSUMMARY";
    private readonly UiRequests _requests = new();
    private WindowContext _context;
    public TurnSummaryLogic(WindowContext context, IReadOnlyList<TurnSummaryEntry> entries, IReadOnlyDictionary<string, SpellText>? spellTexts = null)
    { _context = context; Entries = entries; _spellTexts = spellTexts; }

    /// <summary>The summary's lines.</summary>
    public System.Collections.Generic.IReadOnlyList<TurnSummaryEntry> Entries { get; }
    public UiRequest? TakeRequest() => _requests.Take();

    const string List = "LBOX_EVENTS";
    readonly System.Collections.Generic.IReadOnlyDictionary<string, SpellText>? _spellTexts;
    public string Summary => $"итоги записей={Entries.Count}";
    public bool Allows(string element, UiScreenState ui) => element != "BTN_OK";
    public void Open(UiScreenState ui)
    {
        System.ArgumentNullException.ThrowIfNull(ui);
        ui.SetText("TXT_TITLE", _context.Text("X005TA0917"));
        UiList list = ItemCells.Spec(ui, List);
        // One card per summary line.
        ui.SetCards(List, new System.Collections.ObjectModel.ReadOnlyCollection<UiCard>(new System.Collections.Generic.List<UiCard>(Entries.Select(e =>
            new UiCard(null, new UiPoint(0, 0), e.Text, new UiRect(0, 0, list.CellWidth, list.CellHeight))))));
    }
    public void Handle(UiEvent e, UiScreenState ui)
    {
        if (e is UiClicked && e.Element == "BTN_OK") _requests.Add(new UiClose());
    }
    /// <summary>A right-click on a spell's line opens that spell's card; elsewhere nothing happens.</summary>
    public void RightPress(int x, int y, UiScreenState ui)
    {
        // Only kind 0 lines hold a spell id in ObjectId, so only they open a card. Nothing opens
        // when no spell texts were given.
        if (SiteLogicLists.At(ui, List, Entries.Count, x, y) is int index
            && Entries[index].Kind == 0 && _spellTexts != null)
            _requests.Add(new UiOpen("DLG_R_C_SPELL", new SpellCardLogic(_context, Entries[index].ObjectId, _spellTexts)));
    }
    /// <summary>Names the part of the map a tile lies in: the middle of the map as its center,
    /// the rest by the quarter the tile lies in.</summary>
    public static string MapPart(int size, int x, int y)
    {
        // With size 96, band is 24 and center is 48. Tile (50,40) is within 24 of the center on
        // both axes, so it counts as the center. Tile (10,80) falls in the quarter with x below 48
        // and y not below it. Below size 4, band is 0 and no tile is the center.
        int band = size / 4, center = size / 2;
        if (System.Math.Abs(x - center) < band && System.Math.Abs(y - center) < band) return "X160TA0037";
        return (x < center, y < center) switch
        {
            (true, true) => "X160TA0033",
            (true, false) => "X160TA0035",
            (false, true) => "X160TA0036",
            _ => "X160TA0034",
        };
    }
}
