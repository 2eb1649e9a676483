using D2.Data.Map;
using D2.Rules.Magic;
using D2.Rules.Map;
namespace D2.Data.Ui.Windows;

/// <summary>
/// Opens DLG_R_C_ITEM off an item ID, shared by every screen that shows the card. A null result
/// is an item the loaded book does not know.
/// </summary>
public static class ItemCards
{
    /// <summary>The card off the item ID, null for one the book does not know.</summary>
    public static UiOpen? For(WindowContext c, string itemId, StackTexts? texts = null,
        bool withPrice = false, int lowerCostPercent = 0)
    {
        ArgumentNullException.ThrowIfNull(c);
        // An item on the map is looked up by its type.
        texts ??= c.ItemTexts ?? new StackTexts(new Dictionary<string, string>(), new Dictionary<string, string>());
        // A map ID resolves to its item type. An ID the map does not know is taken as the type
        // itself.
        var type = c.Map.ItemTypes.TryGetValue(itemId, out var t) ? t : itemId;
        if (!c.Session.RequireBook().Items.TryGetValue(type, out var item)) return null;
        // Charges are keyed by map ID, not type, so two talismans of one type can price
        // differently.
        int? charges = c.Map.TalismanCharges.TryGetValue(itemId, out var tc) ? tc : null;
        return new(ItemCardLogic.Screen, new ItemCardLogic(c.Text, item,
            texts.Items.GetValueOrDefault(type, ""), texts.ItemDescs?.GetValueOrDefault(type) ?? "",
            charges, withPrice, ItemCells.IconFrame(type, c), lowerCostPercent));
    }
}

/// <summary>
/// One inventory cell: <see cref="Type"/> is the items' type, <see cref="Ids"/> the map IDs
/// behind it in bag order.
/// </summary>
public sealed record ItemCell(string Type, IReadOnlyList<string> Ids)
{
    /// <summary>The item the cell shows in dialogs and the card: the cell's newest.</summary>
    public string Top => Ids[^1];
}

/// <summary>
/// Item cells the way the inventory screens show bags: folded by type, with the list card
/// geometry they share.
/// </summary>
public static class ItemCells
{
    /// <summary>The image archive of item icons.</summary>
    const string ItemArchive = "IconItem";

    /// <summary>Cells in first-seen order, one cell holding a whole type.</summary>
    public static IReadOnlyList<ItemCell> Fold(IEnumerable<string> items, MapState map)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(map);
        var cells = new List<(string Type, List<string> Ids)>();
        foreach (var id in items)
        {
            var type = map.ItemTypes.TryGetValue(id, out var t) ? t : id;
            // Types are compared ignoring case, so "a" and "A" fold into one cell that keeps the
            // first spelling seen. Every cell is created holding one ID, so Top never reads an
            // empty list.
            var index = cells.FindIndex(c => c.Type.Equals(type, StringComparison.OrdinalIgnoreCase));
            if (index < 0) cells.Add((type, [id]));
            else cells[index].Ids.Add(id);
        }
        return [.. cells.Select(c => new ItemCell(c.Type, c.Ids))];
    }

    /// <summary>One list card: the icon frame and the cell's item count.</summary>
    public static UiCard Card(ItemCell cell, WindowContext c, UiList list)
    {
        ArgumentNullException.ThrowIfNull(cell);
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(list);
        // The text rectangle is inset one pixel on every side and clamped to zero for cells under
        // 2 pixels wide or high.
        return new(IconFrame(cell.Type, c),
            new(7, 0),
            UiTemplate.Fill(c.Text("X005TA0323"), ("NUM", cell.Ids.Count)) + "  ",
            new(1, 1, Math.Max(0, list.CellWidth - 2), Math.Max(0, list.CellHeight - 2)));
    }

    /// <summary>One item's icon frame off its map ID.</summary>
    public static string Icon(string itemId, WindowContext c)
    {
        ArgumentNullException.ThrowIfNull(itemId);
        ArgumentNullException.ThrowIfNull(c);
        return IconFrame(c.Map.ItemTypes.TryGetValue(itemId, out var type) ? type : itemId, c);
    }

    /// <summary>
    /// An item type's icon frame: the book's own icon name where it has one, else the type's
    /// name in capitals.
    /// </summary>
    public static string IconFrame(string itemType, WindowContext c)
    {
        ArgumentNullException.ThrowIfNull(itemType);
        ArgumentNullException.ThrowIfNull(c);
        // With no book loaded, the icon falls back to the type in capitals.
        return ItemArchive + ':' + (c.Session.Book?.ItemIcon(itemType) ?? itemType.ToUpperInvariant());
    }

    /// <summary>
    /// A unit's small face off its map ID; null when there is no such unit.
    /// </summary>
    public static string? Face(string? unitId, WindowContext c)
    {
        ArgumentNullException.ThrowIfNull(c);
        // A null or empty unit ID gives null without a map lookup.
        return unitId is { Length: > 0 }
               && c.Map.Units.TryGetValue(unitId, out var unit) ? c.Faces.Small(unit.TypeId) : null;
    }

    /// <summary>
    /// The list spec of a screen's element; an empty one when there is none.
    /// </summary>
    public static UiList Spec(UiScreenState? ui, string id)
        => (ui?.Screen.Elements.FirstOrDefault(e => e.Id == id)?.List) ?? new();
}
