/*
 * Runs the mercenary hire window on top of the shared site screen logic. Open fills the default
 * texts, closes at once on an empty roster and warns about space. Press picks a roster row into
 * _drag, or passes the press to the stack's own unit handling. DropAccepts, DragImage and
 * FrameState read _drag, and Release clears it and then dismisses, hires or does nothing. Handle
 * sets Dismissing from the toggle, and Release turns it off after one dismissal drop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using D2.Rules.Battle;
using D2.Rules.Map;

namespace D2.Data.Ui.Windows;

/// <summary>Hiring a stack's mercenaries (DLG_MERCENARIES): a roster of offers; hire by dropping an
/// offer onto a cell of the stack and confirming; with the dismiss toggle on, a drop on a cell dismisses
/// its unit instead.</summary>
public sealed class MercenaryLogic : SiteLogic
{
    public const string Screen = "DLG_MERCENARIES";
    private const string List = "LBOX_UNIT_LIST";
    /// <summary>
    /// Index into Roster of the offer being dragged, null when none. Every reader checks it against
    /// Roster.Count before indexing.
    /// </summary>
    private int? _drag;

    public MercenaryLogic(WindowContext context, string stackId, string siteId, RulesTexts siteTexts = null)
        : base(context, stackId, siteId, "IMG_RSLOT01", "TXT_LEADER_NAME") => Texts = siteTexts;

    private RulesTexts Texts { get; }

    /// <summary>Dismissal armed: the next drop on a cell dismisses its unit.</summary>
    public bool Dismissing { get; private set; }

    public IReadOnlyList<MercenaryOffer> Roster => Site.Roster;

    public override string Summary => $"{base.Summary} ростер={Roster.Count}";

    private const int RowWidth = 266, RowHeight = 195;

    /// <summary>An empty roster closes with a notice; a stack without room, or with a single free cell
    /// while big units are offered, is told so.</summary>
    public override void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        ui.SetText("TXT_DISPLAY1", C.Text("X005TA0492"));
        Refresh(ui);
        if (Roster.Count == 0) { CloseWith("X005TA0514"); return; }
        var free = C.Session.FreeCells(Stack);
        var book = C.Session.RequireBook();
        // An offer whose unit type is missing from the rules counts as neither big nor small. So
        // with one free cell and only big offers, the second notice is chosen. If small offers are
        // also present, the first one is.
        var big = Roster.Any(o => book.Rules.Units.TryGetValue(o.UnitType, out var u) && !u.SizeSmall);
        var small = Roster.Any(o => book.Rules.Units.TryGetValue(o.UnitType, out var u) && u.SizeSmall);
        if (free <= 0) Requests.Add(new UiTell(C.Text("X005TA0247")));
        else if (free == 1 && big) Requests.Add(new UiTell(C.Text(small ? "X005TA0501" : "X005TA0502")));
    }

    public override void Handle(UiEvent e, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        if (e is UiToggled t && e.Element == "TOG_DISMISS")
            Dismissing = t.Checked;
        Refresh(ui);
    }

    protected override void Refresh(UiScreenState ui)
    {
        base.Refresh(ui);
        ui.SetChecked("TOG_DISMISS", Dismissing);
        var cells = C.Session.GroupCells(StackId);
        // With 3 occupied cells, used is 2, and a leadership of 4 shows 3 as available. If the
        // stack has no cells, used is 0.
        var used = (cells?.Occupied ?? 1) - 1;
        var led = UiTemplate.Fill(C.Text("X005TA0575"), ("USED", used), ("AVAIL", C.Session.Leadership(Stack) - 1));
        ui.SetText("TXT_STACK_INFO", UiTemplate.Fill(C.Text("X005TA0127"), ("NAME", LeaderName), ("LEADERSHIP", led)));
        ui.SetCards(List, [.. Roster.Select(Row)]);
    }

    // 266x195: unit name, hit points and hiring cost.
    private UiCard Row(MercenaryOffer offer)
    {
        // Hit points fall back to 0 when no grown type is found. The same value fills both
        // placeholders.
        var hp = C.Session.RequireBook().Grown(offer.UnitType, offer.Level)?.Type.HitPoints ?? 0;
        var desc = UiTemplate.Fill(C.Text("X005TA0435"), ("NAME", C.UnitName(offer.UnitType)))
                 + UiTemplate.Fill(C.Text("X005TA0436"), ("HPVALUE1", hp), ("HPVALUE2", hp))
                 + UiTemplate.Fill(C.Text("X005TA0613"), ("COST_HIRING", Price(offer)));
        return new UiCard(C.Faces.Small(offer.UnitType), new UiPoint(0, 0), desc, new UiRect(14, 115, 251, 79));
    }

    /// <summary>
    /// Only an in-range roster drag is judged here. Anything else, such as dragging a stack unit,
    /// goes to the base logic.
    /// </summary>
    public override bool? DropAccepts(int x, int y, UiScreenState ui)
        => _drag is { } d && d < Roster.Count ? DropAccepts(d, x, y) : base.DropAccepts(x, y, ui);

    private bool DropAccepts(int d, int x, int y)
    {
        var at = CellAt(x, y);
        var cells = C.Session.GroupCells(StackId);
        // A drop outside every cell, or on a stack with no cell data, is refused.
        if (at is not { } p || cells is null) return false;
        var big = C.Session.RequireBook().Rules.Units.TryGetValue(Roster[d].UnitType, out var type) && !type.SizeSmall;
        return DropFrames.Mercenary(big, C.Session.FreeCells(Stack), cells, p) != DropFrame.None;
    }

    public override string DragImage
        => _drag is not { } d ? base.DragImage : d < Roster.Count ? C.Faces.Small(Roster[d].UnitType) : null;

    /// <summary>Hire price in gold for the stack, zero when none is known.</summary>
    private long Price(MercenaryOffer offer) => C.Session.MercenaryPrice(Stack, offer)?.Gold ?? 0L;

    protected override Func<int, DropFrame> FrameState(UnitCells? cells)
    {
        // Dismissal takes precedence over a roster drag, so frames show what a drop would dismiss.
        if (Dismissing) return p => DropFrames.Dismiss(C, StackId, cells, p, garrison: false);
        if (_drag is not { } d || d >= Roster.Count) return base.FrameState(cells);
        var big = C.Session.RequireBook().Rules.Units.TryGetValue(Roster[d].UnitType, out var type) && !type.SizeSmall;
        var free = C.Session.FreeCells(Stack);
        return p => DropFrames.Mercenary(big, free, cells, p);
    }

    public override void Press(int x, int y, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // While dismissing, neither a roster row nor a stack unit is picked. The drop alone is
        // handled in Release.
        _drag = Dismissing ? null : ListAt(ui, List, Roster.Count, x, y);
        if (!Dismissing && _drag is null) PressUnit(x, y);
        Frames(ui);
        if (_drag is not { } d) return;
        var offer = Roster[d];
        ui.SetText("TXT_DISPLAY1", UiTemplate.Fill(C.Text("X005TA0489"), ("NAME", C.UnitName(offer.UnitType)),
            ("DESC", Texts?.UnitDescs.TryGetValue(offer.UnitType, out var desc) == true ? C.Text(desc) : "")));
        ui.SetText("TXT_PRICE", UiTemplate.Fill(C.Text("X005TA0490"), ("PRICE", Price(offer))));
    }

    public override void Release(int x, int y, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // When the base logic consumed the release as a unit move, only the view is refreshed and
        // _drag is left as it was.
        if (ReleaseUnit(x, y)) { Refresh(ui); return; }
        var drag = _drag;
        // The drag is cleared before any branch, so every path below resets the frames and the
        // texts.
        _drag = null;
        Frames(ui);
        ui.SetText("TXT_DISPLAY1", C.Text("X005TA0492"));
        ui.SetText("TXT_PRICE", "");
        if (Dismissing)
        {
            var to = CellAt(x, y);
            var cells = C.Session.GroupCells(StackId);
            if (to is { } p && cells is not null && cells.Cells[p].Length > 0)
                LastRefusal = UnitOrders.Dismiss(C, Requests, StackId, cells.Cells[p], r => LastRefusal = r);
            // Dismissal is disarmed after any drop, even one on an empty cell or outside the
            // stack.
            Dismissing = false;
            Refresh(ui);
            return;
        }
        // Acceptance is checked again at the release point, so a drop where the frame would be
        // None does nothing.
        if (drag is not { } d || d >= Roster.Count || !DropAccepts(d, x, y) || CellAt(x, y) is not { } at) return;
        var offer = Roster[d];
        // An unknown price counts as 0, so it never blocks the hire.
        if (Gold < Price(offer)) { Requests.Add(new UiTell(C.Text("X005TA0590"))); return; }
        var large = C.Session.RequireBook().Rules.Units.TryGetValue(offer.UnitType, out var type) && !type.SizeSmall;
        // A large unit is placed at the even cell of its pair. A drop on cell 3 hires into cell 2,
        // and a drop on 4 stays at 4.
        var cell = large ? at - at % 2 : at;
        // These locals fix the values the confirmation callback uses to those at drop time.
        var stack = StackId; var site = SiteId; var unit = offer.UnitType;
        Requests.Add(new UiAsk(UiTemplate.Fill(C.Text("X005TA0129"), ("NAME", C.UnitName(unit))),
            () => { LastRefusal = C.Session.HireMercenary(stack, site, unit, cell); if (LastRefusal is not null) Requests.Add(new UiTell(C.Text("X005TA0247"))); }));
    }
}
