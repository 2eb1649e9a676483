using D2.Data.Menu;
using D2.Data.Play;
using D2.Rules.Map;
namespace D2.Data.Ui.Windows;

/// <summary>One thing a store gave: a spell, from a library or not, or an item,
///  with how many arrived.</summary>
public sealed record GivenEntry(bool Spell, string Id, int Count, bool Library = false);

/// <summary>Tells the player what a store gave them: the spell or item and how
///  many. With no entry it is a plain message box saying nothing arrived.</summary>
public sealed class GiveItemLogic : IWindowLogic, IScreenLogic
{
    public const string ItemScreen = "DLG_ITEM";
    private const string Icon = "IMG_ITEM";
    private readonly WindowContext _context;
    private readonly GivenEntry? _entry;
    private readonly bool _first;
    private readonly UiRequests _requests = new();
    private UiRect _icon;

    /// <summary>
    /// With no entry, the plain message box replaces the item layout.
    /// </summary>
    public string Screen => _entry == null ? "DLG_MESSAGE_BOX" : ItemScreen;
    private readonly System.Collections.Generic.IReadOnlyDictionary<string, SpellText> _spells;
    public GivenEntry? Entry => _entry;
    public bool First => _first;
    public GiveItemLogic(WindowContext context, GivenEntry? entry, bool first,
        System.Collections.Generic.IReadOnlyDictionary<string, SpellText> spells)
    { _context = context; _entry = entry; _first = first; _spells = spells; }
    public UiRequest? TakeRequest() => _requests.Take();
    public string Summary => _entry != null
        ? $"получено={(_entry.Spell ? "заклинание" : "предмет")} {_entry.Id} шт={_entry.Count} библиотека={(_entry.Library ? 1 : 0)} первое={(_first ? 1 : 0)}"
        : "получено=ничего";

    public UiScreen Shape(UiScreen screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // The rect is kept for the right-click hit test, so Shape must run before RightPress.
        // Without an icon element the rect stays default.
        _icon = screen.Elements.FirstOrDefault(e => e.Id == Icon)?.Rect ?? default;
        return screen;
    }

    /// <summary>
    /// Returning false leaves these buttons to Handle, which closes the window.
    /// </summary>
    public bool Allows(string element, UiScreenState ui) => element is not ("BTN_OK" or "BTN_YES" or "BTN_NO");

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        if (_entry == null)
        {
            ui.SetText("TXT_INFO", _context.Text("X005TA0401"));
            // Only OK is left to close the box.
            ui.SetHidden("BTN_YES", true);
            ui.SetHidden("BTN_NO", true);
            return;
        }
        // Items, library spells and other spells each get their own title.
        ui.SetText("TXT_TITLE", _context.Text(!_entry.Spell ? "X005TA0283" : _entry.Library ? "X005TA0774" : "X005TA0773"));
        ui.SetText("TXT_ITEM", UiTemplate.Fill(_context.Text("X005TA0516"), ("ITEM", Name), ("QTY", _entry.Count)));
        ui.SetImage(Icon, _entry.Spell ? "IconSpel:" + _entry.Id.ToUpperInvariant() : ItemCells.IconFrame(_entry.Id, _context),
            UiImageAlign.Fit);
    }
    public string Name => _entry == null ? "" : _entry.Spell
        ? _spells.TryGetValue(_entry.Id, out SpellText? s) ? _context.Text(s.NameTxt) : _entry.Id
        : _context.ItemTexts?.Items.TryGetValue(_entry.Id, out string? n) == true ? _context.Text(n) : _entry.Id;

    /// <summary>Any of the window's buttons closes it.</summary>
    public void Handle(UiEvent e, UiScreenState ui)
    {
        if (e is UiClicked c && c.Element is "BTN_OK" or "BTN_YES" or "BTN_NO")
            _requests.Add(new UiClose());
    }

    /// <summary>A right click on the icon opens the card of what was given.</summary>
    public void RightPress(int x, int y, UiScreenState ui)
    {
        // Points on the right and bottom edges count as outside the icon.
        if (_entry == null || x < _icon.X || x >= _icon.Right || y < _icon.Y || y >= _icon.Bottom) return;
        UiOpen? open = _entry.Spell
            ? new UiOpen("DLG_R_C_SPELL", new SpellCardLogic(_context, _entry.Id, _spells, true))
            : ItemCards.For(_context, _entry.Id);
        // An item without a card opens nothing.
        if (open != null) _requests.Add(open);
    }
}
