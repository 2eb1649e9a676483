/*
 * Drives a window for one map stack that shows the leader face, name, stats and skills, seven
 * equipment slots taken from a paper doll screen, and a bag of unworn items, with drag and drop
 * among unit cells, slots and bag. Shape must run before any hit testing, because it records the
 * anchor cell rect, the bag rect and list spec, and the slot rects that Press, Release and
 * RightPress read. Press records a drag source, or the pressed cell while a tool is active.
 * Release carries out the move, equip, unequip, drink or tool order through the session, then
 * Refresh redraws everything and recomputes drop frames. Close, drop, card and message requests
 * are queued for the caller to pull through TakeRequest.
 */
using D2.Data.Map;
using D2.Data.Menu;
using D2.Rules.Map;
using D2.Rules.Magic;

namespace D2.Data.Ui.Windows;

using Magic = D2.Rules.Magic;

/// <summary>
/// Manage-stack window: leader portrait, name and abilities, paper doll slots and item bag,
/// drag and drop of units and items, plus the dismiss and stop-growth tools.
/// </summary>
public sealed class ManageStackLogic : IWindowLogic, IScreenLogic
{
    public const string Screen = "DLG_MANAGE_STACK";
    public const string Group = "S";
    /// <summary>
    /// The array index is the slot index: Refresh pairs SlotImages[s] with
    /// Equipment.Slots(stack)[s], and _slots is keyed by the same index.
    /// </summary>
    public static readonly string[] SlotImages = { "IMG_BANNER", "IMG_TOME", "IMG_BATTLE1", "IMG_BATTLE2", "IMG_ARTIFACT1", "IMG_ARTIFACT2", "IMG_BOOTS" };

    private const string Anchor = "IMG_SLOT1";
    private const string Bag = "MLBOX_INVENTORY";
    private const string Skills = "LBOX_ITEM_ICON";
    private const string ItemArchive = "IconItem";

    private readonly WindowContext _c;
    private readonly IReadOnlyList<UiScreen> _screens;
    private readonly StackTexts _texts;
    private readonly UiRequests _requests = new();
    private UiRect _first;
    private UiList _bagSpec = new();
    private Dictionary<int, UiRect> _slots = new();
    private UiRect _bag;
    /// <summary>
    /// Kind 'u' holds a unit's first cell position, 'b' an index into BagCells and 's' a slot
    /// index; Press sets it and both Press and Release clear it.
    /// </summary>
    private (char Kind, int Index)? _drag;
    /// <summary>
    /// Cell pressed while a tool is active; Release applies the tool only over this same cell.
    /// </summary>
    private int? _toolPress;

    public ManageStackLogic(WindowContext context, string stackId, IReadOnlyList<UiScreen> screens, StackTexts texts)
    {
        _c = context ?? throw new ArgumentNullException(nameof(context));
        StackId = stackId;
        _screens = screens ?? throw new ArgumentNullException(nameof(screens));
        _texts = texts ?? throw new ArgumentNullException(nameof(texts));
    }

    public string StackId { get; }
    /// <summary>Dismiss or stop-growth tool; it returns to None once applied.</summary>
    public CityTool Tool { get; private set; }
    /// <summary>Last refusal reason, exposed for tests.</summary>
    public string? LastRefusal { get; private set; }

    public UiRequest? TakeRequest() => _requests.Take();
    private MapStack Stack => _c.Map.Stacks[StackId];

    /// <summary>Inventory items not worn by this group.</summary>
    public IReadOnlyList<string> BagItems
    {
        get
        {
            // Empty strings mark empty slots and are dropped. Matching is by name, ignoring case,
            // so any stack item whose name equals a worn item is left out of the bag.
            var worn = Magic.Equipment.Slots(Stack).Where(s => s.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var rest = new List<string>();
            rest.AddRange(Stack.Items.Where(i => !worn.Contains(i)));
            return rest;
        }
    }

    /// <summary>
    /// Bag indices in _drag, BagAt and RightPress refer to this folded list, not to BagItems.
    /// </summary>
    public IReadOnlyList<ItemCell> BagCells => ItemCells.Fold(BagItems, _c.Map);
    /// <summary>Compact state for tests: unit positions, 7 slots, bag count, refusal.</summary>
    public string Summary
    {
        get
        {
            var eq = Magic.Equipment.Slots(Stack);
            // One character per slot, 'x' for filled and '.' for empty; positions use the same
            // marks per cell, or dashes when the session has no cells for the group.
            string slots = string.Concat(eq.Select(s => s.Length > 0 ? 'x' : '.'));
            UnitCells? cells = _c.Session.GroupCells(StackId);
            string positions = cells is UnitCells
                ? new string(cells.Cells.Select(id => id.Length == 0 ? '.' : 'x').ToArray())
                : "------";
            return $"отряд={StackId} S={positions} кукла={slots} сумка={BagItems.Count} отказ={(LastRefusal ?? "-").Replace(' ', '_')}";
        }
    }

    public UiScreen Shape(UiScreen screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // First throws if the anchor or the bag element is absent from the screen.
        _first = screen.Elements.First(e => e.Id == Anchor).Rect;
        UiElement bag = screen.Elements.First(e => e.Id == Bag);
        (UiRect rect, UiList spec) = (bag.Rect, bag.List ?? new UiList());
        _bag = rect;
        _bagSpec = spec;
        UiScreen shaped = UnitGroupLayout.Expand(screen, Anchor, Group, true);
        UiScreen? face = _screens.FirstOrDefault(s => s.Id == "DLG_PAPERDOLL");
        // Without a paper doll screen no slot rects are recorded, so slot hit tests find nothing.
        if (face is null) return shaped;
        UiRect body = screen.Elements.First(e => e.Id == "IMG_PAPERDOLL_BG").Rect;
        // The doll background is dropped and replaced by the doll image, placed at its origin with
        // the doll's design size.
        var older = shaped.Elements.Where(e => e.Id != "IMG_PAPERDOLL_BG").ToList();
        var added = new List<UiElement>();
        added.Add(new UiElement { Id = "IMG_PAPERDOLL", Kind = UiKind.Image, Rect = new(body.X, body.Y, face.Design.Width, face.Design.Height), Image = face.Background });
        // Doll elements are offset by the background origin, e.g. (10,20) over a background at
        // (100,50) becomes (110,70).
        added.AddRange(face.Elements.Select(e => e with { Rect = e.Rect with { X = e.Rect.X + body.X, Y = e.Rect.Y + body.Y } }));
        // Only slot images that exist in the doll get an entry.
        _slots = SlotImages.Select((id, slot) => (id, slot)).Where(p => added.Any(e => e.Id == p.id)).ToDictionary(p => p.slot, p => added.First(e => e.Id == p.id).Rect);
        older.InsertRange(0, added);
        ItemFrames.Insert(older, [.. SlotImages, Bag]);
        return shaped with { Elements = older };
    }

    public void Open(UiScreenState ui) => Refresh(ui);
    public void Resume(UiScreenState ui) => Refresh(ui);
    /// <summary>
    /// False only for the drop button and the two tool toggles; true for every other element.
    /// </summary>
    public bool Allows(string element, UiScreenState ui) => element is not ("BTN_PICK_UP_DROP" or "TOG_DISMISS" or "TOG_DYNLEVEL");

    public void Handle(UiEvent e, UiScreenState ui)
    {
        // Unchecking either toggle sets the tool to None, whichever tool was active.
        if (e is UiToggled t && e.Element == "TOG_DISMISS") Tool = t.Checked ? CityTool.Dismiss : CityTool.None;
        if (e is UiToggled t2 && e.Element == "TOG_DYNLEVEL") Tool = t2.Checked ? CityTool.StopGrowth : CityTool.None;
        // Close is queued before drop. Any other event, including a drop click while CanDrop is
        // false, refreshes.
        if (e is UiClicked && e.Element == "BTN_PICK_UP_DROP" && CanDrop)
        {
            _requests.Add(new UiClose());
            _requests.Add(new UiDrop(StackId));
        }
        else Refresh(ui);
    }

    private bool CanDrop => BagItems.Count > 0 && Stack.Inside.Length == 0;

    public void Press(int x, int y, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // Both are cleared first so nothing from an earlier press survives.
        _drag = null;
        _toolPress = null;
        if (Tool != CityTool.None)
        {
            // With a tool active only the cell is recorded and no frames are redrawn.
            _toolPress = CellAt(x, y);
        }
        else
        {
            // Unit cells win over the bag, and the bag over slots. PositionOf gives the unit's
            // first cell, so either half of a big unit yields the same source.
            if (CellAt(x, y) is int position && _c.Session.GroupCells(StackId) is { } cells
                && cells.Cells[position].Length > 0)
            {
                _drag = ('u', cells.PositionOf(cells.Cells[position]));
            }
            else if (BagAt(x, y, ui) is { } b)
            {
                _drag = ('b', b);
            }
            else if (SlotAt(x, y) is { } slot)
            {
                // Empty slots start no drag.
                if (Magic.Equipment.Slots(Stack)[slot].Length > 0) _drag = ('s', slot);
            }
            Frames(ui);
        }
    }

    private void Frames(UiScreenState ui)
    {
        UnitCells? cells = _c.Session.GroupCells(StackId);
        // A tool chooses the frames first; otherwise the drag kind does, and bag or slot drags
        // show where the item can be drunk. The bag index is checked against the current count.
        Func<int, DropFrame>? unit = cells is null ? null : Tool switch
        {
            CityTool.Dismiss => p => DropFrames.Dismiss(_c, StackId, cells, p, false),
            CityTool.StopGrowth => p => DropFrames.StopGrowth(_c, cells, p),
            _ => _drag switch
            {
                ('u', var source) => p => DropFrames.Unit(_c.Session, StackId, source, StackId, p),
                ('b', var b) when b < BagCells.Count => p => DropFrames.Potion(_c, StackId, BagCells[b].Top, cells, p),
                ('s', var s) when Magic.Equipment.Slots(Stack)[s] is { Length: > 0 } item => p => DropFrames.Potion(_c, StackId, item, cells, p),
                _ => null
            }
        };
        UnitCellsView.Frames(ui, Group, cells, unit);
        (string Item, int? From)? d = Tool switch
        {
            CityTool.None => _drag switch
            {
                ('b', int b) when b < BagCells.Count => (BagCells[b].Top, null),
                ('s', int s) when Magic.Equipment.Slots(Stack)[s] is { Length: > 0 } item => (item, s),
                _ => null
            },
            _ => null
        };
        ItemFrames.Slots(ui, SlotImages, d is null ? null : s => ItemFrames.Slot(_c.Session, StackId, d.Value.Item, s, d.Value.From));
        // The bag is framed only for slot drags, since dropping on it unequips.
        ItemFrames.List(ui, Bag, d is { From: not null });
    }

    /// <summary>
    /// Any frame other than None counts as acceptance.
    /// </summary>
    private bool SlotTakes(string item, int slot, int? from) => ItemFrames.Slot(_c.Session, StackId, item, slot, from) != DropFrame.None;

    private bool Takes(string item, int position)
    {
        UnitCells? cells = _c.Session.GroupCells(StackId);
        return cells is not null && DropFrames.Potion(_c, StackId, item, cells, position) != DropFrame.None;
    }

    public string? DragImage => _drag switch
    {
        ('u', int sourceIndex) when _c.Session.GroupCells(StackId) is { } cells
            => ItemCells.Face(cells.Cells[sourceIndex], _c),
        ('b', int i) when i < BagCells.Count => ItemCells.Icon(BagCells[i].Top, _c),
        ('s', int s) when Magic.Equipment.Slots(Stack)[s] is { Length: > 0 } item => ItemCells.Icon(item, _c),
        _ => null
    };

    public void RightPress(int x, int y, UiScreenState ui)
    {
        // Only the first match queues a card: unit, then skill row, then bag item, then slot item.
        if (UnitCards.For(_c, StackId, CellAt(x, y)) is { } unitCard) _requests.Add(unitCard);
        else if (SiteLogicLists.At(ui, Skills, SkillRows(Stack).Count, x, y) is int lo) _requests.Add(HeroSkills.Card(_c, SkillRows(Stack)[lo].Item2));
        else if (BagAt(x, y, ui) is int i && ItemCards.For(_c, BagCells[i].Top, _texts, false) is { } card) _requests.Add(card);
        else if (SlotAt(x, y) is int s && Magic.Equipment.Slots(Stack)[s] is { Length: > 0 } item
            && ItemCards.For(_c, item, _texts, false) is { } slotCard) _requests.Add(slotCard);
    }

    public void Release(int x, int y, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        (char Kind, int Index)? drag = _drag;
        _drag = null;
        if (Tool is not (CityTool.None))
        {
            // The tool is applied only if release lands on the pressed cell and that cell holds a
            // unit; the tool then resets to None, otherwise it stays selected.
            if (CellAt(x, y) is int p && p == _toolPress && _c.Session.GroupCells(StackId) is UnitCells cells
                && cells.Cells[p] is { Length: > 0 } cell)
            {
                // The return value is assigned after the call, so it replaces anything the
                // callback stored during it.
                LastRefusal = Tool == CityTool.Dismiss ? UnitOrders.Dismiss(_c, _requests, StackId, cell, r => LastRefusal = r)
                                                       : UnitOrders.StopGrowth(_c, _requests, cell, r => LastRefusal = r);
                Tool = CityTool.None;
            }
            _toolPress = null;
            Refresh(ui);
            return;
        }
        // A press that started no drag ends here without a refresh.
        if (drag == null) return;
        switch (drag!.Value.Kind)
        {
            case 'u' when CellAt(x, y) is int target && target != drag.Value.Index:
            {
                // A big unit's target snaps to an even position, e.g. 5 becomes 4 and 4 stays 4.
                LastRefusal = _c.Session.MoveInGroup(StackId, drag.Value.Index, BigAt(drag.Value.Index) ? target - target % 2 : target);
                break;
            }
            // If the slot refuses, control falls to the next case, which tries drinking on a unit
            // cell.
            case 'b' when SlotAt(x, y) is int s && SlotTakes(BagCells[drag.Value.Index].Top, s, null):
                Equip(BagCells[drag.Value.Index].Top, s); break;
            case 'b':
                if (CellAt(x, y) is int d) Drink(BagCells[drag.Value.Index].Top, d);
                break;
            // Dropping a slot item over the bag is checked before slot-to-slot moves and clears
            // the refusal.
            case 's' when Inside(_bag, x, y):
                _c.Session.UnequipItem(StackId, drag.Value.Index); LastRefusal = null; break;
            // The item is unequipped before equipping the new slot; if EquipItem refuses, it is
            // left unequipped.
            case 's' when SlotAt(x, y) is int s && s != drag.Value.Index && SlotTakes(Magic.Equipment.Slots(Stack)[drag.Value.Index], s, drag.Value.Index):
                string item = Magic.Equipment.Slots(Stack)[drag.Value.Index];
                _c.Session.UnequipItem(StackId, drag.Value.Index);
                Equip(item, s);
                break;
            case 's':
                if (CellAt(x, y) is int slotTarget && Magic.Equipment.Slots(Stack)[drag.Value.Index] is { Length: > 0 } slotted) Drink(slotted, slotTarget);
                break;
        }
        Refresh(ui);
    }

    private void Equip(string item, int slot)
    {
        EquipRefusal result = _c.Session.EquipItem(StackId, item, slot);
        // LastRefusal stores the enum name, or null on success.
        LastRefusal = result == EquipRefusal.Ok ? null : result.ToString();
        // Every non-Ok result queues the same general message.
        if (RefusalText(result) is { } msg) _requests.Add(new UiTell(_c.Text(msg)));
    }

    /// <summary>Text key for an equip refusal; Ok has no message, every refusal the general one.</summary>
    public static string? RefusalText(EquipRefusal refusal) => refusal switch
    {
        EquipRefusal.Ok => null,
        _ => "X005TA0608"
    };

    private void Drink(string item, int position)
    {
        // A drop the cell does not take does nothing and leaves LastRefusal unchanged.
        if (!Takes(item, position)) return;
        LastRefusal = PotionDrops.Drink(_c, _requests, StackId, item, _c.Session.GroupCells(StackId)!.Cells[position]);
    }

    private void Refresh(UiScreenState ui)
    {
        MapStack stack = Stack;
        MapState map = _c.Map;
        // A missing leader gives an empty type, which clears the face image.
        string leaderType = map.Units.TryGetValue(stack.LeaderId, out MapUnit? leader) ? leader.TypeId : "";
        ui.SetImage("IMG_LEADER_FACE", leaderType.Length > 0 ? _c.Faces.Large(leaderType) : null, UiImageAlign.Fit);
        StackLook? look = _c.Session.Looks.Stacks.FirstOrDefault(s => s.Id.Equals(stack.Id, StringComparison.OrdinalIgnoreCase));
        // A non-empty leader name from the stack looks overrides the unit type name.
        ui.SetText("TXT_NAME", look?.LeaderName is { Length: > 0 } name ? name : _c.UnitName(leaderType));
        UnitCells? cells = _c.Session.GroupCells(StackId);
        int avail = _c.Session.Leadership(stack);
        // Occupied falls back to 0 without cells; this filled text is then nested into the stats
        // text.
        var leadership = UiTemplate.Fill(_c.Text("X005TA0575"), ("USED", cells?.Occupied ?? 0), ("AVAIL", avail));
        int scout = _c.Session.ScoutRange(stack);
        ui.SetText("TXT_STACK_STATS", UiTemplate.Fill(_c.Text("X005TA0400"), ("MOVE1", stack.Move), ("MOVE2", _c.Session.DayAllowance(stack)), ("LEADERSHIP", leadership), ("SCOUTRNG", scout)));
        ui.SetText("TXT_LEADER_ABILITY", _c.Text("X005TA0185"));
        ui.SetCards(Skills, SkillRows(stack).Select(r => new UiCard("Icons:" + r.Icon, new UiPoint(0, 0), UiTemplate.Fill(_c.Text("X005TA0940"), ("ABIL", _c.Text(r.Skill))), new(36, 0, 122, 36))).ToList());
        ui.SetEnabled("BTN_PICK_UP_DROP", CanDrop);
        ui.SetChecked("TOG_DISMISS", Tool == CityTool.Dismiss);
        ui.SetChecked("TOG_DYNLEVEL", Tool == CityTool.StopGrowth);
        IReadOnlyList<string> slotsShown = Magic.Equipment.Slots(stack);
        // Only slot images present on the screen are set; an empty slot or an unknown item type
        // clears the image.
        for (int s = 0; s < SlotImages.Length; s++)
            if (ui.Screen.Elements.Any(e => e.Id == SlotImages[s]))
                ui.SetImage(SlotImages[s],
                    slotsShown[s].Length > 0 && map.ItemTypes.TryGetValue(slotsShown[s], out string? pic)
                        ? ItemArchive + ":" + pic : null, UiImageAlign.Fit);
        // The list top is read before the cards are replaced and then restored, clamped to the
        // last item: top 5 with 3 items selects 2. A top of 0 is not restored.
        int top = ui.ListTop(Bag);
        IReadOnlyList<ItemCell> bag = BagCells;
        ui.SetCards(Bag, bag.Select(c => ItemCells.Card(c, _c, _bagSpec)).ToList());
        if (top > 0 && bag.Count > 0) ui.Select(Bag, Math.Min(top, bag.Count - 1));
        UnitCellsView.Render(ui, Group, cells, _c, stack.Owner);
        // Frames run last so they reflect the state just rendered.
        Frames(ui);
    }

    public IReadOnlyList<(string Icon, string Skill)> SkillRows(MapStack stack)
        => HeroSkills.Rows(_c, stack);

    private bool BigAt(int position)
    {
        UnitCells? c = _c.Session.GroupCells(StackId);
        // A cell is big when it is occupied and its pair holds the same id.
        return c is not null && c.Cells[position].Length > 0
            && string.Equals(c.Cells[GroupArrange.Pair(position)], c.Cells[position], StringComparison.OrdinalIgnoreCase);
    }

    private int? CellAt(int x, int y)
    {
        if (UnitGroupLayout.PositionAt(_first, true, x, y) is not int p) return null;
        UnitCells? cells = _c.Session.GroupCells(StackId);
        // An occupied cell maps to its unit's first position; an empty cell returns its own
        // position.
        return cells is not null && cells.Cells[p].Length > 0 ? cells.PositionOf(cells.Cells[p]) : p;
    }

    private int? SlotAt(int x, int y)
    {
        // Returns the first slot whose rect contains the point.
        foreach ((int slot, UiRect rect) in _slots) if (Inside(rect, x, y)) return slot;
        return null;
    }

    private int? BagAt(int x, int y, UiScreenState ui)
    {
        if (!Inside(_bag, x, y) || _bagSpec.CellWidth <= 0) return null;
        // Only columns are resolved. With CellWidth 40 and GapX 8 the step is 48, so x 100 px into
        // the bag gives column 2, offset 4, index top+2, while x 90 gives column 1 and offset 42,
        // which lands in the gap and returns null.
        int step = _bagSpec.CellWidth + _bagSpec.GapX;
        int column = (x - _bag.X) / step;
        if (x - _bag.X - column * step >= _bagSpec.CellWidth) return null;
        int i = ui.ListTop(Bag) + column;
        return i < BagCells.Count ? i : null;
    }

    /// <summary>
    /// Right and bottom edges are excluded.
    /// </summary>
    private static bool Inside(UiRect r, int x, int y) => x >= r.X && x < r.Right && y >= r.Y && y < r.Bottom;
}
