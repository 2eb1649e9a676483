/*
 * Shows a read-only view of an exported leader: name, stack stats, ability list, face images and
 * equipped items. Right presses open detail cards. Presses are tested in order: the face images,
 * then the ability list, then the equipment slots, and the first hit wins. Ability rows are
 * rebuilt from LeaderAbilities.Rows on each press, so a row index computed from the pointer
 * matches the cards that Open built.
 */
using D2.Data.Leaders;
using D2.Data.Play;
using D2.Data.Ui;
using D2.Data.Ui.Windows;
using D2.Rules.Magic;

namespace D2.Data.Menu;

/// <summary>Осмотр героя.</summary>
internal sealed class ViewLeaderLogic : IWindowLogic
{
    private MenuContext context;
    private ExportedLeader leader;
    public const string Screen = "DLG_VIEW_EXPLEAD";

    private readonly UiRequests _requests;
    private const string Abilities = "LBOX_ITEM_ICON";
    /// <summary>
    /// Slot image ids, indexed by an equipment item's Slot value; items whose Slot falls outside
    /// 0..6 are never shown.
    /// </summary>
    private static readonly string[] Slots =
        ["IMG_BANNER", "IMG_TOME", "IMG_BATTLE1", "IMG_BATTLE2", "IMG_ARTIFACT1", "IMG_ARTIFACT2", "IMG_BOOTS"];

    public ViewLeaderLogic(MenuContext context, ExportedLeader leader)
    {
        this.context = context;
        this.leader = leader;
        _requests = new UiRequests();
    }

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        ui.SetText("TXT_NAME", leader.Name);
        ui.SetText("TXT_STACK_STATS", UiTemplate.Fill(context.Text("X005TA0400"),
            ("MOVE1", leader.Move), ("MOVE2", leader.Move), ("LEADERSHIP", leader.Leadership),
            ("SCOUTRNG", leader.Scout)));
        ui.SetText("TXT_LEADER_ABILITY", context.Text("X005TA0185"));
        ui.SetCards(Abilities,
        [
            .. LeaderAbilities.Rows(leader).Select(r => new UiCard(
                r.Icon.Length > 0 ? "Icons:" + r.Icon : null, new UiPoint(0, 0), 
                UiTemplate.Fill(context.Text("X005TA0940"), ("ABIL", context.Text(r.Name))),
                new UiRect(AbilityRow, 0, 122, AbilityRow))),
        ]);
        var unit = leader.UnitType.ToUpperInvariant();
        ui.SetImage("IMG_SLOTLEADER", "Faces:" + unit + "FACE", UiImageAlign.Fit);
        ui.SetImage("IMG_LEADER_FACE", "Faces:" + unit + "FACEB", UiImageAlign.Fit);
        // Skips out-of-range slots and empty item types. If two items share a slot, the image of
        // the later item replaces the earlier one.
        foreach (var item in leader.Equipment.Where(i => i.Slot >= 0 && i.Slot < Slots.Length && i.ItemType.Length > 0))
            ui.SetImage(Slots[item.Slot], "IconItem:" + item.ItemType.ToUpperInvariant(), UiImageAlign.Fit);
    }

    public void Handle(UiEvent e, UiScreenState ui)
    {
        if (e is UiClicked { Element: "BTN_CLOSE" })
            _requests.Add(new UiClose());
    }

    public void RightPress(int x, int y, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        if (In("IMG_LEADER_FACE", ui, x, y) || In("IMG_SLOTLEADER", ui, x, y))
        {
            _requests.Add(new UiOpen("DLG_R_C_UNIT", new LeaderFileCardLogic(context, leader)));
            return;
        }
        if (In(Abilities, ui, x, y))
        {
            // First cannot throw here, because In has just found this element.
            var area = ui.Screen.Elements.First(e => e.Id == Abilities).Rect;
            var rows = LeaderAbilities.Rows(leader);
            // Gives the row under the pointer, counting rows scrolled out of view. With the list
            // at Y 100, ListTop 2 and y 180, the index is 2 + 80 / 36 = 4.
            var index = ui.ListTop(Abilities) + (y - area.Y) / AbilityRow;
            if (index >= 0 && index < rows.Count)
                _requests.Add(new UiOpen(AbilityCardLogic.Screen, new AbilityCardLogic(context.Text, rows[index].Name, rows[index].Desc)));
            return;
        }
        var book = context.Book;
        // Without a book, items cannot be looked up, so presses on equipment slots do nothing.
        if (book is null) return;
        for (var slot = 0; slot < Slots.Length; slot++)
        {
            var rect = ui.Screen.Elements.FirstOrDefault(e => e.Id == Slots[slot])?.Rect;
            if (rect is not { } r || x < r.X || x >= r.Right || y < r.Y || y >= r.Bottom)
                continue;
            var item = leader.Equipment.FirstOrDefault(i => i.Slot == slot);
            // Once a slot is hit the search ends, even when that slot is empty or its item type is
            // missing from the book.
            if (item is null || !book.Items.TryGetValue(item.ItemType.ToUpperInvariant(), out var full)) return;
            var texts = context.ItemTexts;
            _requests.Add(new UiOpen("DLG_R_C_ITEM", new ItemCardLogic(context.Text, full,
                texts?.Items.GetValueOrDefault(full.Id, "") ?? "",
                texts?.ItemDescs?.GetValueOrDefault(full.Id, "") ?? "")));
            return;
        }
    }

    const int AbilityRow = 36;
    /// <summary>
    /// Half-open hit test: a point on Right or Bottom counts as outside, and an absent element
    /// never matches.
    /// </summary>
    private static bool In(string id, UiScreenState ui, int x, int y)
    {
        var r = ui.Screen.Elements.FirstOrDefault(e => e.Id == id)?.Rect;
        return r is { } rect && x >= rect.X && x < rect.Right && y >= rect.Y && y < rect.Bottom;
    }

    public UiRequest? TakeRequest() => _requests.Take();
}
