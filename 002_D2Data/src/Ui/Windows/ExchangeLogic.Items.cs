/*
 * Handles the item half of the exchange window: each side's equipped slots, shown as paperdoll
 * images, and its bag list of unequipped items. ShapeItems runs inside Shape and fills _slots, and
 * SlotAt finds nothing until it has run. A press stores the item drag in _itemDrag as side,
 * bag-or-slot and index. Rendering, hit tests and acceptance checks then re-derive the dragged
 * code from current map state each time. On release, the item is given to a unit as a potion, sent
 * to the other side's bag, unequipped into its own bag, or equipped into a paperdoll slot.
 */
using D2.Rules.Map;
using D2.Rules.Magic;

namespace D2.Data.Ui.Windows;

public sealed partial class ExchangeLogic
{
    // --- Портретная панель группы: предметы ---
    public string? DragImage
    {
        // An item drag takes precedence over a unit drag. The bag index is checked again against
        // the current cell count, and an empty equipped slot yields no image.
        get
        {
            if (_itemDrag is { } drag)
            {
                if (Stack(drag.Side) is not { } owner) return null;
                return drag.Bagged ? drag.Slot < BagCells(drag.Side).Count ? ItemCells.Icon(BagCells(drag.Side)[drag.Slot].Top, _c) : null
                    : Equipment.Slots(owner)[drag.Slot] is { Length: > 0 } equipped ? ItemCells.Icon(equipped, _c) : null;
            }
            return _drag is { } cell ? ItemCells.Face(UnitAt(cell), _c) : null;
        }
    }

    /// <summary>
    /// Prefix of item images, which are set as "IconItem:" followed by the item type's look.
    /// </summary>
    private const string ItemArchive = "IconItem";

    private string? _dollBackground;

    public bool Paperdoll { get; private set; }

    /// <summary>
    /// When Bagged is true, Slot indexes BagCells(Side); otherwise it indexes Equipment.Slots of
    /// that side's stack.
    /// </summary>
    private (string Side, bool Bagged, int Slot)? _itemDrag;

    private readonly Dictionary<(string Side, int Slot), UiRect> _slots = new();

    /// <summary>
    /// Swaps the "IMG_" prefix of the shared slot image id for "IMG_" plus the side, so a
    /// hypothetical entry "IMG_X" with side "L" becomes "IMG_LX".
    /// </summary>
    private static string SlotImage(string side, int slot) =>
        "IMG_" + side + ManageStackLogic.SlotImages[slot].Substring("IMG_".Length);

    public IReadOnlyList<string> BagItems(string side)
    {
        var stack = Stack(side);
        // Bag items are the stack's items whose code does not appear among the equipped slots,
        // compared case-insensitively. A missing stack gives an empty list.
        return stack is null ? [] : [.. stack.Items.Where(i => !Rules.Magic.Equipment.Slots(stack).Contains(i, StringComparer.OrdinalIgnoreCase))];
    }

    /// <summary>
    /// Bag drag indexes refer to these folded cells, not to BagItems, and each cell's Top code is
    /// the item acted on.
    /// </summary>
    public IReadOnlyList<ItemCell> BagCells(string side) => ItemCells.Fold(BagItems(side), _c.Map);

    private static string BagList(string side) => $"MLBOX_{side}INVENTORY";

    private void ShapeItems(List<UiElement> elements)
    {
        // Null when no screen has that id; RefreshSide then falls back to a fixed frame name.
        _dollBackground = _screens.FirstOrDefault(s => s.Id == "DLG_PAPERDOLL")?.Background;
        // Slot ids absent from the shaped screen are skipped, so SlotAt can never hit them.
        foreach (var side in new[] { Left, Right })
            for (var s = 0; s < ManageStackLogic.SlotImages.Length; s++)
                if (elements.FirstOrDefault(e => e.Id == SlotImage(side, s)) is { } slot)
                    _slots[(side, s)] = slot.Rect;
        foreach (var side in new[] { Left, Right })
            ItemFrames.Insert(elements, [.. SlotImages(side), BagList(side)]);
    }

    private static string[] SlotImages(string side) =>
        [.. Enumerable.Range(0, ManageStackLogic.SlotImages.Length).Select(s => SlotImage(side, s))];

    private void RefreshItems(UiScreenState ui, string side, MapStack? stack)
    {
        // The slot list may be shorter than the slot image count, which is why s is checked
        // against slots.Count.
        var slots = stack is null ? [] : Equipment.Slots(stack);
        for (var s = 0; s < ManageStackLogic.SlotImages.Length; s++)
        {
            var id = SlotImage(side, s);
            // Slots are hidden outside paperdoll mode, and an image is set only for a non-empty
            // code found in ItemTypes.
            ui.SetHidden(id, !Paperdoll);
            ui.SetImage(id, Paperdoll && s < slots.Count && slots[s].Length > 0
                && _c.Map.ItemTypes.TryGetValue(slots[s], out var look) ? $"{ItemArchive}:{look}" : null, UiImageAlign.Fit);
        }
        // Bag cards are rendered whether or not paperdoll mode is on.
        ui.SetCards(BagList(side), [.. BagCells(side).Select(c => ItemCells.Card(c, _c, ItemCells.Spec(ui, BagList(side))))]);
    }

    private (string Side, int Position)? SlotAt(int x, int y)
    {
        if (!Paperdoll) return null;
        // Half-open test: the right and bottom edges are outside, and the first matching rect
        // wins.
        foreach (var ((side, slot), rect) in _slots)
            if (x >= rect.X && y >= rect.Y && x < rect.Right && y < rect.Bottom) return (side, slot);
        return null;
    }

    private (string Side, int Slot)? BagAt(int x, int y, UiScreenState ui)
    {
        foreach (var side in new[] { Left, Right })
            if (SiteLogicLists.At(ui, BagList(side), BagCells(side).Count, x, y) is { } cell) return (side, cell);
        return null;
    }

    private string? BagSide(int x, int y, UiScreenState ui) =>
        SiteLogicLists.Inside(ui, BagList(Left), x, y) ? Left
        : SiteLogicLists.Inside(ui, BagList(Right), x, y) ? Right : null;

    /// <summary>Один код предмета под точкой: строка сумки или слот куклы.</summary>
    private string? ItemAt(int x, int y, UiScreenState ui)
    {
        // A bag row is tested before a paperdoll slot.
        if (BagAt(x, y, ui) is { } bag) return BagCells(bag.Side)[bag.Slot].Top;
        if (SlotAt(x, y) is { } slot && Stack(slot.Side) is { } stack
            && Equipment.Slots(stack)[slot.Position] is { Length: > 0 } item) return item;
        return null;
    }

    /// <summary>
    /// Same derivation as DragImage, giving the source stack id and item code, or null for a stale
    /// bag index or an empty slot.
    /// </summary>
    private (string StackId, string Id)? Dragged => _itemDrag is not { } drag
        || Stack(drag.Side) is not { } stack ? null
        : drag.Bagged ? drag.Slot < BagCells(drag.Side).Count ? (stack.Id, BagCells(drag.Side)[drag.Slot].Top) : null
        : Equipment.Slots(stack)[drag.Slot] is { Length: > 0 } item ? (stack.Id, item) : null;

    /// <summary>
    /// Returns the unit at the cell under the pointer when DropFrames.Potion accepts the dragged
    /// item there. CellAt is null in paperdoll mode, so this only works in the group view.
    /// </summary>
    private string? PotionTarget(int x, int y)
    {
        if (Dragged is not { } item || CellAt(x, y) is not { } cell
            || _c.Session.GroupCells(StackOf(cell.Side)) is not { } cells) return null;
        return DropFrames.Potion(_c, item.Item1, item.Item2, cells, cell.Position) != DropFrame.None ? cells.Cells[cell.Position] : null;
    }

    /// <summary>
    /// Null means no item drag, so DropAccepts falls through to unit logic. A bag drop is refused
    /// only for an item dragged from that same bag.
    /// </summary>
    private bool? ItemDropAccepts(int x, int y, UiScreenState ui)
    {
        if (_itemDrag is not { } drag) return null;
        if (PotionTarget(x, y) is not null) return true;
        if (BagSide(x, y, ui) is { } side) return side != drag.Side || !drag.Bagged;
        // A slot drop is refused on the slot the item came from; a bag source uses -1, so it never
        // matches.
        return SlotTarget(x, y) is { } point && (point.Side != drag.Side || point.Slot != (!drag.Bagged ? drag.Slot : -1));
    }

    /// <summary>
    /// The optional drag lets ReleaseItems pass its copy after _itemDrag is cleared.
    /// </summary>
    private (string Side, int Slot)? SlotTarget(int x, int y, (string Side, bool Bagged, int Slot)? drag = null)
    {
        drag ??= _itemDrag;
        if (SlotAt(x, y) is not { } point || drag is not { } d
            || Stack(point.Side) is not { } to || Stack(d.Side) is not { } from) return null;
        // A stale bag index gives "", which the Length check then rejects.
        var code = d.Bagged ? d.Slot < BagCells(d.Side).Count ? BagCells(d.Side)[d.Slot].Top : "" : Equipment.Slots(from)[d.Slot];
        // The last argument is null for a bag source, the source slot for a move on the same side,
        // and -1 for an item from the other side.
        return code.Length > 0 && ItemFrames.Slot(_c.Session, to.Id, code, point.Position,
            d.Bagged ? null : d.Side == point.Side ? d.Slot : -1) != DropFrame.None ? point : null;
    }

    private void ItemFramesRender(UiScreenState ui)
    {
        var drag = _itemDrag;
        var dragged = Dragged;
        foreach (var side in new[] { Left, Right })
        {
            var stack = Stack(side);
            // Slot frames appear only in paperdoll mode while an item is dragged. The bag
            // highlight covers every bag except the one the item came from.
            ItemFrames.Slots(ui, SlotImages(side), Paperdoll && dragged is { } item && stack is not null
                ? s => ItemFrames.Slot(_c.Session, stack.Id, item.Id, s, drag is { Bagged: false } d ? d.Side == side ? d.Slot : -1 : null) : null);
            ItemFrames.List(ui, BagList(side), dragged is not null && stack is not null
                && (drag is not { Bagged: true } b || b.Side != side));
        }
    }

    private bool PressItems(int x, int y, UiScreenState ui)
    {
        // An equipped slot starts a drag only when it holds a non-empty code.
        _itemDrag = BagAt(x, y, ui) is { } bag ? (bag.Side, true, bag.Slot)
            : SlotAt(x, y) is { } slot && Stack(slot.Side) is { } owner
                && Equipment.Slots(owner)[slot.Position] is { Length: > 0 } ? (slot.Side, false, slot.Position) : null;
        return _itemDrag is not null;
    }

    /// <summary>
    /// Returns true whenever an item drag existed, so Release does not also try a unit drop.
    /// </summary>
    private bool ReleaseItems(int x, int y, UiScreenState ui)
    {
        if (_itemDrag is not { } drag) return false;
        // Checked before clearing, because PotionTarget and Dragged both read _itemDrag.
        if (PotionTarget(x, y) is { } vial && Dragged is { } potion)
        {
            _itemDrag = null;
            LastRefusal = PotionDrops.Drink(_c, _requests, potion.Item1, potion.Id, vial);
            return true;
        }
        // Cleared before the remaining checks. A missing stack or a stale bag index ends the drag
        // with no action.
        _itemDrag = null;
        if (Stack(drag.Side) is not { } stack) return true;
        if (drag.Bagged && drag.Slot >= BagCells(drag.Side).Count) return true;
        var code = drag.Bagged ? BagCells(drag.Side)[drag.Slot].Top : Equipment.Slots(stack)[drag.Slot];
        var bagSide = BagSide(x, y, ui);
        if (bagSide is not null)
        {
            // Dropping a bag item into its own bag does nothing and leaves LastRefusal unchanged.
            if (bagSide != drag.Side) LastRefusal = _c.Session.ExchangeItem(StackOf(drag.Side), StackOf(bagSide), code);
            else if (!drag.Bagged) { _c.Session.UnequipItem(stack.Id, drag.Slot); LastRefusal = null; }
        }
        else if (SlotTarget(x, y, drag) is { } to && (to.Side != drag.Side || to.Slot != (!drag.Bagged ? drag.Slot : -1)))
        {
            // Across sides, the item is transferred first and equipped only if the transfer
            // returned no refusal. On the same side, it is unequipped from its old slot before it
            // is equipped in the new one.
            if (to.Side != drag.Side) LastRefusal = _c.Session.ExchangeItem(StackOf(drag.Side), StackOf(to.Side), code);
            else
            {
                if (!drag.Bagged) _c.Session.UnequipItem(stack.Id, drag.Slot);
                LastRefusal = null;
            }
            if (LastRefusal is null) Equip(StackOf(to.Side), code, to.Slot);
        }
        return true;
    }

    /// <summary>
    /// Overwrites any LastRefusal set by the preceding transfer or unequip.
    /// </summary>
    private void Equip(string stack, string item, int slot)
    {
        var refusal = _c.Session.EquipItem(stack, item, slot);
        // The refusal is kept as its enum name, with Ok mapped to null. A message is shown only
        // when RefusalText supplies one.
        LastRefusal = refusal == EquipRefusal.Ok ? null : refusal.ToString();
        if (ManageStackLogic.RefusalText(refusal) is { } reason) _requests.Add(new UiTell(_c.Text(reason)));
    }
}
