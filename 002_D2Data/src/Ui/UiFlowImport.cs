using D2.Data;
using D2.Data.Corpus;

namespace D2.Data.Ui;

/// <summary>
/// Builds the visit flow straight from passive-capture journals. Every element click
/// is paired with what its handler did to the view stack, so pairing a click with the
/// stack events that follow it names the transition that actually fired.
///
/// The stack is not balanced, in either direction. ui_clear resets it wholesale, and a
/// hide for a screen the reconstructed stack does not hold is not an error:
/// - The action is the net change in view count over the burst, so a panel toggled
///   shut appears as a close.
/// - A burst that answers with no view event is not an edge.
/// - A view on the stack while the battle screen is there belongs to the battle phase.
///
/// DLG_ISO is resolved to the engine's view by its class, and DLG_BATTLE_B is logged
/// under DLG_BATTLE_A's name.
/// </summary>
public static class UiFlowImport
{
    /// <summary>Two UI events further apart than this are not one burst.</summary>
    public const long GapMs = 500;

    public static readonly IReadOnlyCollection<string> Events =
        ["ui_open", "ui_close", "ui_show", "ui_show_refused", "ui_hide", "ui_clear", "ui_click", "ui_msgbox", "game_phase", "input"];

    /// <summary>Screens that are transitions: a show of one is credited to the edge as
    /// the screen it went via, not as its target.</summary>
    public static readonly IReadOnlySet<string> Transitions = new HashSet<string>(StringComparer.Ordinal)
    {
        "DLG_MENU_TRANS", "DLG_WAIT", "CMenuFullScreenAnimSnd",
        "CAnimInterf", "CLoadingIntf", "CMenuQuickLoad", "CMenuLoadSendMessageInterf",
    };

    public static readonly IReadOnlyDictionary<string, string> ViewByClass = new Dictionary<string, string>
    {
        ["CStratInterf"]   = "DLG_STRATEGIC",
        ["CCapitalInterf"] = "DLG_CAPITAL",
        ["CDiplomacyInterf"] = "DLG_DIPLOMACY",
    };

    public static readonly IReadOnlyDictionary<string, string> Aliases = new Dictionary<string, string>
    {
        ["DLG_BATTLE_B"]   = "DLG_BATTLE_A",
    };

    /// <summary>
    /// This is the alias target, so DLG_BATTLE_B counts as the battle screen too.
    /// </summary>
    public const string BattleScreen = "DLG_BATTLE_A";

    /// <summary>
    /// Journal paths are relative to corpusDir.
    /// </summary>
    public static (UiFlow Flow, UiFlowReport Report) FromCorpus(
        string corpusDir, IEnumerable<string> journals, IReadOnlySet<string> screenIds) =>
        Build(journals.Select(j => (j, D2.Data.Corpus.CorpusReader.Read(Path.Combine(corpusDir, j), Events))), screenIds);

    /// <summary>Sources, in the order given, which the flow records.</summary>
    public static readonly IReadOnlyList<string> DefaultJournals =
    [
        "20260919-human/passive-001.jsonl",
        "20260918-probe65/passive-001.jsonl",
        "20260920-ui/passive-001.jsonl",
        "20260921-ui/passive-001.jsonl",
        "20260921-ui/passive-002.jsonl",
        "20260921-ui/passive-003.jsonl",
        "20260921-ui/passive-004.jsonl",
        "20260922-ui/passive-001.jsonl",
    ];

    public static (UiFlow Flow, UiFlowReport Report) Build(
        IEnumerable<(string Source, IEnumerable<CorpusEvent> Events)> journals, IReadOnlySet<string> screenIds)
    {
        var acc = new Accumulator(screenIds);
        var sources = new List<string>();
        foreach (var (source, events) in journals)
        {
            sources.Add(source);
            // Each journal gets a fresh Pass, so the stack, top and phase start over while counts
            // and edges build up across journals.
            new Pass(acc, UiThread(events)).Run();
        }
        return (acc.ToFlow(sources), acc.ToReport());
    }

    // The UI thread is whoever emitted the first non-input UI event; its events are
    // kept in seq order. What is kept is everything the view stack needs plus the
    // clicks, the message boxes they opened, and the phase transitions.
    private static List<CorpusEvent> UiThread(IEnumerable<CorpusEvent> events)
    {
        var ui = events.Where(e =>
            e is UiOpenEvent or UiCloseEvent or UiStackEvent or UiClearEvent or UiClickEvent
            or UiMsgBoxEvent or GamePhaseEvent or InputEvent).ToList();
        // Input events from other threads are dropped, and a journal with only input events yields
        // nothing.
        var first = ui.FirstOrDefault(e => e is not InputEvent);
        if (first is null) return new List<CorpusEvent>();
        // OrderBy is stable, so events sharing a seq keep journal order.
        return ui.Where(e => e.Tid == first.Tid).OrderBy(e => e.Seq).ToList();
    }

    /// <summary>
    /// An alias wins over the class lookup, and DLG_ISO with an unknown class keeps its name.
    /// </summary>
    internal static string Logical(string screen, string cls) =>
        Aliases.TryGetValue(screen, out var l) ? l :
        screen == "DLG_ISO" && ViewByClass.TryGetValue(cls, out var engine) ? engine : screen;

    internal static string Alias(string name) => Aliases.TryGetValue(name, out var l) ? l : name;

    internal static long T(CorpusEvent e) => e switch
    {
        UiOpenEvent o => o.T, UiCloseEvent c => c.T, UiStackEvent s => s.T,
        UiClearEvent c => c.T, UiClickEvent k => k.T, UiMsgBoxEvent m => m.T,
        GamePhaseEvent p => p.T, InputEvent i => i.T, _ => 0,
    };

    // Collects the edges, phases and counters over all journals.
    private sealed class Accumulator
    {
        /// <summary>
        /// Edges are keyed by value with Seen unset, so identical transitions from one screen merge
        /// into a count that ToFlow writes into Seen.
        /// </summary>
        private readonly Dictionary<(string, UiFlowEdge), int> _edges = new();
        // SortedSet keeps the phases in enum order.
        private readonly Dictionary<string, SortedSet<UiPhase>> _phases = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _kinds = new(StringComparer.Ordinal);
        private readonly IReadOnlySet<string> _screenIds;
        public int Clicks, ClicksNoChange, ClicksUnnamed, ToggleDuplicates,
            EngineBursts, StackMismatches, ShowRefused, Clears, MsgBoxes, MsgBoxesUnpaired, OpenFailed;
        public HashSet<string> Seen { get; } = new(StringComparer.Ordinal);
        public HashSet<string> Clicked { get; } = new(StringComparer.Ordinal);
        public List<string> Unnamed { get; } = new();

        public Accumulator(IReadOnlySet<string> screenIds) => _screenIds = screenIds;

        /// <summary>A screen as a source carries its phases even with no edge out.</summary>
        public void SourcePhase(string screen, UiPhase phase) => PhasesOf(screen).Add(phase);

        public void Show(string screen, string kind)
        {
            Seen.Add(screen);
            // The first kind a screen is shown with is kept.
            _kinds.TryAdd(screen, kind);
        }

        public void Add(string source, string element, UiFlowEdge edge)
        {
            var key = (source, edge with { Element = element });
            _edges[key] = _edges.GetValueOrDefault(key) + 1;
        }

        private SortedSet<UiPhase> PhasesOf(string screen) =>
            _phases.TryGetValue(screen, out var p) ? p : _phases[screen] = new();

        public UiFlow ToFlow(IReadOnlyList<string> sources)
        {
            // Edges with no element sort after the clicked ones.
            var bySource = _edges.GroupBy(e => e.Key.Item1).ToDictionary(
                g => g.Key, g => g.Select(e => e.Key.Item2 with { Seen = e.Value }).OrderBy(e => e.Element is null)
                    .ThenBy(e => e.Element, StringComparer.Ordinal).ThenBy(e => e.Action).ThenBy(e => e.Target, StringComparer.Ordinal)
                    .ThenBy(e => e.Via, StringComparer.Ordinal).ThenBy(e => e.Phase).ThenBy(e => e.Message, StringComparer.Ordinal)
                    .ToList());
            // Screens shown in a burst get phases, so they are listed even with no edge out.
            var screens = _phases.Keys.Union(bySource.Keys)
                .Order(StringComparer.Ordinal).Select(id => new UiFlowScreen
                {
                    Id = id,
                    Phases = _phases.TryGetValue(id, out var p) ? p.ToList() : new(),
                    Edges = bySource.TryGetValue(id, out var s) ? s : new(),
                }).ToList();
            // A name never shown on the stack has no recorded kind and is reported as "other".
            var engine = Names().Where(n => !_screenIds.Contains(n)).Order(StringComparer.Ordinal)
                .Select(n => new UiFlowEngineScreen(n, _kinds.GetValueOrDefault(n, "other"))).ToList();
            return new UiFlow { Sources = sources, EngineScreens = engine, Screens = screens };
        }

        private IEnumerable<string> Names() =>
            _phases.Keys.Concat(_edges.Keys.Select(k => k.Item1))
                   .Concat(_edges.Keys.SelectMany(k => new[] { k.Item2.Via, k.Item2.Target }))
                   .OfType<string>().Distinct(StringComparer.Ordinal);

        public UiFlowReport ToReport() => new()
        {
            Clicks = Clicks, ClicksNoChange = ClicksNoChange, ClicksUnnamed = ClicksUnnamed,
            ToggleDuplicates = ToggleDuplicates, EngineBursts = EngineBursts, StackMismatches = StackMismatches,
            ShowRefused = ShowRefused, Clears = Clears, MsgBoxes = MsgBoxes,
            MsgBoxesUnpaired = MsgBoxesUnpaired, OpenFailed = OpenFailed,
            SeenScreens = Seen.Order(StringComparer.Ordinal).ToList(),
            ClickedElements = Clicked.Order(StringComparer.Ordinal).ToList(),
            UnknownNames = Unnamed,
        };
    }

    private sealed class Entry
    {
        public Entry(string screen, string cls) => (Screen, Class) = (screen, cls);
        public string Screen { get; set; }
        public string Class { get; set; }
        public string Logical => UiFlowImport.Logical(Screen, Class);
    }

    /// <summary>What one burst leaves behind: the view count per screen, and what it
    /// showed, targeted, went via and hid.</summary>
    private sealed class Outcome
    {
        public Outcome(Entry source) => Source = source;
        public Entry Source { get; }
        public Dictionary<string, int> Net { get; } = new(StringComparer.Ordinal);
        public List<string> Opened { get; } = new();
        public List<string> Shown { get; } = new();
        public string? Target, Via, Message;
        public bool Hidden, PhaseEvent;
    }

    private sealed class Pass
    {
        private readonly Accumulator acc;
        private readonly List<CorpusEvent> ev;
        private readonly List<Entry> _stack = new();
        private UiPhase _phase = UiPhase.Menu;
        private string _top = "none";

        /// <summary>The phase a view is shown in. A view on the stack while
        /// DLG_BATTLE_A is there is Battle's, whatever the last game_phase event said.</summary>
        private UiPhase Phase =>
            _stack.Any(s => s.Logical == UiFlowImport.BattleScreen) ? UiPhase.Battle : _phase;

        public Pass(Accumulator acc, List<CorpusEvent> ev) { this.acc = acc; this.ev = ev; }

        public void Run()
        {
            var i = 0;
            while (i < ev.Count)
                i = ev[i] switch
                {
                    UiClickEvent c                   => OnClick(i, c),
                    UiStackEvent or UiClearEvent or UiMsgBoxEvent => OnEngine(i),
                    _                                => Step(i),
                };
        }

        private int Step(int i) { Apply(ev[i], null); return i + 1; }

        private int OnClick(int i, UiClickEvent c)
        {
            acc.Clicks++;
            // A button click directly followed by a toggle click on the same element is
            // one click logged twice.
            if (c.Kind == "button" && i + 1 < ev.Count &&
                ev[i + 1] is UiClickEvent d && d.Kind == "toggle" && d.Screen == c.Screen && d.Element == c.Element)
            {
                acc.ToggleDuplicates++;
                // Only the button half is skipped. The toggle at i + 1 is handled next as its own
                // click, so Clicks counts both and the edge goes to the toggle.
                return i + 1;
            }

            var end = BurstEnd(i);
            var screen = UiFlowImport.Alias(c.Screen);
            // The raw names are checked, before aliasing. With no source the replay cannot mark a
            // close, and its edge is dropped.
            if (c.Screen.Length == 0 || c.Element.Length == 0)
            {
                acc.ClicksUnnamed++;
                acc.Unnamed.Add($"{c.Screen}.{c.Element} seq {c.Seq}");
                Replay(i + 1, end, null); // the burst still drove the stack
                return end;
            }
            // The source's phase is the one at click time, before the burst can change it.
            acc.SourcePhase(screen, Phase);
            acc.Clicked.Add(screen + "." + c.Element);
            // The source is the top view at the click, or null when the stack is empty.
            var edge = Replay(i + 1, end, _stack.LastOrDefault());
            if (edge.Action == UiFlowAction.None) acc.ClicksNoChange++;
            acc.Add(screen, c.Element, edge);
            return end;
        }

        private int OnEngine(int i)
        {
            var end = BurstEnd(i);
            var src = _stack.LastOrDefault();
            if (src is not null) acc.SourcePhase(src.Logical, Phase);
            // Unlike a click burst, the replay starts at the event that opened the burst, so that
            // event is applied too.
            var edge = Replay(i, end, src);
            acc.EngineBursts++;
            // Engine edges have no element and are kept only when a source existed and something
            // changed.
            if (src is not null && edge.Action != UiFlowAction.None) acc.Add(src.Logical, null, edge);
            return end;
        }

        // A burst runs until the next click. While the top is a settled view - neither
        // "none" nor a transition - an input or a gap wider than GapMs also ends it.
        private int BurstEnd(int i)
        {
            var last = UiFlowImport.T(ev[i]);
            // A burst opened by a stack event takes that event's top, since _top is updated only
            // when the event is applied.
            var top = ev[i] is UiStackEvent opening ? opening.Top : _top;
            int j = i + 1;
            for (; j < ev.Count; j++)
            {
                var e = ev[j];
                if (e is UiClickEvent) break;
                // While the top is "none" or a transition, inputs and long gaps do not end the
                // burst, so a slow load stays with the click that started it.
                if (top != "none" && !UiFlowImport.Transitions.Contains(top)
                    && (e is InputEvent || UiFlowImport.T(e) - last > UiFlowImport.GapMs)) break;
                last = UiFlowImport.T(e);
                // A refused show leaves the top unchanged, as ApplyStack does.
                if (e is UiStackEvent x && x.Action != "show_refused") top = x.Top;
                else if (e is UiClearEvent) top = "none";
            }
            return j;
        }

        /// <summary>Replays a burst and names the edge it amounts to from the net change
        /// in view count.</summary>
        private UiFlowEdge Replay(int from, int end, Entry? source)
        {
            var o = new Outcome(source);
            var before = Phase;
            for (var j = from; j < end; j++) Apply(ev[j], o);
            var phase = Phase;
            foreach (var s in o.Shown) acc.SourcePhase(s, phase);
            // Only when nothing was targeted, the panel is the first name opened in the burst
            // whose net count is still positive. Open A, close A, open B leaves A at 0 and B at 1,
            // so the panel is B. A name closed before it is opened already has a count, so it
            // never joins Opened.
            var panel = o.Target is null ? o.Opened.FirstOrDefault(n => o.Net[n] > 0) : null;
            // Target with the source hidden is Goto, target alone is Open, source hidden alone
            // is Close, a surviving open is Panel, and anything else is None.
            var action = o.Target is not null ? (o.Hidden ? UiFlowAction.Goto : UiFlowAction.Open)
                       : o.Hidden ? UiFlowAction.Close
                       : panel is not null ? UiFlowAction.Panel : UiFlowAction.None;
            // The edge carries a phase only when the burst changed it or saw a game_phase event.
            return new UiFlowEdge
            {
                Action = action,
                Target = action == UiFlowAction.Panel ? panel : o.Target,
                Via = action is UiFlowAction.Open or UiFlowAction.Goto ? o.Via : null,
                Phase = phase == before && !o.PhaseEvent ? null : phase,
                Message = o.Message,
            };
        }

        private void Apply(CorpusEvent e, Outcome? o)
        {
            switch (e)
            {
                case UiStackEvent s:
                    ApplyStack(s, o);
                    break;
                case UiClearEvent:
                    acc.Clears++;
                    _stack.Clear();
                    _top = "none";
                    break;
                case UiOpenEvent { Ok: true } open:
                    var name = UiFlowImport.Alias(open.Name);
                    acc.Seen.Add(name);
                    if (o is not null)
                    {
                        // Opened keeps first-seen order and holds each name once.
                        if (!o.Net.ContainsKey(name)) o.Opened.Add(name);
                        o.Net[name] = o.Net.GetValueOrDefault(name) + 1;
                    }
                    break;
                case UiOpenEvent:
                    // A refused open opens nothing.
                    acc.OpenFailed++;
                    break;
                // A close outside a burst changes nothing.
                case UiCloseEvent c when o is not null:
                    o.Net[UiFlowImport.Alias(c.Name)] = o.Net.GetValueOrDefault(UiFlowImport.Alias(c.Name)) - 1;
                    break;
                case UiMsgBoxEvent m:
                    acc.MsgBoxes++;
                    // A message box with no text id still records "", so the edge carries a
                    // message.
                    if (o is null) acc.MsgBoxesUnpaired++; else o.Message = m.LastTextId ?? "";
                    break;
                case GamePhaseEvent p:
                    // Leaving battle always returns to Menu.
                    _phase = p.IsEnter ? UiPhase.Battle : UiPhase.Menu;
                    if (o is not null) o.PhaseEvent = true;
                    break;
            }
        }

        private Entry Push(UiStackEvent s)
        {
            // A show at the current depth that is also the new top is the top view shown
            // again; it takes the new name and class in place.
            if (_stack.Count > 0 && _stack.Count == s.Depth && s.Top == s.Screen)
            {
                // The entry is changed in place, so a burst whose source it is still finds it by
                // reference.
                var top = _stack[^1];
                (top.Screen, top.Class) = (s.Screen, s.Class);
                return top;
            }

            var e = new Entry(s.Screen, s.Class);
            // A show whose top is some other screen lands under the current top. With A, B on the
            // stack, showing C with B still top gives A, C, B.
            if (s.Top != s.Screen && _stack.Count > 0)
                _stack.Insert(_stack.Count - 1, e); // under the current top
            else _stack.Add(e);
            return e;
        }

        private void ApplyStack(UiStackEvent s, Outcome? o)
        {
            if (s.Action == "show_refused") { acc.ShowRefused++; return; }

            if (s.Action == "show")
            {
                var e = Push(s);
                acc.Show(e.Logical, s.Kind);
                // Transitions are matched on the raw screen name, while targets use the logical
                // name.
                o?.Shown.Add(e.Logical);
                // A transition screen is what the burst went via; the first other
                // screen shown is its target.
                if (o is not null && UiFlowImport.Transitions.Contains(s.Screen))
                    o.Via ??= s.Screen;
                else if (o is not null) o.Target ??= e.Logical;
            }
            else
            {
                // The topmost match on screen and class wins, then the topmost match on screen
                // alone.
                var i = _stack.FindLastIndex(x => x.Screen == s.Screen && x.Class == s.Class);
                if (i < 0) i = _stack.FindLastIndex(x => x.Screen == s.Screen);
                // When the hidden screen is not on the stack by name, the depth decides:
                // if the stack is deeper than the event says, the top is what was hidden.
                if (i < 0 && _stack.Count > s.Depth) i = _stack.Count - 1;
                // A hide matched neither by name nor by depth removes nothing.
                if (i >= 0)
                {
                    // Only hiding the very entry that was on top when the burst began counts as
                    // the source closing. Hiding any other view does not.
                    if (o is not null && _stack[i] == o.Source) o.Hidden = true;
                    _stack.RemoveAt(i);
                }
            }
            // The tracked top follows the event even when the rebuilt stack disagrees.
            _top = s.Top;

            // A mismatch with the event's depth and top is counted and normalised rather
            // than allowed to desync the fold.
            var matched = _stack.Count > 0 ? _stack[^1].Screen : "none";
            if (_stack.Count == s.Depth && matched == s.Top) return;
            acc.StackMismatches++;
            // Only two shapes are repaired. Depth zero empties the stack, and a hide that leaves
            // the right count renames the top to the event's top. Other mismatches are counted and
            // left as they are.
            if (s.Depth == 0) _stack.Clear();
            else if (_stack.Count == s.Depth && s.Action == "hide")
                _stack[^1].Screen = s.Top;
        }
    }
}
