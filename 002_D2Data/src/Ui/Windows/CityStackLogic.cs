/*
 * Drives the city window, which shows a visiting stack beside a town's garrison. In it the player
 * drags units between the two columns, moves items between the visitor's bag, the town's store and
 * the visitor's paperdoll, and applies heal, revive, dismiss or stop-growth tools to single units.
 * Shape lays out the screen and records the column, bag and store rectangles that every later hit
 * test relies on. Press, Release, DropAccepts and RightPress turn pointer input into session
 * commands, trying items before units. Events, presses and releases end in Refresh or Frames,
 * which redraw from the session and the map. Anything that needs another window or a message is
 * queued in _requests for the host to collect through TakeRequest.
 */
using System.Globalization;
using System.Linq;
using D2.Data.Map;
using D2.Data.Menu;
using D2.Data.Play;
using D2.Rules.Magic;
using D2.Rules.Map;

namespace D2.Data.Ui.Windows;

/// <summary>Both columns at once: the visitor on the left, the possible garrison on the right.</summary>
public sealed partial class CityStackLogic : IWindowLogic, IScreenLogic
{
    public const string Screen = "DLG_CITY_STACK";
    /// <summary>
    /// These are the prefixes given to the visitor and garrison cells when the layout is expanded.
    /// GroupId maps them back to the visiting stack's id or the fort's id.
    /// </summary>
    public const string Visitor = "L";
    public const string Garrison = "R";

    /// <summary>
    /// These template elements mark each column's first cell. Shape reads their rectangles as the
    /// basis for every cell, area and add-sign position.
    /// </summary>
    private const string LeftAnchor = "IMG_LSLOT1";
    private const string RightAnchor = "IMG_RSLOT1";
    /// <summary>The empty visitor column's picture, add sign and hint text, placed by Shape.</summary>
    private const string EmptyGroup = "IMG_LEMPTY";
    private const string EmptyAdd = "IMG_LEMPTYADD";
    private const string EmptyText = "TXT_LEMPTY";
    /// <summary>Prefix of the garrison's six add signs, one per cell, shown on the free ones.</summary>
    private const string Add = "IMG_RADD";
    /// <summary>The hint shown in the empty visitor column.</summary>
    private const string EmptyHint = "X005TA0159";
    /// <summary>The empty column's picture size and its offset down from the column's centre.</summary>
    private const int EmptyW = 160;
    private const int EmptyH = 323;
    private const int EmptyDy = 7;
    /// <summary>The add sign's size and its offset inside a garrison cell.</summary>
    private const int AddW = 28;
    private const int AddH = 43;
    private const int AddDx = 24;
    private const int AddDy = 21;
    /// <summary>The size the group background is stretched to.</summary>
    private const int GroupBgW = 350;
    private const int GroupBgH = 386;

    private readonly WindowContext _c;
    /// <summary>
    /// These are extra screens handed to the paperdoll view when Shape inserts its elements. The
    /// list is empty when none are given.
    /// </summary>
    private readonly IReadOnlyList<UiScreen> _screens;
    /// <summary>
    /// _left and _right hold the anchor rectangles saved by Shape. _pressed is the cell under the
    /// last press, _drag is the unit cell being carried, and _pressedEmptyLeft records whether the
    /// press landed on the empty visitor column. Release compares these with the release point.
    /// </summary>
    private UiRect _left;
    private UiRect _right;
    private (string group, int cell)? _pressed;
    private (string group, int cell)? _drag;
    private bool _pressedEmptyLeft;

    /// <summary>The visitor's bag, the fort's store, the paperdoll background and the skill icons.</summary>
    private const string Bag = "MLBOX_LINVENTORY";
    private const string Store = "MLBOX_RINVENTORY";
    private const string Doll = "IMG_PAPERDOLL_BG";
    private const string SkillIcons = "MLBOX_ITEM_ICON";
    /// <summary>
    /// _bag and _store are the item list rectangles, and _listSpec is the bag list's cell spacing;
    /// ShapeItems sets all three. _itemDrag is the carried item: 'l' with a bag cell index, 'r'
    /// with a store cell index, or 's' with a paperdoll slot index.
    /// </summary>
    private UiRect _bag;
    private UiRect _store;
    private (char where, int index)? _itemDrag;
    /// <summary>
    /// Commands, questions and messages queued here wait until the host calls TakeRequest.
    /// </summary>
    private readonly UiRequests _requests = new();
    private readonly PaperdollView _doll = new();
    private UiList _listSpec = new();

    public CityStackLogic(WindowContext context, string fortId,
        IReadOnlyList<UiScreen>? screens = null)
    {
        // A missing context fails at once. screens defaults to an empty list so ShapeItems can
        // always pass it on.
        _c = context ?? throw new ArgumentNullException(nameof(context));
        FortId = fortId;
        _screens = screens ?? Array.Empty<UiScreen>();
    }

    public string FortId { get; private set; }
    public CityTool Tool { get; private set; }
    public string? LastRefusal { get; private set; }
    /// <summary>
    /// The fort is looked up by id on every access, ignoring case, so a change of FortId made by
    /// Step is seen at once. First throws if the id is not on the map.
    /// </summary>
    MapSite Fort => _c.Map.Sites.First(s => s.Id.Equals(FortId, StringComparison.OrdinalIgnoreCase));

    /// <summary>The visiting stack's id, or empty when there is none.</summary>
    public string VisitorId => Fort.StackId;

    public UiRequest? TakeRequest() => _requests.Take();

    public string Summary
    {
        get
        {
            // Units are counted in both groups; the visitor count stays 0 when there is no visitor
            // or its cells are missing. Spaces in the name and the refusal become underscores, so
            // each key=value field stays one space-separated word.
            int guests = VisitorId.Length > 0 && _c.Session.GroupCells(VisitorId) is { } gc ? gc.Units.Count : 0;
            int garrison = _c.Session.GroupCells(FortId)?.Units.Count ?? 0;
            return $"город={FortId} имя={(FortName.Length > 0 ? FortName.Replace(' ', '_') : "-")} " +
                   $"гость={guests} гарнизон={garrison} " +
                   $"L={Cells(VisitorId)} R={Cells(FortId)} " +
                   $"сумка={BagItems.Count} склад={StoreItems.Count} кукла={(Paperdoll ? 1 : 0)} " +
                   $"золото={_c.Map.Players[Fort.Owner].Bank.Gold} инструмент={Tool} " +
                   $"отказ={(LastRefusal ?? "-").Replace(' ', '_')}";
        }
    }

    string Cells(string groupId) => UnitCellsView.Line(_c, groupId);

    /// <summary>Expands both columns into their cells, moves the group background to the back at
    /// its full size, and adds the empty visitor column's elements and the garrison's add signs.</summary>
    public UiScreen Shape(UiScreen screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // The anchor rectangles are taken from the unexpanded screen and kept, because CellAt,
        // Area and Cell compute every position from them later. Shape must therefore run before
        // any pointer method.
        _left = screen.Elements.First(e => e.Id == LeftAnchor).Rect;
        _right = screen.Elements.First(e => e.Id == RightAnchor).Rect;
        var shaped = UnitGroupLayout.Expand(screen, LeftAnchor, Visitor, true);
        shaped = UnitGroupLayout.Expand(shaped, RightAnchor, Garrison, false);
        var elements = shaped.Elements.ToList();
        // The paperdoll background element doubles as the group background. It is resized to 350
        // by 386 and moved to index 0 so it is drawn beneath everything else.
        int doll = elements.FindIndex(e => e.Id == Doll);
        var rect = elements[doll].Rect;
        rect = rect with { Width = GroupBgW, Height = GroupBgH };
        var background = elements[doll] with { Rect = rect };
        elements.RemoveAt(doll);
        elements.Insert(0, background);
        // The empty-column picture is centred on the visitor area and pushed 7 down. For example,
        // an area at X 0 with width 200 gives cx 100 and a picture left edge of 100 - 80 = 20. The
        // three elements go right after the left anchor, so they take its place in drawing order.
        var area = UnitGroupLayout.Area(_left, true);
        int cx = area.X + area.Width / 2;
        int cy = area.Y + area.Height / 2;
        elements.InsertRange(elements.FindIndex(e => e.Id == LeftAnchor) + 1,
        [
            new UiElement { Id = EmptyGroup, Kind = UiKind.Image, Rect = new UiRect(cx - EmptyW / 2, cy - EmptyH / 2 + EmptyDy, EmptyW, EmptyH) },
            new UiElement { Id = EmptyAdd, Kind = UiKind.Image, Rect = new UiRect(cx - AddW / 2, cy - AddH / 2, AddW, AddH) },
            new UiElement { Id = EmptyText, Kind = UiKind.Text, Rect = area },
        ]);
        // One add sign is made per garrison cell, with ids running from the prefix plus 0 to the
        // prefix plus 5. Each sits 24 right and 21 down from its cell's corner; Refresh decides
        // which ones are visible.
        elements.InsertRange(elements.FindIndex(e => e.Id == RightAnchor) + 1, Enumerable.Range(0, 6).Select(p =>
        {
            var cell = UnitGroupLayout.Cell(_right, false, p);
            return new UiElement { Id = Add + p, Kind = UiKind.Image, Rect = new UiRect(cell.X + AddDx, cell.Y + AddDy, AddW, AddH) };
        }));
        // Item lists and paperdoll slots are set up on the same element list before the screen is
        // returned.
        ShapeItems(elements, _screens);
        return shaped with { Elements = elements };
    }

    public void Open(UiScreenState ui) => Refresh(ui);

    /// <summary>Returning from another screen refreshes the view.</summary>
    public void Resume(UiScreenState ui) => Refresh(ui);

    /// <summary>
    /// Answers false for the exit and grow buttons and true for every other element.
    /// </summary>
    public bool Allows(string element, UiScreenState ui) => element is not (
        "BTN_EXIT_CITY" or "BTN_GROW_CITY");

    /// <summary>The tool toggles, the paperdoll toggle and the city buttons.</summary>
    public void Handle(UiEvent e, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        switch (e)
        {
            // Each tool toggle sets its own tool when checked. Unchecking any of them clears the
            // tool entirely rather than restoring an earlier one.
            case UiToggled { Element: "TOG_HEAL" } g: Tool = g.Checked ? CityTool.Heal : CityTool.None; break;
            case UiToggled { Element: "TOG_REVIVE" } g: Tool = g.Checked ? CityTool.Revive : CityTool.None; break;
            case UiToggled { Element: "TOG_DISMISS" } g: Tool = g.Checked ? CityTool.Dismiss : CityTool.None; break;
            case UiToggled { Element: "TOG_DYNLEVEL" } g: Tool = g.Checked ? CityTool.StopGrowth : CityTool.None; break;
            // The paperdoll can only be switched on while a visitor is present.
            case UiToggled { Element: "TOG_PAPERDOLL" } g: Paperdoll = g.Checked && VisitorId.Length > 0; break;
            case UiClicked { Element: "BTN_GROW_CITY" }: Grow(); break;
            case UiClicked { Element: "BTN_EXIT_CITY" }: Leave(); break;
            case UiClicked { Element: "BTN_NEXT_CITY" }: Step(1); break;
            case UiClicked { Element: "BTN_PREV_CITY" }: Step(-1); break;
        }
        // Refresh runs after every event, handled or not, so the toggles always show the current
        // Tool.
        Refresh(ui);
    }

    /// <summary>An item under the pointer is taken up first; otherwise a unit cell is pressed,
    /// and with no tool a unit there starts a drag.</summary>
    public void Press(int x, int y, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // Item pickup is tried only when no tool is active. A picked-up item clears any unit
        // press, so Release goes down the item path.
        if (Tool == CityTool.None && PressItems(x, y, ui))
        {
            _drag = _pressed = null;
            _pressedEmptyLeft = false;
            Frames(ui);
            return;
        }
        _pressed = CellAt(x, y);
        // A drag starts only with no tool and a unit in the pressed cell. An empty cell is still
        // remembered in _pressed so Release can hire into it.
        _drag = Tool == CityTool.None && _pressed is { } p && UnitAt(p) is not null ? p : null;
        // This is set only while there is no visitor, so a press in that area can later mean
        // hiring a leader.
        _pressedEmptyLeft = VisitorId.Length == 0 && Inside(UnitGroupLayout.Area(_left, true), x, y);
        Frames(ui);
    }

    /// <summary>Drops a carried item or unit, applies the active tool to the pressed unit, or opens
    /// the hire screen from the empty visitor column or an empty garrison cell.</summary>
    public void Release(int x, int y, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // A carried item is settled first; ReleaseItems returns false only when nothing was
        // carried.
        if (ReleaseItems(x, y)) { Refresh(ui); return; }
        var cell = CellAt(x, y);
        // The press state is copied and cleared before acting, so the Refresh at the end draws no
        // leftover drag marks whichever branch runs.
        var pressed = _pressed;
        var drag = _drag;
        var emptyLeft = _pressedEmptyLeft;
        _drag = _pressed = null;
        _pressedEmptyLeft = false;
        if (Tool != CityTool.None)
        {
            // A tool acts only when press and release fall on the same occupied cell. Pressing one
            // unit and releasing over another does nothing and keeps the tool. After one use the
            // tool is reset to None.
            if (cell is { } r && pressed == r && UnitAt(r) is { } over)
            {
                if (Tool == CityTool.Dismiss) LastRefusal = UnitOrders.Dismiss(_c, _requests, GroupId(r.group)!, over, Report);
                else if (Tool == CityTool.StopGrowth) LastRefusal = UnitOrders.StopGrowth(_c, _requests, over, Report);
                else Care(over);
                Tool = CityTool.None;
            }
            Refresh(ui);
            return;
        }
        if (drag is { } from)
        {
            // Releasing on the cell the unit came from, or outside both columns, leaves the unit
            // where it was.
            if (cell is { } to && (from.group != to.group || from.cell != to.cell)) Drop(from, to);
        }
        // The empty visitor column hires a leader.
        else if (emptyLeft && VisitorId.Length == 0 && Inside(UnitGroupLayout.Area(_left, true), x, y))
            _requests.Add(new UiOpen("DLG_HIRE_LEADER_2", new HireLogic(_c, FortId, HireKind.Leader)));
        // An empty garrison cell, pressed and released in place, hires a unit into it.
        else if (cell is { group: Garrison } e && pressed is { } ep && ep == e && UnitAt(e) is null)
            _requests.Add(new UiOpen("DLG_HIRE_LEADER_2", new HireLogic(_c, FortId, HireKind.Unit, e.cell)));
        Refresh(ui);
    }

    /// <summary>Whether a drop at the point would be taken: items first, then a dragged unit.</summary>
    public bool? DropAccepts(int x, int y, UiScreenState ui)
    {
        // Returns null when nothing is carried, and true or false otherwise.
        if (ItemDropAccepts(x, y) is { } accepts) return accepts;
        if (_drag is not { } from) return null;
        if (CellAt(x, y) is not { } to) return false;
        // Any cell in the same column is accepted here. A move across columns asks the session for
        // an exchange refusal, using the same big-unit adjustment that Drop applies.
        if (to.group == from.group) return true;
        var source = GroupId(from.group);
        var target = string.IsNullOrEmpty(source) ? null : GroupId(to.group);
        if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(target) || UnitAt(from) is not { } unitId) return false;
        int toCell = IsBig(from.group, unitId) ? UnitGroupLayout.ColumnFront(to.cell) : to.cell;
        return _c.Session.ExchangeRefusal(source, from.cell, target, toCell) is null;
    }

    /// <summary>
    /// A unit counts as big when its id also fills the cell that GroupArrange.Pair gives for its
    /// first position. A unit not found in the group, or a group without cells, counts as not big.
    /// </summary>
    bool IsBig(string group, string unitId)
    {
        var cells = GroupId(group) is { } id ? _c.Session.GroupCells(id) : null;
        if (cells is not null)
        {
            int position = cells.PositionOf(unitId);
            if (position >= 0) return string.Equals(cells.Cells[GroupArrange.Pair(position)], unitId, StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>A move inside one column, or an exchange between the two; a big unit lands on the
    /// front of the target column.</summary>
    void Drop((string group, int cell) from, (string group, int cell) to)
    {
        var source = GroupId(from.group);
        var target = !string.IsNullOrEmpty(source) ? GroupId(to.group) : null;
        // Nothing happens when either side is the visitor column without a visitor, since GroupId
        // gives null for it.
        if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(target)) return;
        string? unitId = UnitAt(from);
        if (unitId is null) return;
        int toCell = to.cell;
        if (IsBig(from.group, unitId)) toCell = UnitGroupLayout.ColumnFront(toCell);
        // The session's answer is kept as the refusal, which is null on success.
        LastRefusal = from.group == to.group
            ? _c.Session.MoveInGroup(source, from.cell, toCell)
            : _c.Session.ExchangeUnits(source, from.cell, target, toCell);
    }

    /// <summary>Heals or revives one unit: the temple check, the price and a question first.</summary>
    void Care(string unitId)
    {
        // Revive needs a dead unit, a temple and the full revive price. Heal needs a living, hurt
        // unit, a temple and more than 0 gold. For example, a heal cost of 2 per point with 100
        // max and 70 hp gives 2 × 30 = 60; with 40 gold the question offers part payment of 40. A
        // unit type without a price entry is refused at once.
        var book = _c.Session.RequireBook();
        var unit = _c.Map.Units[unitId];
        var player = _c.Map.Players[Fort.Owner];
        if (!book.Treasury.Units.TryGetValue(unit.TypeId, out var cost)) { LastRefusal = $"нет цен типа {unit.TypeId}"; return; }
        bool temple = Healing.HasTemple(player.Buildings, book.Economy.Buildings);
        var gold = player.Bank.Gold;
        // FortId is copied so the question's callback acts on this town even if Step moves the
        // window before the answer.
        string fort = FortId;
        if (Tool == CityTool.Revive)
        {
            if (unit.Hp > 0) return;
            if (!temple) { Tell("X005TA0231"); return; }
            long price = Treasury.RevivePrice(cost).Gold;
            if (gold < price) { Tell("X005TA0510"); return; }
            Ask(UiTemplate.Fill(_c.Text("X005TA0226"), ("PRICE", price)), () => Report(_c.Session.Revive(fort, unitId)));
        }
        else
        {
            if (unit.Hp <= 0) return;
            int max = _c.Session.HpMax(unit);
            if (unit.Hp >= max) { Tell("X005TA0594"); return; }
            if (!temple) { Tell("X005TA0229"); return; }
            long price = cost.Heal.Gold * (max - unit.Hp);
            if (gold <= 0) { Tell("X005TA0510"); return; }
            // Part payment is offered when the gold falls short.
            string text = gold >= price
                ? UiTemplate.Fill(_c.Text("X005TA0227"), ("PRICE", price))
                : UiTemplate.Fill(_c.Text("X005TA0509"), ("PRICE", price), ("AMOUNT", gold));
            Ask(text, () => Report(_c.Session.Heal(fort, unitId)));
        }
    }

    void Grow()
    {
        // An allowed growth asks for confirmation naming the next level and cost, then reports any
        // session result other than Allowed by its name. A short bank shows the already filled
        // text raw. Any other check result is only stored in LastRefusal.
        var village = Fort;
        if (village.Kind != SiteKind.Village) return; // the button is only for villages
        var (grow, level, price) = GrowCheck(village);
        string id = FortId;
        if (grow == CityGrowCheck.Allowed) Ask(UiTemplate.Fill(_c.Text("X005TA0216"), ("LEVEL", level), ("COST", price)),
            () => { var v = _c.Session.GrowCity(id); Report(v == CityGrowCheck.Allowed ? null : v.ToString()); });
        else if (grow == CityGrowCheck.NotEnoughBank) Tell(UiTemplate.Fill(_c.Text("X005TA0217"), ("LEVEL", level), ("COST", price)), raw: true);
        else LastRefusal = grow.ToString();
    }

    /// <summary>The size and the price for the next step, whatever the check says.</summary>
    (CityGrowCheck grow, int level, long price) GrowCheck(MapSite village)
    {
        var book = _c.Session.RequireBook();
        var player = _c.Map.Players[village.Owner];
        // A missing size counts as 1, and the level offered is one above it, so size 2 gives level
        // 3. Missing riot and growth turns count as 0.
        int size = village.Size ?? 1;
        var cost = Treasury.CityGrowthPrice(book.Economy, player.RaceId, size, book.LordCategory(player.LordId));
        var grow = Fortifications.CheckGrow(size, village.RiotTurn ?? 0, village.GrowthTurn ?? 0, _c.Map.Turn, player.Bank, cost);
        return (grow, size + 1, cost.Gold);
    }

    /// <summary>One step along the owner's towns; only where there is more than one of them.</summary>
    void Step(int direction)
    {
        // Stepping wraps around both ends: with three towns, stepping back from index 0 gives (0 -
        // 1 + 3) % 3 = 2. A lone town, or one not in the list, stays put. The tool is cleared on
        // each move.
        var own = OwnForts();
        int at = own.FindIndex(f => f.Equals(FortId, StringComparison.OrdinalIgnoreCase));
        if (own.Count < 2 || at < 0) return;
        FortId = own[(at + direction + own.Count) % own.Count];
        Tool = CityTool.None;
    }

    /// <summary>Every town of the same owner, the capital first, then by id.</summary>
    List<string> OwnForts() => _c.Map.Sites
        .Where(s => s.Kind is SiteKind.Capital or SiteKind.Village && s.Owner.Equals(Fort.Owner, StringComparison.OrdinalIgnoreCase))
        .OrderBy(s => s.Kind == SiteKind.Capital ? 0 : 1)
        .ThenBy(s => s.Id, StringComparer.Ordinal)
        .Select(s => s.Id)
        .ToList();

    void Leave()
    {
        string guest = VisitorId;
        // Leaving without a visitor does nothing. The window closes and focus moves on only when
        // the session gave no refusal.
        if (guest.Length == 0) return;
        Report(_c.Session.LeaveFort(guest));
        if (LastRefusal is not null) return;
        _requests.Add(new UiClose());
        // Focus goes to the stack that left.
        _requests.Add(new UiFocus(guest));
    }

    /// <summary>Keeps a command's refusal and shows it, if there is one.</summary>
    void Report(string? refusal)
    {
        LastRefusal = refusal;
        if (refusal is not null) _requests.Add(new UiTell(refusal));
    }

    void Ask(string text, Action yes) => _requests.Add(new UiAsk(text, yes));

    /// <summary>
    /// Unlike Fort, this returns an empty name instead of throwing when the id is not found, and it
    /// reads the sites through the session's map.
    /// </summary>
    public string FortName => _c.Session.Map.Sites.FirstOrDefault(f =>
        f.Id.Equals(FortId, StringComparison.OrdinalIgnoreCase))?.Name ?? "";
    /// <summary>
    /// raw marks text that is already filled in; otherwise the argument is a text id looked up
    /// through the context.
    /// </summary>
    void Tell(string textOrId, bool raw = false) => _requests.Add(new UiTell(raw ? textOrId : _c.Text(textOrId)));

    void Refresh(UiScreenState ui)
    {
        var fort = Fort;
        var player = _c.Map.Players[fort.Owner];
        // The group background set here is replaced by the paperdoll background inside
        // RefreshItems while the paperdoll is shown.
        ui.SetImage(Doll, "DLG_CITY_STACK_GROUP_BG", UiImageAlign.Fit);
        ui.SetHidden("TOG_ENROLL", true);
        ui.SetChecked("TOG_DYNLEVEL", Tool == CityTool.StopGrowth);
        ui.SetText("TXT_CITYNAME", FortName);
        ui.SetChecked("TOG_HEAL", Tool == CityTool.Heal);
        ui.SetChecked("TOG_REVIVE", Tool == CityTool.Revive);
        ui.SetChecked("TOG_DISMISS", Tool == CityTool.Dismiss);
        ui.SetText("TXT_GOLD", player.Bank.Gold.ToString(CultureInfo.InvariantCulture));
        bool several = OwnForts().Count > 1;
        ui.SetEnabled("BTN_PREV_CITY", several);
        ui.SetEnabled("BTN_NEXT_CITY", several);
        bool village = fort.Kind == SiteKind.Village;
        ui.SetHidden("BTN_GROW_CITY", !village);
        // A village short of funds still gets an enabled button, so pressing it explains the
        // problem. Any other failed check disables it.
        ui.SetEnabled("BTN_GROW_CITY", village && GrowCheck(fort).grow is CityGrowCheck.Allowed or CityGrowCheck.NotEnoughBank);
        ui.SetImage("IMG_CITY", CityPicture(fort, player), UiImageAlign.Fit);
        // Guest is null when the visitor id is empty or names no stack. While a guest is present,
        // the empty-column elements get no image and no text.
        bool guest = Guest is not null;
        ui.SetEnabled("BTN_EXIT_CITY", guest);
        ui.SetImage(EmptyGroup, guest ? null : "DLG_CITY_STACK_NO_GROUPBNG", UiImageAlign.Fit);
        ui.SetImage(EmptyAdd, guest ? null : "DLG_CITY_STACK_ADDSTACK", UiImageAlign.Fit);
        ui.SetText(EmptyText, guest ? "" : _c.Text(EmptyHint));
        // RefreshItems clears Paperdoll when there is no guest, so it must run before the leader
        // and column code below reads Paperdoll.
        RefreshItems(ui, guest);
        if (guest && !Paperdoll)
        {
            var stack = _c.Map.Stacks[VisitorId];
            // A leader id with no matching unit gives an empty type, which leaves the portrait
            // empty.
            string leaderType = _c.Map.Units.TryGetValue(stack.LeaderId, out var leader) ? leader.TypeId : "";
            ui.SetImage("IMG_LEADER", leaderType.Length > 0 ? _c.Faces.Large(leaderType) : null, UiImageAlign.Fit);
            ui.SetText("TXT_LEFT_NAME", LeaderName(stack.Id, leaderType));
        }
        else
        {
            ui.SetImage("IMG_LEADER", null, UiImageAlign.Fit);
            ui.SetText("TXT_LEFT_NAME", "");
        }
        // The visitor column is drawn empty while the paperdoll replaces it; the garrison is
        // always drawn.
        UnitCellsView.Render(ui, Visitor, guest && !Paperdoll ? _c.Session.GroupCells(VisitorId) : null, _c, fort.Owner, false);
        var garrison = _c.Session.GroupCells(FortId);
        UnitCellsView.Render(ui, Garrison, garrison, _c, fort.Owner, true);
        // Free places are capacity minus occupied cells. Add signs appear on empty cells only
        // while that number is above zero; for example, capacity 3 with 3 occupied hides all six.
        int free = _c.Session.GroupCapacity(FortId) - (garrison?.Occupied ?? 0);
        for (int i = 0; i < 6; i++)
            ui.SetImage(Add + i, free > 0 && garrison is not null && garrison.Cells[i].Length == 0 ? "DLG_CITY_STACK_ADDSTACK" : null, UiImageAlign.Fit);
        Frames(ui);
    }

    void Frames(UiScreenState ui)
    {
        // Each column is framed from its group's cells. The visitor column gets no frames while
        // the paperdoll covers it or while there is no visitor.
        foreach (var (group, garrison) in new[] { (Visitor, false), (Garrison, true) })
        {
            string? groupId = group == Visitor && Paperdoll ? null : GroupId(group);
            var cells = groupId is null ? null : _c.Session.GroupCells(groupId);
            UnitCellsView.Frames(ui, group, cells, groupId is not null && cells is not null ? FrameState(groupId, cells, garrison) : null);
        }
        ItemFramesRender(ui);
    }

    /// <summary>The mark each cell gets: by the active tool, else by the dragged unit or item.</summary>
    Func<int, DropFrame>? FrameState(string groupId, UnitCells cells, bool garrison)
    {
        string owner = Fort.Owner;
        // An active tool decides the marks before any drag. Otherwise a dragged unit comes next,
        // then a carried item, and null leaves the cells unmarked.
        switch (Tool)
        {
            case CityTool.Heal: return p => DropFrames.Care(_c, cells, p, owner, false);
            case CityTool.Revive: return p => DropFrames.Care(_c, cells, p, owner, true);
            case CityTool.Dismiss: return p => DropFrames.Dismiss(_c, groupId, cells, p, garrison);
            case CityTool.StopGrowth: return p => DropFrames.StopGrowth(_c, cells, p);
        }
        if (_drag is { } drag && GroupId(drag.group) is { Length: > 0 } source)
            return p => DropFrames.Unit(_c.Session, source, drag.cell, groupId, p);
        if (Dragged is { } item)
            return p => DropFrames.Potion(_c, item.stack, item.item, cells, p);
        return null;
    }

    string? CityPicture(MapSite fort, MapPlayer player)
    {
        // A village of size 1 to 5 uses a picture numbered by its size, and any other size gets
        // none. Other towns use a letter chosen from the owner's race type, with 'N' for race
        // types outside 0, 1, 2, 3 and 5 or for a race missing from the book.
        if (fort.Kind == SiteKind.Village)
            return fort.Size is >= 1 and <= 5 ? $"City:ALN{fort.Size}" : null;
        char race = _c.Session.RequireBook().Economy.Races.TryGetValue(player.RaceId, out var info)
            ? info.RaceType switch { 0 => 'H', 1 => 'U', 2 => 'E', 3 => 'D', 5 => 'F', _ => 'N' }
            : 'N';
        return $"City:AL{race}0";
    }

    string LeaderName(string stackId, string leaderType)
    {
        // A leader name stored in the stack's look wins; otherwise the unit type's name is used.
        var look = _c.Session.Looks.Stacks.FirstOrDefault(s => s.Id.Equals(stackId, StringComparison.OrdinalIgnoreCase));
        return look?.LeaderName is { Length: > 0 } name ? name : _c.UnitName(leaderType);
    }

    /// <summary>
    /// The visitor prefix yields null when there is no visitor, so every caller treats that column
    /// as empty. Any other prefix yields the fort's id.
    /// </summary>
    string? GroupId(string group) => group == Visitor ? (VisitorId.Length > 0 ? VisitorId : null) : FortId;

    public string? ToolCursor(int x, int y, UiScreenState ui)
    {
        string? cursor = Tool switch
        {
            CityTool.Heal => "HEAL",
            CityTool.Revive => "REVIVE",
            CityTool.Dismiss => "DISMISS",
            CityTool.StopGrowth => "DYNLEVEL",
            _ => null,
        };
        // With no tool there is no special cursor. Otherwise the tool's name gets VAL or INV
        // appended: Heal over a unit at 30 of 50 hp gives HEALVAL, and over a dead or full unit
        // HEALINV. Dismiss is valid only when DismissCheck returns 0, and StopGrowth over any
        // known unit.
        if (cursor is null) return null;
        bool valid = CellAt(x, y) is { } cell && UnitAt(cell) is { } unitId && _c.Map.Units.TryGetValue(unitId, out var unit)
            && Tool switch
            {
                CityTool.Heal => unit.Hp > 0 && unit.Hp < _c.Session.HpMax(unit),
                CityTool.Revive => unit.Hp <= 0,
                CityTool.Dismiss => GroupId(cell.group) is { } group && _c.Session.DismissCheck(group, unitId) == 0,
                _ => true,
            };
        return cursor + (valid ? "VAL" : "INV");
    }

    /// <summary>The column and cell under the point; a unit's cell is its own first position.</summary>
    (string group, int cell)? CellAt(int x, int y)
    {
        foreach (var (group, area, left) in new[] { (Visitor, _left, true), (Garrison, _right, false) })
        {
            // The visitor column cannot be hit while the paperdoll covers it.
            if (group == Visitor && Paperdoll) continue;
            if (UnitGroupLayout.PositionAt(area, left, x, y) is not { } position) continue;
            var cells = GroupId(group) is { } id ? _c.Session.GroupCells(id) : null;
            // A press on any cell of a multi-cell unit is reported at the unit's first position,
            // so drags, tools and cards all work with one index per unit.
            if (cells is not null && cells.Cells[position].Length > 0) position = cells.PositionOf(cells.Cells[position]);
            return (group, position);
        }
        return null;
    }

    string? UnitAt((string group, int cell) at)
    {
        var cells = GroupId(at.group) is { } id ? _c.Session.GroupCells(id) : null;
        // An empty string in a cell marks it as free.
        return cells is not null && cells.Cells[at.cell].Length > 0 ? cells.Cells[at.cell] : null;
    }

    /// <summary>
    /// The right and bottom edges are exclusive.
    /// </summary>
    static bool Inside(UiRect r, int x, int y) => x >= r.X && x < r.Right && y >= r.Y && y < r.Bottom;

    /// <summary>The visitor's paperdoll in place of its column; only while there is a visitor.</summary>
    public bool Paperdoll { get; private set; }

    public IReadOnlyList<string> BagItems
    {
        get
        {
            var guest = Guest;
            if (guest is null) return Array.Empty<string>();
            List<string> items = [];
            // Items in a paperdoll slot are left out, so the bag lists only what is carried
            // unequipped.
            items.AddRange(guest.Items.Where(i => !Equipment.Slots(guest).Contains(i, StringComparer.OrdinalIgnoreCase)));
            return items;
        }
    }
    /// <summary>The fort's own store.</summary>
    public IReadOnlyList<string> StoreItems => Fort.Items;

    /// <summary>
    /// Both cell lists are rebuilt from the item ids on each access. Each cell's Top is the item
    /// that commands and cards act on.
    /// </summary>
    public IReadOnlyList<ItemCell> BagCells => ItemCells.Fold(BagItems, _c.Map);
    public IReadOnlyList<ItemCell> StoreCells => ItemCells.Fold(StoreItems, _c.Map);
    MapStack? Guest => VisitorId.Length > 0 && _c.Map.Stacks.TryGetValue(VisitorId, out var s) ? s : null;

    void ShapeItems(List<UiElement> elements, IReadOnlyList<UiScreen> screens)
    {
        // The bag list's spacing is kept for the store too, since ListAt hit-tests both lists with
        // _listSpec.
        var bag = elements.First(e => e.Id == Bag);
        var store = elements.First(e => e.Id == Store).Rect;
        var spec = bag.List ?? new UiList();
        _bag = bag.Rect;
        _store = store;
        _listSpec = spec;
        // The paperdoll view inserts its elements using the doll element and the extra screens.
        // Item frames are added for the slot images and both lists.
        _doll.Insert(elements, screens, Doll);
        ItemFrames.Insert(elements, [.. ManageStackLogic.SlotImages, Bag, Store]);
    }

    /// <summary>The drop marks on the paperdoll's slots and on the two item lists while an item
    /// is carried.</summary>
    void ItemFramesRender(UiScreenState ui)
    {
        var pick = _itemDrag;
        var dragged = Dragged;
        // Slot marks appear only while the paperdoll is shown and an item is carried. A
        // slot-to-slot move passes its source slot to the check.
        Func<int, DropFrame>? slot = Paperdoll && dragged is { } item && Guest is { } guest
            ? s => ItemFrames.Slot(_c.Session, guest.Id, item.item, s, pick is ('s', var from) ? from : null)
            : null;
        ItemFrames.Slots(ui, ManageStackLogic.SlotImages, slot);
        // A list is marked as a drop target only when it is not the list the item came from, and
        // the bag also needs a visitor.
        ItemFrames.List(ui, Bag, dragged is not null && Guest is not null && pick is not ('l', _));
        ItemFrames.List(ui, Store, dragged is not null && pick is not ('r', _));
    }

    void RefreshItems(UiScreenState ui, bool guest)
    {
        var map = _c.Map;
        // Without a guest the paperdoll toggle is disabled and the paperdoll is switched off, so
        // the doll cannot stay visible with no visitor.
        ui.SetEnabled("TOG_PAPERDOLL", guest);
        if (!guest) Paperdoll = false;
        ui.SetChecked("TOG_PAPERDOLL", Paperdoll);
        ui.SetImage(Doll, !Paperdoll ? "DLG_CITY_STACK_GROUP_BG" : _doll.Background ?? "DLG_PAPERDOLL_PAPERDOLL_BG", UiImageAlign.Fit);
        PaperdollView.Render(ui, Paperdoll, Guest, map);
        // Cards are rebuilt in full on each refresh from the folded cells, using each list's own
        // display spec.
        ui.SetCards(Bag, [.. BagCells.Select(c => ItemCells.Card(c, _c, ItemCells.Spec(ui, Bag)))]);
        ui.SetCards(Store, [.. StoreCells.Select(c => ItemCells.Card(c, _c, ItemCells.Spec(ui, Store)))]);
        Stats(ui, guest);
    }

    void Stats(UiScreenState ui, bool guest)
    {
        // Skill icons are listed only for a guest shown without the paperdoll.
        ui.SetCards(SkillIcons, !Paperdoll && Guest is { } guestStack
            ? [.. HeroSkills.Rows(_c, guestStack).Select(r => new UiCard($"Icons:{r.Item1}", default(UiPoint), null))]
            : (IReadOnlyList<UiCard>)Array.Empty<UiCard>());
        // The gold line makes way for the paperdoll.
        ui.SetHidden("IMG_MANA_GOLD", Paperdoll);
        ui.SetHidden("TXT_GOLD", Paperdoll);
        if (Paperdoll || !guest)
        {
            // With the paperdoll showing, the left stats text is blank; with no guest it shows a
            // fixed hint.
            ui.SetText("TXT_LSTACK_STATS", Paperdoll ? "" : _c.Text("X005TA0158"));
        }
        else if (Guest is { } gs)
        {
            var cells = _c.Session.GroupCells(gs.Id);
            // The leader takes one place, so both numbers leave it out: 3 occupied cells and
            // leadership 4 give USED 2 and AVAIL 3. A missing group counts as 1 occupied, giving
            // 0.
            string qty = UiTemplate.Fill(_c.Text("X005TA0575"),
                ("USED", (cells?.Occupied ?? 1) - 1), ("AVAIL", _c.Session.Leadership(gs) - 1));
            ui.SetText("TXT_LSTACK_STATS",
                $"{_c.Text("X005TA0080")}" +
                UiTemplate.Fill(_c.Text("X005TA0169"), ("NOW", gs.Move), ("MAX", _c.Session.DayAllowance(gs))) +
                UiTemplate.Fill(_c.Text("X005TA0166"), ("QTY", qty)));
        }
        var fort = Fort;
        string active = $"{_c.Text("X005TA0081")}\\n";
        // Villages add their size and their guard count against that size, with a missing size
        // counted as 1.
        if (fort.Kind == SiteKind.Village) active += $"{_c.Text("X005TA0208")} {fort.Size ?? 1}\\n"
            + UiTemplate.Fill(_c.Text("X005TA0576"), ("IN", fort.Guards.Count), ("TOTAL", fort.Size ?? 1));
        ui.SetText("TXT_RSTACK_STATS", active);
    }

    /// <summary>The picture carried under the pointer: the dragged item's icon, or the dragged
    /// unit's face.</summary>
    public string? DragImage => _itemDrag switch
    {
        ('l', var i) => i < BagCells.Count ? ItemCells.Icon(BagCells[i].Top, _c) : null,
        ('r', var i) => i < StoreCells.Count ? ItemCells.Icon(StoreCells[i].Top, _c) : null,
        ('s', var i) => Guest is { } g && Equipment.Slots(g)[i] is { Length: > 0 } item ? ItemCells.Icon(item, _c) : null,
        { } => null,
        null => _drag is { } cell ? ItemCells.Face(UnitAt(cell), _c) : null,
    };

    /// <summary>The carried item and the stack it comes from.</summary>
    (string stack, string item)? Dragged => _itemDrag switch
    {
        ('l', var i) => Guest is { } g && i < BagCells.Count ? (g.Id, BagCells[i].Top) : null,
        ('r', var i) => i < StoreCells.Count ? (FortId, StoreCells[i].Top) : null,
        ('s', var i) => Guest is { } g && Equipment.Slots(g)[i] is { Length: > 0 } item ? (g.Id, item) : null,
        _ => null,
    };

    int? SlotTarget(int x, int y)
    {
        // A slot counts only while the paperdoll is shown, an item is carried and the guest
        // exists. Even then it counts only if the slot check gives a mark other than None.
        if (!Paperdoll || _doll.SlotAt(x, y) is not { } slot || Dragged is not { } item || Guest is not { } guest) return null;
        int? from = _itemDrag is ('s', var s) ? s : null;
        return ItemFrames.Slot(_c.Session, guest.Id, item.item, slot, from) == DropFrame.None ? null : slot;
    }

    string? PotionTarget(int x, int y)
    {
        // Returns the unit id in the target cell when DropFrames.Potion marks that cell.
        // ReleaseItems then drinks there instead of moving the item.
        if (Dragged is not { } item || CellAt(x, y) is not { } cell || GroupId(cell.group) is not { } id
            || _c.Session.GroupCells(id) is not { } cells) return null;
        return DropFrames.Potion(_c, item.stack, item.item, cells, cell.cell) != DropFrame.None ? cells.Cells[cell.cell] : null;
    }

    /// <summary>Takes up the item under the pointer: a bag or store cell, or a filled paperdoll
    /// slot of the visitor.</summary>
    bool PressItems(int x, int y, UiScreenState ui)
    {
        // The bag is checked before the store, then the paperdoll's filled slots; an empty slot
        // cannot be taken up.
        _itemDrag = ListAt(_bag, Bag, BagCells.Count, x, y, ui) is { } b ? ('l', b)
            : ListAt(_store, Store, StoreCells.Count, x, y, ui) is { } r ? ('r', r)
            : Paperdoll && _doll.SlotAt(x, y) is { } s && Guest is { } guest
                && Equipment.Slots(guest)[s] is { Length: > 0 } ? ('s', s) : null;
        return _itemDrag is not null;
    }

    /// <summary>Whether the carried item would be taken at the point, by the same rules as
    /// ReleaseItems; null when no item is carried.</summary>
    bool? ItemDropAccepts(int x, int y)
    {
        if (_itemDrag is not { } pick) return null;
        // A potion drop on a unit takes priority over list and slot targets, as in ReleaseItems.
        // Each source accepts every destination except itself: bag to store or slot, store to bag
        // or slot, slot to bag or store.
        if (PotionTarget(x, y) is not null) return true;
        bool overBag = Guest is not null && Inside(_bag, x, y);
        bool overStore = Inside(_store, x, y);
        return pick.where switch
        {
            'l' => overStore || SlotTarget(x, y) is not null,
            'r' => overBag || SlotTarget(x, y) is not null,
            's' => overBag || overStore,
            _ => false,
        };
    }

    bool ReleaseItems(int x, int y)
    {
        if (_itemDrag is not { } pick) return false;
        // Dragged is read before _itemDrag is cleared, since it is derived from it.
        if (PotionTarget(x, y) is { } target && Dragged is { } potion)
        {
            _itemDrag = null;
            LastRefusal = PotionDrops.Drink(_c, _requests, potion.stack, potion.item, target);
            return true;
        }
        // SlotTarget also reads the carried item through _itemDrag, so it must run before the
        // pickup is cleared.
        int? slot = SlotTarget(x, y);
        _itemDrag = null;
        // With no guest the release is still consumed, but no move is made.
        if (Guest is not { } guest) return true;
        string fort = FortId;
        string stack = guest.Id;
        bool overBag = Inside(_bag, x, y);
        bool overStore = Inside(_store, x, y);
        switch (pick.where)
        {
            case 'l':
                if (overStore) LastRefusal = _c.Session.ExchangeItem(stack, fort, BagCells[pick.index].Top);
                else if (slot is { } bagSlot) Equip(stack, BagCells[pick.index].Top, bagSlot);
                break;
            case 'r':
                if (overBag) LastRefusal = _c.Session.ExchangeItem(fort, stack, StoreCells[pick.index].Top);
                else if (slot is { } storeSlot)
                {
                    // A store item is moved into the stack first and is equipped only if that move
                    // succeeded.
                    string item = StoreCells[pick.index].Top;
                    LastRefusal = _c.Session.ExchangeItem(fort, stack, item);
                    if (LastRefusal is null) Equip(stack, item, storeSlot);
                }
                break;
            case 's':
                if (overBag)
                {
                    // Unequipping leaves no refusal to keep, so any earlier one is cleared.
                    _c.Session.UnequipItem(stack, pick.index);
                    LastRefusal = null;
                }
                else if (overStore) LastRefusal = _c.Session.ExchangeItem(stack, fort, Equipment.Slots(guest)[pick.index]);
                break;
        }
        return true;
    }

    void Equip(string stack, string item, int slot)
    {
        // The default EquipRefusal value means success. A refusal that has a text also gets a
        // message.
        var refusal = _c.Session.EquipItem(stack, item, slot);
        LastRefusal = refusal == default(EquipRefusal) ? null : refusal.ToString();
        if (ManageStackLogic.RefusalText(refusal) is { } text) _requests.Add(new UiTell(_c.Text(text)));
    }

    /// <summary>An item's or a unit's card for what lies under the pointer.</summary>
    public void RightPress(int x, int y, UiScreenState ui)
    {
        // An item card comes first, checking bag, store and paperdoll slots in that order. Only
        // when no item is under the pointer does it look for a unit.
        string? item = ListAt(_bag, Bag, BagCells.Count, x, y, ui) is { } b ? BagCells[b].Top
            : ListAt(_store, Store, StoreCells.Count, x, y, ui) is { } r ? StoreCells[r].Top
            : Paperdoll && _doll.SlotAt(x, y) is { } s && Guest is { } guest && Equipment.Slots(guest)[s] is { Length: > 0 } equipped ? equipped
            : null;
        if (item is not null)
        {
            if (ItemCards.For(_c, item, null, false, 0) is { } card) _requests.Add(card);
            return;
        }
        if (CellAt(x, y) is not { } cell) return;
        if (UnitCards.For(_c, GroupId(cell.group), cell.cell) is { } unitCard) _requests.Add(unitCard);
    }

    int? ListAt(UiRect list, string id, int count, int x, int y, UiScreenState ui)
    {
        // Cells sit in a row spaced by width plus gap, and a point in a gap gives null. For
        // example, with width 50, gap 10 and the list at X 100, x 165 gives column 1 and lies 5
        // into that cell, so the index is ListTop + 1. x 155 gives column 0 but lies 55 into the
        // step, inside the gap. Indexes past count give null.
        if (!Inside(list, x, y) || _listSpec.CellWidth <= 0) return null;
        int step = _listSpec.CellWidth + _listSpec.GapX;
        int column = (x - list.X) / step;
        if (x - list.X - column * step >= _listSpec.CellWidth) return null;
        int index = ui.ListTop(id) + column;
        return index < count ? index : null;
    }
}
