/*
 * Runs the window where two stacks, left "L" and right "R", swap units and items. Shape records
 * the first slot rects, expands both groups, enlarges and reorders the paperdoll backgrounds, and
 * lets the item part register its elements. Open, Resume, Handle and Release all end in Refresh,
 * which redraws both sides and then the drop frames. Pointer handling goes Press, then DropAccepts
 * during the drag, then Release, which acts through the session and stores its refusal in
 * LastRefusal. Messages and close requests are queued in _requests and collected by the host
 * through TakeRequest.
 */
using D2.Data.Map;
using D2.Data.Menu;
using D2.Data.Play;
using D2.Rules.Map;
using D2.Rules.Magic;

namespace D2.Data.Ui.Windows;

/// <summary>Окно обмена двух групп: перестановка существ, передача предметов и вид куклы.</summary>
public sealed partial class ExchangeLogic(WindowContext context, string leftStack, string rightStack,
    IReadOnlyList<UiScreen>? screens = null) : IWindowLogic, IScreenLogic
{
    public const string Screen = "DLG_EXCHANGE";
    public const string Left = "L";
    public const string Right = "R";
    /// <summary>
    /// Size forced on both paperdoll background elements in Shape.
    /// </summary>
    private const int BgW = 350;
    private const int BgH = 386;

    /// <summary>
    /// Null after a successful action, otherwise the refusal text or enum name of the last attempt.
    /// </summary>
    public string? LastRefusal { get; private set; }

    private readonly WindowContext _c = context ?? throw new ArgumentNullException(nameof(context));
    public string LeftId { get; } = leftStack;
    public string RightId { get; } = rightStack;
    private readonly IReadOnlyList<UiScreen> _screens = screens ?? [];
    private readonly UiRequests _requests = new();

    public UiRequest? TakeRequest() => _requests.Take();

    /// <summary>
    /// Spaces in the refusal become underscores, and "-" stands for none.
    /// </summary>
    public string Summary =>
        $"обмен L={LeftId} R={RightId} Lк={UnitCellsView.Line(context, LeftId)} Rк={UnitCellsView.Line(context, RightId)} "
        + $"сумкаL={BagItems(Left).Count} сумкаR={BagItems(Right).Count} кукла={(Paperdoll ? 1 : 0)} отказ={(LastRefusal ?? "-").Replace(' ', '_')}";

    /// <summary>
    /// Any side other than Left maps to the right stack.
    /// </summary>
    private string StackOf(string side) => side == Left ? LeftId : RightId;
    private MapStack? Stack(string side) => context.Map.Stacks.TryGetValue(StackOf(side), out var s) ? s : null;

    private bool LeaderDead(string side)
    {
        var stack = Stack(side);
        // True when the stack is missing, its leader unit is missing, or the leader has zero or
        // negative hp.
        return stack is null || !context.Map.Units.TryGetValue(stack.LeaderId, out var unit) || unit.Hp <= 0;
    }

    public UiScreen Shape(UiScreen screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // First throws if these ids are absent. The rects are read before Expand, and CellAt uses
        // them for hit tests.
        _leftFirst = screen.Elements.First(e => e.Id == "IMG_LSLOT1").Rect;
        _rightFirst = screen.Elements.First(e => e.Id == "IMG_RSLOT1").Rect;
        var shaped = UnitGroupLayout.Expand(screen, "IMG_LSLOT1", Left, leftSide: true);
        shaped = UnitGroupLayout.Expand(shaped, "IMG_RSLOT1", Right, leftSide: false);
        var elements = shaped.Elements.ToList();
        // Both ids must be present. Each background is moved to index 0, right first, so the left
        // one ends up first.
        foreach (var bg in new[] { "IMG_RPAPERDOLL_BG", "IMG_LPAPERDOLL_BG" })
        {
            int i = elements.FindIndex(e => e.Id == bg);
            var widened = elements[i] with
            {
                Rect = elements[i].Rect with { Width = BgW, Height = BgH },
            };
            elements.RemoveAt(i);
            elements.Insert(0, widened);
        }
        ShapeItems(elements);
        return shaped with { Elements = elements };
    }

    private UiRect _leftFirst, _rightFirst;
    private (string Side, int Position)? _drag;

    public void Open(UiScreenState ui)
    {
        // The warning is queued, but the window still opens and refreshes.
        if (LeaderDead(Left) || LeaderDead(Right)) _requests.Add(new UiTell(context.Text("X005TA0212")));
        Refresh(ui);
    }

    public void Resume(UiScreenState ui) => Refresh(ui);

    private void Refresh(UiScreenState ui)
    {
        // The two sides are drawn before Frames, so drop frames sit on the current content.
        ui.SetChecked("TOG_PAPERDOLL", Paperdoll);
        foreach (var side in new[] { Left, Right }) RefreshSide(ui, side);
        Frames(ui);
    }

    private void RefreshSide(UiScreenState ui, string side)
    {
        var left = side == Left;
        var stack = Stack(side);
        var leaderType = stack is not null && context.Map.Units.TryGetValue(stack.LeaderId, out var leader) ? leader.TypeId : "";
        // Group details show only outside paperdoll mode and only for an existing stack.
        var shown = !Paperdoll && stack is not null;
        // The right side uses mirrored frames, for the background and for the leader face alike.
        ui.SetImage($"IMG_{side}PAPERDOLL_BG", Paperdoll ? Mirror(_dollBackground ?? "DLG_PAPERDOLL_PAPERDOLL_BG", left)
            : left ? "DLG_EXCHANGE_GROUP_BGL" : "DLG_EXCHANGE_GROUP_BGR", UiImageAlign.Fit);
        ui.SetImage($"IMG_{side}LEADER", shown && leaderType.Length > 0 ? Mirror(context.Faces.Large(leaderType), left) : null, UiImageAlign.Fit);
        ui.SetText(left ? "TXT_LEFT_NAME" : "TXT_RIGHT_NAME", shown ? LeaderName(stack!.Id, leaderType) : "");
        ui.SetText($"TXT_{side}STACK_STATS", shown ? Stats(stack!) : "");
        ui.SetCards($"LBOX_{side}_ITEM_ICON", shown
            ? [.. HeroSkills.Rows(context, stack!).Select(r => new UiCard($"Icons:{r.Item1}", new UiPoint(0, 0), null, new UiRect(0, 0, 0, 0), null, false))]
            : []);
        UnitCellsView.Render(ui, side, shown ? context.Session.GroupCells(stack!.Id) : null, context, stack?.Owner ?? "", !left);
        RefreshItems(ui, side, stack);
    }

    private static string Mirror(string frame, bool left) => left ? frame : UiFrameRef.Mirrored(frame);

    private string Stats(MapStack stack)
    {
        var cells = context.Session.GroupCells(stack.Id);
        // USED is occupied cells minus one, defaulting to 0 when there are no cells; AVAIL is
        // leadership minus one. For example, 4 occupied and leadership 6 give 3 and 5.
        var qty = UiTemplate.Fill(context.Text("X005TA0575"),
            ("USED", (cells?.Occupied ?? 1) - 1), ("AVAIL", context.Session.Leadership(stack) - 1));
        return UiTemplate.Fill(context.Text("X005TA0169"), ("NOW", stack.Move), ("MAX", context.Session.DayAllowance(stack)))
            + UiTemplate.Fill(context.Text("X005TA0166"), ("QTY", qty));
    }

    private string LeaderName(string stackId, string leaderType)
    {
        // A name from the session's stack looks, matched case-insensitively, wins over the unit
        // type's name.
        var look = context.Session.Looks.Stacks.FirstOrDefault(s => s.Id.Equals(stackId, StringComparison.OrdinalIgnoreCase));
        return look is { LeaderName.Length: > 0 } ? look.LeaderName : context.UnitName(leaderType);
    }

    /// <summary>
    /// Returns null in paperdoll mode. The left column is read reversed.
    /// </summary>
    private (string Side, int Position)? CellAt(int x, int y)
    {
        if (Paperdoll) return null;
        ReadOnlySpan<(string Side, UiRect First, bool Reversed)> sides = [(Left, _leftFirst, true), (Right, _rightFirst, false)];
        foreach (var (side, first, reversed) in sides)
        {
            if (UnitGroupLayout.PositionAt(first, reversed, x, y) is not { } position) continue;
            var cells = context.Session.GroupCells(StackOf(side));
            // An occupied cell resolves to the position PositionOf reports for its unit, so every
            // cell that unit holds maps to one position.
            if (cells is not null && cells.Cells[position].Length > 0)
                position = cells.PositionOf(cells.Cells[position]);
            return (side, position);
        }
        return null;
    }

    private string? UnitAt((string Side, int Position) cell)
    {
        var cells = context.Session.GroupCells(StackOf(cell.Side));
        return cells is not null && cells.Cells[cell.Position].Length > 0
            ? cells.Cells[cell.Position] : null;
    }

    /// <summary>
    /// BTN_CLOSE queues a close and returns without a refresh; every other event, handled or not,
    /// refreshes.
    /// </summary>
    public void Handle(UiEvent e, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        switch (e)
        {
            case UiToggled { Element: "TOG_PAPERDOLL" } t:
                Paperdoll = t.Checked;
                break;
            case UiClicked { Element: "BTN_CLOSE" }:
                _requests.Add(new UiClose());
                return;
        }
        Refresh(ui);
    }

    /// <summary>
    /// Every element except BTN_CLOSE is allowed.
    /// </summary>
    public bool Allows(string element, UiScreenState ui) =>
        element != "BTN_CLOSE";

    public void Press(int x, int y, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        _drag = null;
        // An item press takes precedence; a unit drag starts only on an occupied cell.
        if (!PressItems(x, y, ui)) _drag = CellAt(x, y) is { } cell && UnitAt(cell) is not null ? cell : null;
        Frames(ui);
    }

    private void Frames(UiScreenState ui)
    {
        foreach (var side in new[] { Left, Right })
        {
            var cells = !Paperdoll && Stack(side) is not null ? context.Session.GroupCells(StackOf(side)) : null;
            var to = StackOf(side);
            // A unit drag shows unit drop frames, and an item drag shows potion frames. Both need
            // group cells, so neither appears in paperdoll mode.
            Func<int, DropFrame>? drop =
                cells is not null && _drag is { } from ? p => DropFrames.Unit(context.Session, StackOf(from.Side), from.Position, to, p)
                : cells is not null && Dragged is { } item ? p => DropFrames.Potion(context, item.Item1, item.Item2, cells, p)
                : null;
            UnitCellsView.Frames(ui, side, cells, drop);
        }
        ItemFramesRender(ui);
    }

    public void Release(int x, int y, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // A unit drop happens only when no item drag was handled, the pointer is over a cell, and
        // that cell differs from the start.
        if (!ReleaseItems(x, y, ui) && _drag is { } from && CellAt(x, y) is { } to && !to.Equals(from))
            Drop(from, to);
        _drag = null;
        Refresh(ui);
    }

    /// <summary>Правый клик: строка умений лидера, предмет или существо открывают свою карточку.</summary>
    public void RightPress(int x, int y, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // The order is leader skill rows, then an item under the pointer, then a unit cell.
        foreach (var side in new[] { Left, Right })
        {
            if (Paperdoll || Stack(side) is not { } stack) continue;
            var rows = HeroSkills.Rows(context, stack);
            if (SiteLogicLists.At(ui, $"LBOX_{side}_ITEM_ICON", rows.Count, x, y) is { } row)
            {
                _requests.Add(HeroSkills.Card(context, rows[row].Item2));
                return;
            }
        }
        if (ItemAt(x, y, ui) is { } item)
        {
            if (ItemCards.For(context, item, null, false, 0) is { } card) _requests.Add(card);
        }
        else if (CellAt(x, y) is { } cell && UnitCards.For(context, StackOf(cell.Side), cell.Position) is { } unitCard)
            _requests.Add(unitCard);
    }

    /// <summary>
    /// Item acceptance is checked first. Null means nothing is dragged, and any cell on the unit's
    /// own side is accepted.
    /// </summary>
    public bool? DropAccepts(int x, int y, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        if (ItemDropAccepts(x, y, ui) is { } items) return items;
        if (_drag is not { } from) return null;
        if (CellAt(x, y) is not { } to) return false;
        if (to.Side == from.Side) return true; // перестановка внутри своей колонки
        var unit = UnitAt(from);
        var cells = unit is not null ? context.Session.GroupCells(StackOf(from.Side)) : null;
        if (cells is null) return false;
        // When the cell paired with the unit's position holds the same unit, the target becomes
        // ColumnFront of it, matching Drop.
        var front = string.Equals(cells.Cells[GroupArrange.Pair(cells.PositionOf(unit!))], unit, StringComparison.OrdinalIgnoreCase);
        return context.Session.ExchangeRefusal(StackOf(from.Side), from.Position,
            StackOf(to.Side), front ? UnitGroupLayout.ColumnFront(to.Position) : to.Position) is null;
    }

    /// <summary>
    /// Within one side, MoveInGroup is used; across sides, ExchangeUnits is used. Either result
    /// replaces LastRefusal.
    /// </summary>
    private void Drop((string Side, int Position) from, (string Side, int Position) to)
    {
        var unit = UnitAt(from);
        var cells = unit is not null ? context.Session.GroupCells(StackOf(from.Side)) : null;
        if (cells is null) return;
        var target = to.Position;
        if (string.Equals(cells.Cells[GroupArrange.Pair(cells.PositionOf(unit!))], unit, StringComparison.OrdinalIgnoreCase)) target = UnitGroupLayout.ColumnFront(target);
        LastRefusal = from.Side == to.Side
            ? context.Session.MoveInGroup(StackOf(from.Side), from.Position, target)
            : context.Session.ExchangeUnits(StackOf(from.Side), from.Position, StackOf(to.Side), target);
    }
}
