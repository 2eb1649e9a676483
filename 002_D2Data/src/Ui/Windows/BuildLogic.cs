/*
 * Runs a build-structure dialog: Shape merges the race's branch panels into the dialog and records
 * each branch's icons in _branches, and Open, Handle and the pointer methods move Branch and
 * Selected. Refresh then redraws every icon, caption, outline and info line from the icon states.
 * Icon states come from Status and BaseIcon, which check the economy rules against the map, and
 * setting Selected recomputes the shaded set through Shade. Shape must run before the others,
 * because without it _branches is empty and no icon can be hit or drawn. Build and RightPress only
 * queue requests, which the host drains through TakeRequest.
 */
using System.Text;
using System.Globalization;
using D2.Data.Dbf;
using D2.Data.Menu;
using D2.Rules.Map;

namespace D2.Data.Ui.Windows;

/// <summary>The display texts of one building, as named in Gbuild.dbf.</summary>
public sealed record BuildingText(string NameTxt, string DescTxt);

public sealed class BuildLogic : IWindowLogic, IScreenLogic
{
    /// <summary>
    /// RGB tints that Refresh applies to icon frames according to their BuildIcon state.
    /// </summary>
    private static readonly UiColor BuiltTint = new(0, 0, 196);
    private static readonly UiColor PreviousTint = new(255, 0, 0);
    private static readonly UiColor OtherTint = new(0, 0, 0);

    /// <summary>
    /// Screen id used by Shape to find this dialog's flow edges to the branch panels.
    /// </summary>
    public const string Screen = "DLG_BUILD_STRUCTURE";
    /// <summary>
    /// Toggle group whose member names are the keys of _branches and the values Branch takes.
    /// </summary>
    private const string Group = "RAD_BUILDING_TYPE";
    /// <summary>
    /// Icon frames are named "IconBld:&lt;building id&gt;".
    /// </summary>
    private const string IconArchive = "IconBld";

    private readonly WindowContext _c;
    private readonly UiFlow _flow;
    private readonly IReadOnlyList<UiScreen> _screens;
    private readonly IReadOnlyDictionary<string, BuildingText> _texts;
    /// <summary>
    /// Backing field of Selected; Shade reads it directly so that it sees the value just assigned.
    /// </summary>
    private string? _selected;

    public BuildLogic(WindowContext context, UiFlow flow, IReadOnlyList<UiScreen> screens,
        IReadOnlyDictionary<string, BuildingText> texts)
    {
        _c = context ?? throw new ArgumentNullException(nameof(context));
        _flow = flow ?? throw new ArgumentNullException(nameof(flow));
        _screens = screens ?? throw new ArgumentNullException(nameof(screens));
        _texts = texts ?? throw new ArgumentNullException(nameof(texts));
    }

    /// <summary>
    /// Empty until Open runs; an empty or unknown branch makes IconAt return null, Icons return "-"
    /// and the building count in Summary 0.
    /// </summary>
    public string Branch { get; private set; } = "";
    // Greyed because the selection's path stands in the way; recomputed when
    // the selection moves.
    private readonly HashSet<string> _shaded = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Names and descriptions of the buildings, read from Gbuild.dbf.</summary>
    public static IReadOnlyDictionary<string, BuildingText> LoadTexts(string rulesDir) =>
        GameTables.Read(rulesDir, "Gbuild.dbf").Rows.ToDictionary(
            r => r.GetString("BUILD_ID").ToUpperInvariant(),
            r => new BuildingText(r.GetString("NAME_TXT"), r.GetString("DESC_TXT")),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>The building whose portrait and text the dialog shows.</summary>
    public string? Selected
    {
        get => _selected;
        // Every assignment, even of the same value, clears and recomputes the shaded set before
        // the next Refresh reads icon states.
        private set { _selected = value; Shade(); }
    }

    /// <summary>The engine's last legible refusal for the selection.</summary>
    public string? LastRefusal { get; private set; }

    /// <summary>
    /// Filled by Build, its confirmation callback and RightPress; nothing is shown until the host
    /// takes the requests.
    /// </summary>
    private readonly UiRequests _requests = new();

    public UiRequest TakeRequest() => _requests.Take();

    /// <summary>
    /// The refusal text has its spaces replaced by underscores, so each field stays one
    /// space-separated token.
    /// </summary>
    public string Summary =>
        $"ветка={Branch} построек={(_branches.TryGetValue(Branch, out var v) ? v.Panels.Count : 0)} выбрано={Selected ?? "-"} " +
        $"построено={_c.Player.Buildings.Count} золото={_c.Player.Bank.Gold} значки={Icons()} отказ={(LastRefusal ?? "-").Replace(' ', '_')} " +
        $"портрет={_faceFrame ?? "-"}";

    /// <summary>
    /// Per icon of the visible branch: the image id without its first four characters, the centre
    /// of its rect, and a state letter. Example: IMG_5 at (10,20) with size 30x40 and state Can
    /// gives "5@25,40:+".
    /// </summary>
    private string Icons() => _branches.TryGetValue(Branch, out var v) ? string.Join(",", v.Panels.Select(i =>
        $"{i.Image.Id[4..]}@{i.Image.Rect.X + i.Image.Rect.Width / 2},{i.Image.Rect.Y + i.Image.Rect.Height / 2}:{(Icon(i.Building) switch { BuildIcon.Built => "b", BuildIcon.Can => "+", BuildIcon.NeedPrevious => "r", BuildIcon.OtherPath => "k", _ => "h" })}")) : "-";

    /// <summary>
    /// A race missing from the economy counts as type 0, which, like any unlisted type, gives 'H';
    /// the letter picks the panels through the "DLG_{letter}_" prefix in Shape.
    /// </summary>
    private char RaceLetter() => (_c.Session.RequireBook().Economy.Races.TryGetValue(_c.Player.RaceId, out var race) ? race.RaceType : 0) switch
    {
        1 => 'U',
        2 => 'E',
        3 => 'M',
        5 => 'F',
        _ => 'H'
    };

    /// <summary>The branch panels, stacked at one screen position, one of them on
    /// top. The toggle group decides which is seen.</summary>
    private readonly Dictionary<string, (string Panel, List<(string Building, UiElement Image, string? Caption)> Panels)> _branches = new(StringComparer.Ordinal);

    /// <summary>
    /// Rebuilds the element list: each toggle's panel is copied in as a background image plus its
    /// children, and every IMG_ child gets an outline frame element and becomes an icon entry. A
    /// toggle with no Panel edge to a screen carrying this race's prefix, or whose target screen is
    /// absent, gets no branch. First throws if the group element is missing.
    /// </summary>
    public UiScreen Shape(UiScreen screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        var elements = screen.Elements.ToList();
        // If IMG_FRAME_DLG is absent, FindIndex gives -1 and the panels are inserted at the front.
        var destination = elements.FindIndex(e => e.Id == "IMG_FRAME_DLG") + 1;
        var added = new List<UiElement>();
        var prefix = $"DLG_{RaceLetter()}_";
        // Without a flow entry for this dialog there are no edges, so every toggle is skipped.
        var edges = _flow.Screens.FirstOrDefault(s => s.Id == Screen)?.Edges ?? Array.Empty<UiFlowEdge>();
        // The members are the four toggles, in design order.
        foreach (var toggle in elements.First(e => e.Id == Group).Members)
        {
            var target = edges.FirstOrDefault(e =>
                e.Element == toggle && e.Action == UiFlowAction.Panel &&
                (e.Target ?? "").StartsWith(prefix, StringComparison.Ordinal))?.Target;
            if (target is null) continue;
            var panel = _screens.FirstOrDefault(s => s.Id == target);
            if (panel is null) continue;
            var id = $"IMG_PANEL_{toggle}";
            // The panel's background becomes an image of its own, at the origin.
            added.Add(new UiElement { Id = id, Kind = UiKind.Image, Rect = panel.Design with { X = 0, Y = 0 }, Image = panel.Background });
            var icons = new List<(string, UiElement, string?)>();
            foreach (var child in panel.Elements)
            {
                // Children are added after their panel's background, so they follow it in element
                // order.
                added.Add(child);
                if (child.Kind == UiKind.Image && child.Id.StartsWith("IMG_", StringComparison.Ordinal))
                {
                    // Empty image element right after its icon, drawn by Refresh as an outline.
                    // Example: icon rect (10,20,32,32) gives frame rect (9,19,34,34).
                    added.Add(new UiElement { Id = Frame(child.Id), Kind = UiKind.Image, Rect = new UiRect(child.Rect.X - 1, child.Rect.Y - 1, child.Rect.Width + 2, child.Rect.Height + 2) });
                }
                // Only IMG_ images become icons; other children are just copied in.
                if (child.Kind != UiKind.Image || !child.Id.StartsWith("IMG_", StringComparison.Ordinal)) continue;
                // The building id is the suffix padded to three digits, upper-cased and prefixed:
                // IMG_5 gives "G000BB0005". The caption is used only when the panel has a TXT_
                // element with the same suffix.
                var type = child.Id[4..];
                var caption = "TXT_" + type;
                icons.Add(("G000BB0" + type.PadLeft(3, '0').ToUpperInvariant(), child,
                    panel.Elements.Any(x => x.Id == caption) ? caption : null));
            }
            // Keyed by toggle; running Shape again replaces that toggle's entry.
            _branches[toggle] = (id, icons);
        }
        // Inserted before the face lookups, so the indices found below already account for the
        // panels.
        elements.InsertRange(destination, added);
        var face = elements.FindIndex(e => e.Id == Face);
        if (face >= 0)
        {
            var info = elements.FindIndex(e => e.Id == FaceInfo);
            if (info >= 0)
            {
                // The copies keep the originals; UnitLines picks which one to fill. Example: face
                // width 100 gives extra 64, so an info box at X=120 with width 200 becomes X=184
                // with width 136 in the copy.
                var extra = BigFaceWidth - elements[face].Rect.Width;
                elements.Insert(info + 1, elements[info] with { Id = BigFaceInfo, Rect = elements[info].Rect with { X = elements[info].Rect.X + extra, Width = elements[info].Rect.Width - extra } });
                elements.Insert(face + 1, elements[face] with { Id = BigFace, Rect = elements[face].Rect with { Width = BigFaceWidth } });
            }
        }
        return screen with { Elements = elements };
    }

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        var members = ui.Screen.Elements.First(e => e.Id == Group).Members;
        // A remembered branch not among the members gives IndexOf -1, clamped to the first toggle;
        // an empty group makes members[at] throw.
        var at = Math.Max(0, members.ToList().IndexOf(_c.Memory.BuildBranch));
        ui.SetGroupIndex(Group, at);
        Branch = members[at];
        ui.SetText("TXT_CITY_DEVELOPMENT", _c.Text("X005TA0094"));
        Refresh(ui);
    }

    /// <summary>
    /// Redraws everything, since gold or buildings may have changed while another window was open.
    /// </summary>
    public void Resume(UiScreenState ui) => Refresh(ui);

    public bool Allows(string element, UiScreenState ui) => element != "BTN_BUILD";

    /// <summary>
    /// A group change also writes the branch to memory, so the next Open restores it. The selection
    /// is kept across branch changes, and every event, handled or not, ends in a Refresh.
    /// </summary>
    public void Handle(UiEvent e, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        switch (e)
        {
            case UiGroupChanged { Element: Group } g:
                Branch = _c.Memory.BuildBranch = g.Member;
                break;
            case UiClicked { Element: "BTN_BUILD" }:
                Build();
                break;
        }
        Refresh(ui);
    }

    /// <summary>Selects the building whose icon holds the point.</summary>
    public void Release(int x, int y, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // A press outside every visible icon leaves the current selection as it is.
        var hit = IconAt(x, y);
        if (hit is null) return;
        Selected = hit;
        Refresh(ui);
    }

    /// <summary>A right click on an icon shows that building's card, on the portrait the unit's.</summary>
    public void RightPress(int x, int y, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        var hit = IconAt(x, y);
        // An icon takes priority over the portrait. The portrait hit uses whichever face element
        // the last Refresh filled, with half-open bounds.
        if (hit is not null)
        {
            _requests.Add(new UiOpen("DLG_R_C_BUILDING", new BuildingCardLogic(_c, hit, _texts)));
        }
        else if (_faceUnit is { } face && ui.Screen.Elements.FirstOrDefault(e => e.Id == (_faceBig ? BigFace : Face)) is { } f &&
                 x >= f.Rect.X && x < f.Rect.Right && y >= f.Rect.Y && y < f.Rect.Bottom)
            _requests.Add(new UiOpen("DLG_R_C_UNIT", UnitCardLogic.OfType(_c, face)));
    }

    /// <summary>A double click on the picture of the building starts building it.</summary>
    public void DoubleClick(int x, int y, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        var hit = IconAt(x, y);
        if (hit is null) return;
        Selected = hit;
        // Build only queues a question or a message, so the dialog stays open until that is
        // answered.
        Build();
        Refresh(ui);
    }

    /// <summary>The building whose icon holds the point in the visible branch.</summary>
    private string? IconAt(int x, int y)
    {
        if (!_branches.TryGetValue(Branch, out var panel)) return null;
        // Half-open hit test in panel order; hidden icons never match, so the first visible icon
        // under the point wins.
        foreach (var (building, image, _) in panel.Panels)
        {
            var rect = image.Rect;
            if (x < rect.X || x >= rect.Right || y < rect.Y || y >= rect.Bottom) continue;
            if (Icon(building) == BuildIcon.Hidden) continue;
            return building;
        }
        return null;
    }

    /// <summary>The 1 pixel outline is a picture of its own, larger by one pixel on each side.</summary>
    private static string Frame(string image) => image + "_SEL";

    /// <summary>
    /// Only a Can icon proceeds; unlike the icon, Status here checks cost. Two refusals show a
    /// message, CanBeBuilt asks for confirmation, and any other status is only recorded in
    /// LastRefusal. On confirmation the session builds for the viewer captured when the question
    /// was queued; success closes the dialog, failure stores the status name and shows it.
    /// </summary>
    private void Build()
    {
        if (Selected is not { } id || Icon(id) != BuildIcon.Can) return;
        var book = _c.Session.RequireBook();
        switch (Status(id))
        {
            case BuildStatus.InsufficientBank:
                _requests.Add(new UiTell(_c.Text("X005TA0120")));
                break;
            case BuildStatus.AlreadyBuiltThisDay:
                _requests.Add(new UiTell(_c.Text("X005TA0239")));
                break;
            case BuildStatus.CanBeBuilt:
                // Both texts are message templates; the building's gold cost fills PRICE.
                var question = UiTemplate.Fill(_c.Text("X005TA0240"), ("NAME", Name(id)), ("PRICE", book.Economy.Buildings[id].Cost.Gold));
                var player = _c.Viewer;
                _requests.Add(new UiAsk(question, () =>
                {
                    var result = _c.Session.Build(player, id);
                    LastRefusal = result == BuildStatus.CanBeBuilt ? null : result.ToString();
                    _requests.Add(LastRefusal is null ? new UiClose() : new UiTell(LastRefusal));
                }));
                break;
            default:
                LastRefusal = Status(id).ToString();
                break;
        }
    }

    /// <summary>Why the held city cannot take the building, against the map's state.</summary>
    public BuildStatus Status(string buildingId, bool ignoreCost = false) =>
        Economy.CanBuild(_c.Map, _c.Player.Id, buildingId, _c.Session.RequireBook().Economy, ignoreCost,
            _c.Map.Limits?.MaxUnit is > 0 and var max ? max : int.MaxValue,
            _c.Player.ConstructionTurn == _c.Map.Turn);

    /// <summary>How a building's icon is drawn; what the selection shades counts as another path.</summary>
    public BuildIcon Icon(string buildingId) => _shaded.Contains(buildingId) ? BuildIcon.OtherPath : BaseIcon(buildingId);

    /// <summary>
    /// A building missing from the lord's list is hidden. Otherwise walks the prerequisite chain
    /// with cost ignored, so lack of gold never changes an icon.
    /// ExceedsMaxLevel anywhere in the chain hides the icon, and SiblingUnitBuilding anywhere makes
    /// it another path. Otherwise the building's own NoRequiredBuilding gives NeedPrevious and any
    /// other status gives Can.
    /// </summary>
    private BuildIcon BaseIcon(string buildingId)
    {
        // The session's buildable list for the player, compared without regard to case.
        if (!_c.Session.Buildable(_c.Player.Id).Contains(buildingId, StringComparer.OrdinalIgnoreCase)) return BuildIcon.Hidden;
        var all = _c.Session.RequireBook().Economy.Buildings;
        var status = Status(buildingId, ignoreCost: true);
        if (status == BuildStatus.AlreadyBuilt) return BuildIcon.Built;
        var busy = status == BuildStatus.SiblingUnitBuilding;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Starts with the building itself and follows RequiredId; seen stops cycles and an id
        // missing from the economy ends the walk. Example: C needs B, B needs A, A needs nothing:
        // checks C, B, A.
        for (var id = buildingId; seen.Add(id) && all.TryGetValue(id, out var b); id = b.RequiredId)
        {
            var s = Status(id, ignoreCost: true);
            if (s == BuildStatus.ExceedsMaxLevel) return BuildIcon.Hidden;
            if (s == BuildStatus.SiblingUnitBuilding) busy = true;
            // An empty or self-referencing requirement ends the chain.
            if (b.RequiredId.Length == 0 || b.RequiredId.Equals(id, StringComparison.OrdinalIgnoreCase)) break;
        }
        return busy ? BuildIcon.OtherPath : status == BuildStatus.NoRequiredBuilding ? BuildIcon.NeedPrevious : BuildIcon.Can;
    }

    /// <summary>
    /// Falls back to the raw id when Gbuild has no row for it.
    /// </summary>
    private string Name(string id) =>
        _texts.TryGetValue(id, out var text) ? _c.Text(text.NameTxt) : id;

    /// <summary>Greys out the alternatives the selection's path rules out.</summary>
    private void Shade()
    {
        _shaded.Clear();
        // Only a selection whose base icon is Can shades anything; other selections leave every
        // icon at its base state.
        if (_selected is not { } id || BaseIcon(id) != BuildIcon.Can) return;
        var buildings = _c.Session.RequireBook().Economy.Buildings;
        if (!buildings.TryGetValue(id, out var selected)) return;
        // Marks a building and, recursively, every building that requires it, whatever its branch
        // or state; Add stops repeats and cycles.
        void Mark(string b)
        {
            if (!_shaded.Add(b)) return;
            foreach (var t in buildings.Values.Where(t =>
                t.RequiredId.Equals(b, StringComparison.OrdinalIgnoreCase))) Mark(t.Id);
        }
        // Walks to the root of the selection's chain, stopping at an empty requirement, one
        // missing from the economy, or a cycle.
        var last = id;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { id };
        while (buildings.TryGetValue(last, out var b) && b.RequiredId.Length > 0 &&
               buildings.ContainsKey(b.RequiredId) && seen.Add(b.RequiredId)) last = b.RequiredId;
        // For the selection and its root, every other Can building of the same branch and category
        // that shares their requirement is shaded along with its descendants. When the selection
        // is its own root, only it is used.
        foreach (var node in last.Equals(id, StringComparison.OrdinalIgnoreCase) ? new[] { id } : new[] { id, last })
        {
            if (!buildings.TryGetValue(node, out var n)) continue;
            foreach (var other in buildings.Values.Where(b =>
                b.Branch == selected.Branch && b.Category == selected.Category &&
                !b.Id.Equals(node, StringComparison.OrdinalIgnoreCase) &&
                b.RequiredId.Equals(n.RequiredId, StringComparison.OrdinalIgnoreCase) &&
                BaseIcon(b.Id) == BuildIcon.Can)) Mark(other.Id);
        }
    }

    private const string Face = "IMG_FACE";
    private const string FaceInfo = "TXT_UNIT_INFO";
    // A large unit's portrait gets a wider frame; its text moves right to make room.
    private const string BigFace = "IMG_FACE_BIG";
    private const string BigFaceInfo = "TXT_UNIT_INFO_BIG";
    /// <summary>
    /// 164 pixels.
    /// </summary>
    private const int BigFaceWidth = 16 * 10 + 4;
    /// <summary>
    /// Set by UnitLines and cleared on every Refresh; RightPress reads the unit, Summary the frame.
    /// </summary>
    private string? _faceUnit;
    private bool _faceBig;
    private string? _faceFrame;

    /// <summary>The unit the selected building trains or upgrades to, with its portrait.</summary>
    private void UnitLines(UiScreenState ui, string id)
    {
        var book = _c.Session.RequireBook();
        // Enrol buildings are tried first, then upgrade buildings; the matching key is the unit.
        // With no match the default pair gives a null key, and with no Rules enrolled is null.
        var enrolled = _c.Rules?.EnrollBuildings.FirstOrDefault(p => p.Value.Equals(id, StringComparison.OrdinalIgnoreCase)).Key;
        var on = enrolled ?? book.UpgradeBuilding.FirstOrDefault(p => p.Value.Equals(id, StringComparison.OrdinalIgnoreCase)).Key;
        if (on is null) return;
        _faceUnit = on;
        // A unit type missing from the rules gets the small frame.
        _faceBig = book.Rules.Units.TryGetValue(on, out var type) && !type.SizeSmall;
        _faceFrame = UiFrameRef.Layered(_faceBig ? "Icons:BORDERUNITLARGE" : "Icons:BORDERUNITSMALL", _c.Faces.Small(on));
        ui.SetImage(_faceBig ? BigFace : Face, _faceFrame, UiImageAlign.Center);
        ui.SetText("TXT_UPGRADED", _c.Text(enrolled is null ? "X005TA0384" : "X005TA0677") + " " + _c.UnitName(on));
        ui.SetText(_faceBig ? BigFaceInfo : FaceInfo, _c.Text("X005TA0382"));
        // The player's units of the previous type, and how many of them are ready to upgrade.
        if (!book.Rules.Units.TryGetValue(on, out var made) || made.PrevId.Length == 0) return;
        var prev = made.PrevId;
        ui.SetText("TXT_UPGRADING", UiTemplate.Fill(_c.Text("X005TA0383"), ("NAME", _c.UnitName(prev))));
        var map = _c.Map;
        // Units in the viewer's stacks plus guards of the viewer's sites, deduplicated by id. Ids
        // absent from the map's units are dropped, and only units of the previous type are kept.
        var held = map.Stacks.Values.Where(s => s.Owner.Equals(_c.Viewer, StringComparison.OrdinalIgnoreCase))
            .SelectMany(s => s.UnitIds)
            .Concat(map.Sites.Where(s => s.Owner.Equals(_c.Viewer, StringComparison.OrdinalIgnoreCase)).SelectMany(s => s.Guards))
            .Distinct(StringComparer.OrdinalIgnoreCase).Select(u => map.Units.GetValueOrDefault(u)).OfType<MapUnit>()
            .Where(u => u.TypeId.Equals(prev, StringComparison.OrdinalIgnoreCase)).ToList();
        var lines = UiTemplate.Fill(_c.Text("X005TA0282"), ("NUMBER", held.Count));
        // The urgent count is only added while the building can still be built or is waiting on a
        // prerequisite.
        if (Icon(id) is BuildIcon.Can or BuildIcon.NeedPrevious)
        {
            var urgent = held.Count(u =>
            {
                var capacity = book.XpNextOf(u.TypeId, u.Level);
                // A unit counts once Xp is at least one below its threshold: with capacity 100, Xp
                // 99 counts and 98 does not. A capacity of 0 or less never counts.
                return capacity > 0 && !(u.Xp < capacity - 1);
            });
            // Appends a backslash followed by n, not a newline character.
            lines += "\\n" + UiTemplate.Fill(_c.Text("X005TA0381"), ("URGENT", urgent));
        }
        ui.SetText("TXT_UPGRADE_INFO", lines);
    }

    /// <summary>The branch panel in front, the selected building's part of it, and the names under the icons.</summary>
    private void Refresh(UiScreenState ui)
    {
        var player = _c.Player;
        var book = _c.Session.RequireBook();
        ui.SetText("TXT_GOLD", player.Bank.Gold.ToString(CultureInfo.InvariantCulture));
        foreach (var (toggle, (panel, icons)) in _branches)
        {
            var shown = toggle == Branch;
            // Panels of the other branches are hidden; their icons are hidden too, since visible
            // requires shown.
            ui.SetHidden(panel, !shown);
            foreach (var (buildingId, image, caption) in icons)
            {
                var status = Icon(buildingId);
                var visible = shown && status != BuildIcon.Hidden;
                ui.SetHidden(image.Id, !visible);
                // Built icons are tinted blue, those waiting on a prerequisite red,
                // those on another path black.
                var frame = $"{IconArchive}:{buildingId}";
                ui.SetImage(image.Id,
                    status switch
                    {
                        BuildIcon.Built => UiFrameRef.Tinted(frame, BuiltTint),
                        BuildIcon.NeedPrevious => UiFrameRef.Tinted(frame, PreviousTint),
                        BuildIcon.OtherPath => UiFrameRef.Tinted(frame, OtherTint),
                        _ => frame
                    });
                var rect = image.Rect;
                // A selected visible icon gets an outline two pixels larger than the icon, the
                // size of its frame element; every other frame is cleared.
                ui.SetImage(Frame(image.Id),
                    visible && buildingId.Equals(Selected, StringComparison.OrdinalIgnoreCase)
                        ? $"Outline:{rect.Width + 2}x{rect.Height + 2}#E1E100" : null);
                if (caption is null) continue;
                ui.SetHidden(caption, !visible);
                ui.SetText(caption, Name(buildingId));
            }
        }
        // Enabled by icon state alone, so lack of gold still enables it; Build checks cost.
        ui.SetEnabled("BTN_BUILD", Selected is { } id && Icon(id) == BuildIcon.Can);
        // All info fields and both portraits are cleared first, so a selection without a unit, or
        // none at all, leaves them blank.
        foreach (var empty in new[] { "TXT_INFO", "TXT_COST", "TXT_STATUS", FaceInfo, BigFaceInfo, "TXT_UPGRADED", "TXT_UPGRADING", "TXT_UPGRADE_INFO" })
            ui.SetText(empty, "");
        ui.SetImage(Face, null);
        ui.SetImage(BigFace, null);
        _faceUnit = null;
        _faceBig = false;
        _faceFrame = null;
        // A selection the economy does not list shows no cost, description or status.
        if (Selected is not { } building || !book.Economy.Buildings.TryGetValue(building, out var type)) return;
        // The cost text is filled first and then nested into the second template.
        var cost = UiTemplate.Fill(_c.Text("X005TA0055"), ("QTY", type.Cost.Gold));
        ui.SetText("TXT_COST", UiTemplate.Fill(_c.Text("X005TA0449"), ("NAME", Name(building)), ("COST", cost)));
        ui.SetText("TXT_INFO", _texts.TryGetValue(building, out var text) ? _c.Text(text.DescTxt) : "");
        ui.SetText("TXT_STATUS", _c.Text(Icon(building) switch
        {
            BuildIcon.Built => "X005TA0308",
            BuildIcon.NeedPrevious => "X005TA0310",
            BuildIcon.OtherPath => "X005TA0312",
            _ => "X005TA0307"
        }));
        UnitLines(ui, building);
    }
}
