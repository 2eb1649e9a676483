namespace D2.Data.Ui.Windows;

using D2.Data.Play;
using D2.Rules.Magic;
using D2.Rules.Map;

/// <summary>SCREENS:DLG_CARRY_ITEM_LEADER — the hero switch, RArene.DlgCarryOverItemsAndLeaderSet.
/// The player picks the hero and up to five items to carry over; confirming hands the pick
/// (<see cref="GameSession.CarryOverOf"/>) to the caller.</summary>
public sealed class CarryOverLogic(WindowContext context, Action<CarryOver> done) : IWindowLogic
{
    public const string Screen = "DLG_CARRY_ITEM_LEADER";

    private const string Leaders = "LBOX_LEADER";
    private const string Items = "LBOX_ITEMS";
    private const string Keep = "LBOX_ITEMS_KEEP";

    /// <summary>The keep panel's hero face (.DLG:3665) — a target for dragging onto the hero,
    /// and the deck the hero comes down with.</summary>
    private const string KeepFace = "IMG_LEADER_KEEP";

    /// <summary>The battle's hero icon — the LargeIcons glyph (FaceLargeIcon's own frame) is the
    /// face to the size of a cell, filling it whole.</summary>
    private const int IconSize = 85;

    /// <summary>The item's name beside the icon the .DLG:3663 cell columns leave for it.</summary>
    private const int ItemText = 95;

    private readonly UiRequests _requests = new();

    private IReadOnlyList<MapStack> _heroes = Array.Empty<MapStack>();
    private List<string> _items = new();
    private readonly List<string> _kept = new();
    private (char Kind, int N)? _drag;

    /// <summary>The hero the battle is carried on, his stack's id (empty = the default hero).</summary>
    public string Hero { get; private set; } = "";

    /// <summary>The items kept for the battle.</summary>
    public IReadOnlyList<string> Kept => _kept;

    /// <summary>A status line: the hero and the kept items.</summary>
    public string Summary => $"перенос герой={(Hero.Length > 0 ? Hero : "-")} вещей={_kept.Count}";

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // Only the viewer's stacks with a living leader present in Units are listed. Refresh and
        // Info index Units by LeaderId without checking, so they rely on this filter.
        _heroes = context.Map.Stacks.Values
            .Where(s => s.Owner.Equals(context.Viewer, StringComparison.OrdinalIgnoreCase)
                && s.LeaderAlive && context.Map.Units.ContainsKey(s.LeaderId)).ToList();
        _items = context.Session.CarryItems(context.Viewer).ToList();
        ui.SetText("TXT_TITLE", context.Text("X005TA0292"));
        ui.SetText("TXT_SELECTED_LEADER", context.Text("X005TA0293"));
        // The first hero is selected before Refresh, so his info line is filled on opening.
        ui.Select(Leaders, 0);
        Refresh(ui);
    }

    public void Handle(UiEvent e, UiScreenState ui)
    {
        if (e is UiListSelected sel && sel.Element is Leaders) Refresh(ui);
        else if (e is UiClicked c && c.Element is "BTN_CLOSE") Ask();
    }

    public UiRequest? TakeRequest() => _requests.Take();

    // scrollbars, hover — those never reach the battle
    public bool Allows(string element, UiScreenState ui) => element != "BTN_CLOSE";

    // --- Drag and drop ----------------------------------------------------------
    // LBOX_LEADER: drag it onto the keep panel's hero face to hand the battle to him.
    // LBOX_ITEMS / LBOX_ITEMS_KEEP: drag between them — an item goes into the keep while it
    // has room, and a kept item dropped off the keep goes back.

    /// <summary>The drag starts: what is under the cursor — a hero (LDR NNN), a grid item
    /// (ITM NNN), or a kept item (LBOX_ITEMS_KEEP's ITM NNN).</summary>
    public void Press(int x, int y, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        int? h = Cell(ui, Leaders, _heroes.Count, x, y);
        int? i = Cell(ui, Items, Available.Count, x, y);
        int? k = Cell(ui, Keep, _kept.Count, x, y);
        // Hit-testing order is the hero list, then the item grid, then the keep. The keep face
        // starts a drag only once a hero has been chosen.
        _drag = h is not null ? ('h', h.Value)
            : i is not null ? ('i', i.Value)
            : k is not null ? ('k', k.Value)
            // picking the keep panel's hero BACK down is "Cancel(Self)" — the default hero takes
            // the battle again (DN010-07)
            : Inside(ui, KeepFace, x, y) && Hero.Length > 0 ? ('f', 0) : null;
    }

    /// <summary>The drop: a hero onto the keep panel hands the battle to him; between the two
    /// lists an item changes side; the keep panel's hero dropped elsewhere gives the battle back
    /// to the default hero.</summary>
    public void Release(int x, int y, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        (char Kind, int N)? drag = _drag;
        // The drag is cleared before the switch, so a drop that matches no case leaves no drag
        // pending.
        _drag = null;
        switch (drag)
        {
            // a hero dropped on the keep face takes the battle
            case ('h', var d) when Inside(ui, KeepFace, x, y): ChooseHero(d); break;
            case ('i', var d) when Inside(ui, Keep, x, y): Take(d); break;
            case ('k', var d) when !Inside(ui, Keep, x, y): Give(d); break;
            case ('f', _) when !Inside(ui, KeepFace, x, y): Hero = ""; break;
            // A rejected drop changes nothing, so no Refresh is done.
            default: return;
        }
        Refresh(ui);
    }

    public bool? DropAccepts(int x, int y, UiScreenState ui) => _drag switch
    {
        null => null,
        ('h', _) => Inside(ui, KeepFace, x, y), // a hero is dropped on his keep face (DN010-06)
        ('f', _) => !Inside(ui, KeepFace, x, y), // back off the face to the column (DN010-07)
        ('i', _) => Inside(ui, Keep, x, y) && _kept.Count < 5,
        _ => !Inside(ui, Keep, x, y),
    };

    /// <summary>The hero's face or the item's icon, glued to the cursor.</summary>
    public string? DragImage => _drag switch
    {
        ('h', var d) when d < _heroes.Count => Face(_heroes[d]),
        // the keep panel's chosen hero, picked back down
        ('f', _) when _heroes.FirstOrDefault(s => s.Id == Hero) is { } s => Face(s),
        ('i', var d) when d < Available.Count => Icon(Available[d]),
        ('k', var d) when d < _kept.Count => Icon(_kept[d]),
        _ => null,
    };

    private string? Face(MapStack hero) => context.Map.Units.TryGetValue(hero.LeaderId, out MapUnit? l)
        ? context.Faces.Large(l.TypeId) : null;

    /// <summary>
    /// This list is rebuilt on every access from the items not yet kept. Grid indices count in this
    /// filtered list, so they shift after each Take or Give.
    /// </summary>
    private List<string> Available => _items.Where(i => !_kept.Contains(i)).ToList();

    private void ChooseHero(int index)
    {
        if (index >= 0 && index < _heroes.Count) Hero = _heroes[index].Id;
    }

    private void Take(int index)
    {
        List<string> available = Available;
        // Once five items are kept, further takes are ignored.
        if (index >= 0 && index < available.Count && _kept.Count < 5) _kept.Add(available[index]);
    }

    private void Give(int index)
    {
        if (index >= 0 && index < _kept.Count) _kept.RemoveAt(index);
    }

    private void Ask()
    {
        int n = _kept.Count;
        // The question text depends on whether a hero was chosen and on the count. With no hero:
        // under five or exactly five. With a hero: zero or one, two to four, or five.
        string question = Hero.Length == 0
            // LeaveLeader (OBJSET.PAS:1045) borrows Random as the default hero, the next battle
            ? context.Text(n < 5 ? "X005TA0299" : "X005TA0296") // 1063/1060
            : n <= 1 ? UiTemplate.Fill(context.Text("X005TA0298"), ("NUMBER", n)) // 1072
            : n < 5 ? UiTemplate.Fill(context.Text("X005TA0297"), ("NUMBER", n)) // 1069
            : context.Text("X005TA0295"); // ChAndIt1, 899
        // done is called only if the player confirms. The close request is queued after done has
        // run.
        _requests.Add(new UiAsk(question, () =>
        {
            done(context.Session.CarryOverOf(Hero, _kept));
            _requests.Add(new UiClose());
        }));
    }

    private void Refresh(UiScreenState ui)
    {
        ui.SetCards(Leaders, _heroes.Select(s => new UiCard(
            context.Faces.Large(context.Map.Units[s.LeaderId].TypeId), new UiPoint()))
            .ToList());
        int sel = ui.ListSelected(Leaders);
        // The info line is cleared when the list selection is out of range.
        ui.SetText("TXT_LDR_INFO", sel >= 0 && sel < _heroes.Count ? Info(_heroes[sel]) : "");

        // The hero chosen for the battle, shown on the keep panel.
        MapStack? hero = _heroes.FirstOrDefault(s => s.Id == Hero);
        ui.SetImage(KeepFace, hero is null ? null : context.Faces.Large(context.Map.Units[hero.LeaderId].TypeId), UiImageAlign.Fit);
        ui.SetText("TXT_LEADER_INFO", hero is null ? "" : Info(hero));

        GameBook book = context.Session.RequireBook();
        // An item type absent from the book shows 0 gold.
        ui.SetCards(Items, Available.Select(i =>
        {
            string icon = Icon(i);
            return new UiCard(icon, new UiPoint(),
                $"{ItemName(i)}\n{book.Items.GetValueOrDefault(context.Map.ItemTypes[i])?.Value.Gold ?? 0}",
                // the item's name and the gold it is worth, to the right of the battle icon
                TextAt: new UiRect(ItemText, 0, 220, IconSize));
        }).ToList());
        ui.SetCards(Keep, _kept.Select(i => new UiCard(Icon(i), new UiPoint())).ToList());
    }

    /// <summary>The leader's name, level and battles won (OBJSET.PAS:1026, text 1172).</summary>
    private string Info(MapStack s)
    {
        MapUnit leader = context.Map.Units[s.LeaderId];
        string name = context.Session.Looks.Stacks
            .FirstOrDefault(l => l.Id == s.Id)?.LeaderName
            is { Length: > 0 } recorded ? recorded : context.UnitName(leader.TypeId);
        return UiTemplate.Fill(context.Text("X005TA0725"), ("NAME", name),
            ("LEVEL", leader.Level), ("NBBATTLE", s.BattlesWon)); // OBJSET.PAS:1173
    }

    private string Icon(string item) => ItemCells.IconFrame(context.Map.ItemTypes[item], context);

    private string ItemName(string item)
    {
        string type = context.Map.ItemTypes[item];
        return context.ItemTexts?.Items.TryGetValue(type, out string? name) == true ? context.Text(name) : type;
    }

    private static bool Inside(UiScreenState ui, string id, int x, int y)
    {
        if (ui.Screen.Elements.FirstOrDefault(e => e.Id == id)?.Rect is not { } r) return false;
        // The rectangle is half-open: a point on Right or Bottom is outside.
        return x >= r.X && x < r.Right && y >= r.Y && y < r.Bottom;
    }

    /// <summary>The <see cref="UiList"/> cell under the point — columns by width and gap exactly
    /// as the screen lays them out.</summary>
    private static int? Cell(UiScreenState ui, string id, int count, int x, int y)
    {
        UiElement? el = ui.Screen.Elements.FirstOrDefault(e => e.Id == id);
        if (el?.List is not { } list || !Inside(ui, id, x, y)) return null;
        // Count the columns that fit, with one gap fewer than cells. For a width of 400, gap 10
        // and cell 85: 410/95 = 4 columns.
        int cols = Math.Max(1, (el.Rect.Width + list.GapX) / (list.CellWidth + list.GapX));
        // A point in the gap after a cell counts as that cell. An x offset of 300 gives column
        // 300/95 = 3.
        int col = (x - el.Rect.X) / (list.CellWidth + list.GapX);
        int row = (y - el.Rect.Y) / (list.CellHeight + list.GapY);
        // ListTop adds the scroll offset to the visible cell index.
        int n = ui.ListTop(id) + row * cols + col;
        // Points right of the last whole column, or past the last entry, hit no cell.
        return col >= cols || n >= count ? null : n;
    }
}
