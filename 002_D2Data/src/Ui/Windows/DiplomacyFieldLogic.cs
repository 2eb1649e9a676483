using D2.Data.Menu;
using D2.Rules.Map;

namespace D2.Data.Ui.Windows;

/// <summary>The diplomacy screen: the players' faces, each other player's relation to the human,
/// and the lines of the human and the selected player.
/// </summary>
public sealed class DiplomacyFieldLogic : IWindowLogic, IScreenLogic
{
    private readonly UiRequests _requests = new();
    /// <summary>
    /// Face rectangles by slot index 0 to 3, filled by Shape. Until Shape runs, no press hits a
    /// face.
    /// </summary>
    private readonly Dictionary<int, UiRect> _slots = [];

    public DiplomacyFieldLogic(DiplomacyModel model) => this.Model = model;

    /// <summary>The part of the meter frame (DLG_ISO_DIPLO_METER, 360 pixels high) shown for a
    /// relation, centred across its width and moved up the frame as the relation grows.
    /// </summary>
    public static UiRect MeterWindow(UiRect meter, int value)
    {
        // With a 120-high meter and value 50: off = 50 * 240 / 100 = 120, so Y = 360 - 120 - 120 =
        // 120. Value 0 gives 240 (the frame's bottom) and 100 gives 0. A 50-wide meter gets X =
        // -10, centring the 30-wide frame. Values outside 0 to 100 are clamped.
        var off = Math.Clamp(value, 0, RelationMax) * (MeterH - meter.Height) / RelationMax;
        return new(-((meter.Width - CursorW) / 2), MeterH - meter.Height - off,
            meter.Width, meter.Height);
    }

    public const string Screen = "DLG_ISO_DIPLO";
    private const string Cursor = "DLG_ISO_DIPLO_CURSOR";
    private const string Meter = "DLG_ISO_DIPLO_METER";
    private const int CursorW = 30;
    private const int CursorH = 15;
    private const int MeterW = 30;
    private const int MeterH = 360;
    private const int RingSize = 180;

    /// <summary>The frame layered over the selected face's slot (DRAGDROP_BIGFACE_LEFT/RIGHT)</summary>
    public const string RingSuffix = "_SEL";

    private const int RelationMax = 100;

    /// <summary>Where the meter's cursor sits for a relation: at the bottom of the bar for none,
    /// rising to its top at the highest.
    /// </summary>
    public static int CursorTop(UiRect meter, int value) =>
        meter.Y + meter.Height - CursorH - Math.Clamp(value, 0, RelationMax) *
        (meter.Height - CursorH) / RelationMax;

    public UiRequest? TakeRequest() => this._requests.Take();

    public string Summary =>
        $"дипломатия выбран={this.Model.SelectedPlayer.Id} игроков={this.Model.Players.Count}";

    public UiScreen Shape(UiScreen screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // A ring element centred over each face, and a cursor on each other player's meter
        List<UiElement> list = [.. screen.Elements];
        // Faces IMG_RACE1 to 4 fill slots 0 to 3. The 180-square ring is centred on the face and
        // may reach past a smaller one. Refresh draws rings only if Shape added them.
        for (var i = 1; i <= 4; i++)
        {
            var face = list.FirstOrDefault(e => e.Id == $"IMG_RACE{i}");
            if (face is not null)
            {
                this._slots[i - 1] = face.Rect;
                list.Add(new UiElement
                {
                    Id = face.Id + RingSuffix, Kind = UiKind.Image,
                    Rect = new(face.Rect.X + (face.Rect.Width - RingSize) / 2,
                        face.Rect.Y + (face.Rect.Height - RingSize) / 2, RingSize, RingSize),
                });
            }
        }
        var players = this.Model.Players;
        // Meters 1 to 3 only, since slot 0 is the human. Each cursor shows the human's relation to
        // that slot's player when the screen is shaped.
        for (var i = 1; i < 4; i++)
        {
            var meter = list.FirstOrDefault(e => e.Id == $"IMG_METER{i}");
            if (meter is null || i >= players.Count) continue;
            var value = this.Model.Current(players[0], players[i]);
            list.Add(new UiElement
            {
                Id = $"IMG_CURSOR{i}", Kind = UiKind.Image, Image = Cursor,
                Rect = new(meter.Rect.X + (meter.Rect.Width - CursorW) / 2,
                    CursorTop(meter.Rect, value), CursorW, CursorH),
            });
        }
        return screen with { Elements = list };
    }

    public void Open(UiScreenState ui) => this.Refresh(ui);

    /// <summary>Coming back from another screen redraws it; the selection persists</summary>
    public void Resume(UiScreenState ui) => this.Refresh(ui);

    public void Handle(UiEvent e, UiScreenState ui) { }

    /// <summary>A right press over a face opens that player's card.
    /// </summary>
    public void RightPress(int x, int y, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        var players = this.Model.Players;
        foreach (var (i, rect) in this._slots)
        {
            if (i >= players.Count) continue;
            // The right and bottom edges lie outside the face. The first matching slot wins, and
            // slots beyond the player count are skipped.
            if (x < rect.X || y < rect.Y || x >= rect.X + rect.Width || y >= rect.Y + rect.Height) continue;
            this._requests.Add(new UiOpen("DLG_R_C_PLAYER",
                new PlayerCardLogic(this.Model.Context, players[i].Id)));
            return;
        }
    }

    /// <summary>A release over a face selects that player.
    /// </summary>
    public void Release(int x, int y, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        foreach (var (i, rect) in this._slots)
        {
            if (i >= this.Model.Players.Count) continue;
            if (x < rect.X || y < rect.Y || x >= rect.X + rect.Width || y >= rect.Y + rect.Height) continue;
            // The screen is redrawn before listeners are told of the new selection.
            this.Model.Selected = i;
            this.Refresh(ui);
            this.Model.Notify();
            return;
        }
    }

    private void Refresh(UiScreenState ui)
    {
        var players = this.Model.Players;
        for (var i = 0; i < 4; i++)
        {
            var show = i < players.Count;
            // Slots beyond the player count hide both face and name.
            ui.SetHidden($"IMG_RACE{i + 1}", !show);
            ui.SetHidden($"TXT_RACE{i + 1}", !show);
            if (!show) continue;
            var face = LordFaces.Round(players[i].RaceId, players[i].Face);
            // The human's face as drawn, the others mirrored
            ui.SetImage($"IMG_RACE{i + 1}", i == 0 ? face : UiFrameRef.Mirrored(face), UiImageAlign.Fit);
            ui.SetText($"TXT_RACE{i + 1}", players[i].Name);
        }
        // Only the selected, present slot gets a ring: the human's slot uses the RIGHT frame, the
        // others the LEFT. Null clears it.
        for (var i = 0; i < 4; i++)
            if (ui.Screen.Elements.Any(e => e.Id == $"IMG_RACE{i + 1}{RingSuffix}"))
                ui.SetImage($"IMG_RACE{i + 1}{RingSuffix}", i == this.Model.Selected && i < players.Count
                    ? UiFrameRef.Added(i == 0 ? "DRAGDROP_BIGFACE_RIGHT" : "DRAGDROP_BIGFACE_LEFT")
                    : null, UiImageAlign.Fit);
        ui.SetText("TXT_PLAYER_CUR", this.Line(players[0]));
        // When the human is selected, the second line stays empty rather than repeating the first.
        ui.SetText("TXT_PLAYER_SEL", this.Model.Selected == 0 ? "" : this.Line(this.Model.SelectedPlayer));
        for (var i = 1; i < 4; i++)
        {
            var present = i < players.Count;
            // Meter and arrows are hidden for empty slots, and only where the layout has them.
            foreach (var id in new[] { $"IMG_METER{i}", $"IMG_TENDENCY{i}_L", $"IMG_TENDENCY{i}_R",
                $"IMG_TENDENCYA{i}" })
                if (ui.Screen.Elements.Any(e => e.Id == id)) ui.SetHidden(id, !present);
            if (!present) continue;
            var cur = players[0];
            var other = players[i];
            // The meter frame cropped in proportion to the relation
            var meter = ui.Screen.Elements.FirstOrDefault(e => e.Id == $"IMG_METER{i}");
            if (meter is not null) ui.SetImage(meter.Id,
                UiFrameRef.Cropped(Meter, MeterWindow(meter.Rect, this.Model.Current(cur, other))), UiImageAlign.Fit);
            // War is checked before peace; neither gives NEUTRAL.
            var state = this.Model.AtWar(cur, other) ? "WAR"
                : this.Model.Peaceful(cur, other) ? "PEACE" : "NEUTRAL";
            ui.SetImage($"IMG_TENDENCY{i}_L", "DLG_ISO_DIPLO_REL_" + state + "_DOWN", UiImageAlign.Fit);
            ui.SetImage($"IMG_TENDENCY{i}_R", "DLG_ISO_DIPLO_REL_" + state + "_UP", UiImageAlign.Fit);
            // The arrow shows which way the relation last moved, hidden when it did not
            var relation = this.Model.RelationOf(cur, other);
            // A missing relation gives null - null, so ?? makes the change 0 and hides the arrow.
            var change = relation?.Current - relation?.Previous ?? 0;
            ui.SetHidden($"IMG_TENDENCYA{i}", change == 0);
            ui.SetImage($"IMG_TENDENCYA{i}", change < 0
                ? "DLG_ISO_DIPLO_ARROW_DOWN_N" : "DLG_ISO_DIPLO_ARROW_UP_N", UiImageAlign.Fit);
        }
    }

    /// <summary>A player's line: lord, race and title, then its stance toward each other player shown.
    /// </summary>
    public string Line(MapPlayer p)
    {
        var c = this.Model.Context;
        var book = c.Session.RequireBook();
        // Lord categories 0 and 1 have their own title texts; any other value shares the third.
        var kind = book.LordCategory(p.LordId) switch
        {
            0 => "X005TA0066",
            1 => "X005TA0065",
            _ => "X005TA0067",
        };
        // Stance toward every other shown player: war first, then not peaceful, then allied, else
        // peaceful. Each entry ends with the two characters backslash and n, not a newline.
        var state = string.Concat(this.Model.Players
            .Where(q => !q.Id.Equals(p.Id, StringComparison.OrdinalIgnoreCase))
            .Select(q => UiTemplate.Fill(c.Text(this.Model.AtWar(p, q) ? "X005TA0374"
                : !this.Model.Peaceful(p, q) ? "X005TA0375"
                : this.Model.Allies(p, q) ? "X005TA0376" : "X005TA0373"), ("RACE", q.Name)) + "\\n"));
        return UiTemplate.Fill(c.Text("X005TA0314"), ("LORD", p.Name), ("RACE", this.Model.RaceName(p)),
            ("TYPE", c.Text(kind)), ("STATE", state));
    }

    private DiplomacyModel Model { get; }
}
