using D2.Data.Map;
using D2.Data.Play;
using D2.Rules.Magic;
namespace D2.Data.Ui.Windows;

/// <summary>
/// The highlight frames shown while an item is dragged: one frame element per slot or list,
/// valid, invalid or none.
/// </summary>
public static class ItemFrames
{
    /// <summary>The frame image of a list that would take the dragged item.</summary>
    public const string ListValid = "DRAGDROP_INVENT_VALID";

    /// <summary>One slot's or list's frame element off its own element's name.</summary>
    public static string Element(string slotOrList) => slotOrList + "_DROP";

    /// <summary>
    /// Gives each listed element a frame element with the same rectangle, right after its own.
    /// Ids without an element in <paramref name="elements"/> get none.
    /// </summary>
    public static void Insert(List<UiElement> elements, IEnumerable<string> ids)
    {
        ArgumentNullException.ThrowIfNull(elements);
        ArgumentNullException.ThrowIfNull(ids);
        foreach (var id in ids)
        {
            // The index is searched again on every pass because earlier inserts shift positions.
            var at = elements.FindIndex(e => e.Id == id);
            // An element that already has its frame element keeps it.
            if (at < 0 || elements.Any(e => e.Id == Element(id))) continue;
            // The rectangle is copied when the frame is inserted. A later change to the element's
            // rectangle does not reach its frame.
            elements.Insert(at + 1, new UiElement
            {
                Id = Element(id), Kind = UiKind.Image, Rect = elements[at].Rect,
            });
        }
    }

    /// <summary>
    /// One slot's frame: <see cref="DropFrame.None"/> where the item cannot go into the slot at
    /// all, <see cref="DropFrame.Valid"/> where it may be equipped there, <see cref="DropFrame.Invalid"/>
    /// where it is refused. When dragged from a slot, the source slot is valid, and any other
    /// slot is valid while the stack's leader is alive.
    /// </summary>
    public static DropFrame Slot(GameSession session, string stackId, string itemId, int slot,
                                 int? fromSlot)
    {
        ArgumentNullException.ThrowIfNull(session);
        var item = session.ItemOf(itemId);
        // This category check comes first, so even the source slot shows no frame for an item that
        // does not belong there.
        if (item is null || !Equipment.Equippable(item) || !Equipment.SlotAccepts(item.Category, slot))
            return DropFrame.None;
        if (fromSlot == slot) return DropFrame.Valid;
        // Moving between slots skips the equip check. A missing stack or leader gives Invalid.
        if (fromSlot is not null)
        {
            return session.Map.Stacks.TryGetValue(stackId, out var stack)
                   && session.Map.Units.TryGetValue(stack.LeaderId, out var leader) && leader.Hp > 0
                ? DropFrame.Valid : DropFrame.Invalid;
        }
        // Items dragged from the bag get the full equip check.
        var refusal = session.EquipCheck(stackId, itemId, slot, checkEffect: true);
        return refusal == EquipRefusal.Ok ? DropFrame.Valid : DropFrame.Invalid;
    }

    /// <summary>Writes every slot's frame; a null state clears them back to no image.</summary>
    public static void Slots(UiScreenState ui, IReadOnlyList<string> slotImages, Func<int, DropFrame>? state)
    {
        ArgumentNullException.ThrowIfNull(ui);
        ArgumentNullException.ThrowIfNull(slotImages);
        for (var i = 0; i < slotImages.Count; i++)
        {
            var element = Element(slotImages[i]);
            // Screens where Insert added no frame element for this slot are skipped.
            if (ui.Screen.Elements.Any(e => e.Id == element))
            {
                // Any frame that DropFrames.Image maps to null clears the image.
                var image = state is null ? null : DropFrames.Image(state(i), false);
                if (image is null) ui.SetImage(element, null);
                else ui.SetImage(element, image,
                    UiImageAlign.Center);
            }
        }
    }

    /// <summary>A list's frame: the valid frame when the list would take the dragged item, else none.</summary>
    public static void List(UiScreenState ui, string list, bool valid)
    {
        ArgumentNullException.ThrowIfNull(ui);
        var element = Element(list);
        if (ui.Screen.Elements.Any(e => e.Id == element))
            ui.SetImage(element, valid ? ListValid : null);
    }

    /// <summary>The slots' frames as one line: v, i or . per slot.</summary>
    public static string Line(UiScreenState ui, IReadOnlyList<string> slotImages)
    {
        ArgumentNullException.ThrowIfNull(ui);
        ArgumentNullException.ThrowIfNull(slotImages);
        // One character per slot, in the order of slotImages.
        return new string([.. slotImages.Select(s => ui.Frame(Element(s)) switch
        {
            "DRAGDROP_SMALL_VALID" => 'v',
            "DRAGDROP_SMALL_INVALID" => 'i',
            _ => '.',
        })]);
    }
}
