/*
 * Runs the hotseat lobby: it takes up to four playable races from the scenario, clones the race
 * cell layout onto the holders nearest the middle, and tracks each seat's human flag, name, face,
 * lord and imported leader. Shape builds the layout, Open seeds the controls, and Handle folds
 * each UI event into immutable seat records, redrawing only seats whose record changed. After
 * every change Commit writes the human seats, leading race, starting gold, mana and difficulty
 * into the shared NewGameSetup. Leader import is queued as a window request whose callback updates
 * the seat later.
 */
using System.Globalization;
using D2.Data.Ui;
using D2.Data.Leaders;
using D2.Data.Ui.Windows;

namespace D2.Data.Menu;

/// <summary>
/// <c>DLG_HOTSEAT_LOBBY_RACE</c>: one seat for each playable race the scenario supplies, up to four,
/// drawn on the middle ones of the screen's four holders.
/// </summary>
internal sealed class HotseatLobbyLogic(MenuContext context) : IWindowLogic
{
    public const string Cell = "DLG_HOTSEAT_LOBBY_RACE";
    /// <summary>
    /// Commit multiplies the chosen spin option by CashStep, so option 5 gives 500 gold or mana.
    /// </summary>
    private const int Holders = 4, Faces = 4, NameMax = 15, CashStep = 100, CashOptions = 21, AverageDifficulty = 1;
    private const string Gold = "SPIN_GOLD", Mana = "SPIN_MANA", Difficulty = "RAD_DIFF", Ok = "BTN_OK";

    private readonly UiRequests _requests = new();
    /// <summary>
    /// Computed once at construction: an empty leaders path or a folder with no stored leaders
    /// hides the import button in Open and disables it in Show.
    /// </summary>
    private readonly bool _canImport = context.LeadersDir.Length > 0 && LeaderStore.List(context.LeadersDir).Count > 0;
    /// <summary>
    /// Seats follow scenario order and start as computer seats with Seat's defaults.
    /// </summary>
    private readonly List<Seat> _seats = Races(context).Select(r => new Seat(r)).ToList();

    /// <summary>
    /// Keeps only race types the catalog marks playable, then the first four; a missing scenario
    /// yields no seats.
    /// </summary>
    private static IEnumerable<int> Races(MenuContext context) =>
        (context.Setup.Scenario?.Races ?? [])
        .Where(t => context.Catalog.Races.Any(r => r.Type == t && r.Playable))
        .Take(Holders);

    /// <summary>
    /// Appends the one-based seat number, so seat 0's name box is EDT_NAME_1.
    /// </summary>
    private static string Of(string element, int cell) => $"{element}_{cell + 1}";

    /// <summary>
    /// Each seat is drawn from the cell screen on a holder of its own; seats the scenario does not
    /// ask for are not drawn at all.
    /// </summary>
    public UiScreen Shape(UiScreen screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        var cell = context.Screens.First(s => s.Id == Cell);
        // Centres the seats: two seats give first = 1 and use holders 2 and 3, while three seats
        // give first = 0 by integer division and use holders 1 to 3.
        int first = (Holders - _seats.Count) / 2;
        var extra = new List<UiElement>();
        for (int i = 0; i < _seats.Count; i++)
        {
            var holder = screen.Elements.First(e => e.Id == $"IMG_RACE{first + i + 1}_HOLDER").Rect;
            // Cell element rects are relative to the cell, so each is shifted by the holder's
            // position.
            UiRect Over(UiRect r) => r with { X = holder.X + r.X, Y = holder.Y + r.Y };
            UiElement Clone(string id)
            {
                var e = cell.Elements.First(x => x.Id == id);
                return e with { Id = Of(id, i), Rect = Over(e.Rect) };
            }
            extra.Add(new UiElement { Id = Of("IMG_CELL", i), Kind = UiKind.Image,
                Rect = Over(cell.Design with { X = 0, Y = 0 }),
                Image = cell.Background });
            extra.Add(Clone("IMG_RACE"));
            // IMG_RACE, IMG_COVERER and TOG_PLAYERTYPE are excluded here and added separately, so
            // the coverer and toggle come after the rest of the cell in the element list.
            extra.AddRange(cell.Elements.Where(e => e.Id is not ("IMG_RACE" or "IMG_COVERER" or "TOG_PLAYERTYPE"))
                .Select(e => e with { Id = Of(e.Id, i), Rect = Over(e.Rect) }));
            extra.Add(Clone("IMG_COVERER"));
            extra.Add(Clone("TOG_PLAYERTYPE"));
        }
        // Cloned seat elements are placed ahead of the screen's own elements.
        return screen with { Elements = [.. extra, .. screen.Elements] };
    }

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        ui.SetSpin(Gold, CashOptions);
        ui.SetSpin(Mana, CashOptions);
        ui.SetGroupIndex(Difficulty, AverageDifficulty);
        for (int i = 0; i < _seats.Count; i++)
        {
            ui.SetImage(Of("IMG_RACE", i), "DLG_HOTSEAT_LOBBY_RACE_R" + context.Catalog.Race(_seats[i].Race).Art);
            ui.SetImage(Of("IMG_COVERER", i), "DLG_HOTSEAT_LOBBY_RACE_COVERER_IMAGE");
            ui.SetHidden(Of("BTN_IMPORT_LEADER", i), !_canImport);
            ui.SetText(Of("TXT_IMPORT_NAME", i), "");
            ui.SetText(Of("EDT_NAME", i), "");
            Show(ui, i);
        }
        Commit(ui);
    }

    public void Handle(UiEvent e, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(e);
        for (int i = 0; i < _seats.Count; i++)
        {
            var before = _seats[i];
            // Only a field whose element id carries this seat's suffix changes. Unchecking the
            // player-type toggle also drops the imported leader. Face cycles 0 to 3, lord wraps
            // after the third entry of Lords, and names over 15 characters are cut to 15.
            var seat = _seats[i] with
            {
                Human = e is UiToggled { Element: var tog } && tog == Of("TOG_PLAYERTYPE", i)
                    ? ((UiToggled)e).Checked : _seats[i].Human,
                Leader = e is UiToggled { Element: var off, Checked: false } && off == Of("TOG_PLAYERTYPE", i)
                    ? null : _seats[i].Leader,
                Face = e is UiClicked { Element: var face } && face == Of("BTN_FACE", i)
                    ? (_seats[i].Face + 1) % Faces : _seats[i].Face,
                Lord = e is UiClicked { Element: var lord } && lord == Of("BTN_LORD", i)
                    ? (_seats[i].Lord + 1) % Lords.Length : _seats[i].Lord,
                Name = e is UiEdited { Element: var text } && text == Of("EDT_NAME", i)
                    ? (((UiEdited)e).Text.Length > NameMax ? ((UiEdited)e).Text[..NameMax] : ((UiEdited)e).Text)
                    : _seats[i].Name,
            };
            bool pick = e is UiClicked && e.Element == Of("BTN_IMPORT_LEADER", i);
            // An import click changes no field, so the picker must be opened before the
            // unchanged-seat check skips the rest.
            if (pick) PickLeader(ui, i);
            if (seat == _seats[i]) continue;
            _seats[i] = seat;
            // Writes the truncated name back when the typed text was longer than NameMax, so the
            // box matches the seat.
            if (e is UiEdited { Text: var typed } && typed != seat.Name) ui.SetText(Of("EDT_NAME", i), seat.Name);
            if (seat.Human && !before.Human) ui.SetFocus(Of("EDT_NAME", i));
            Show(ui, i);
        }
        // Runs even when no seat changed, so gold, mana and difficulty edits still reach the
        // setup.
        Commit(ui);
    }

    /// <summary>
    /// Opens the stored-leaders window for one seat; the leader chosen there is written into that
    /// seat's own state.
    /// </summary>
    private void PickLeader(UiScreenState ui, int i)
    {
        var seat = _seats[i];
        // The callback captures the seat index and screen state and runs only when the import
        // window reports a choice; without a scenario the suggested level falls back to 1.
        _requests.Add(new UiOpen("DLG_IMPORT_LEADER", new ImportLeaderLogic(context,
            new LeaderPick(seat.Race, context.Setup.Scenario?.SuggestedLevel ?? AverageDifficulty,
                seat.Leader?.FileName ?? "",
                chosen =>
                {
                    _seats[i] = _seats[i] with { Leader = chosen };
                    Show(ui, i);
                    Commit(ui);
                }))));
    }

    /// <summary>
    /// Only the OK button is ever blocked.
    /// </summary>
    public bool Allows(string element, UiScreenState ui) => element != Ok || Refusal(element, ui) is null;

    private const string TooFewHumans = "X006TA0032", NoName = "X005TA0344";
    /// <summary>
    /// The human count is checked first, so a single human seat with a blank name reports
    /// TooFewHumans.
    /// </summary>
    public string? Refusal(string element, UiScreenState ui) =>
        element != Ok ? null
        : _seats.Count(s => s.Human) < 2 ? TooFewHumans
        : _seats.Any(s => s.Human && s.Name.Trim().Length == 0) ? NoName
        : null;

    private void Show(UiScreenState ui, int i)
    {
        var seat = _seats[i];
        var race = context.Catalog.Race(seat.Race);
        ui.SetChecked(Of("TOG_PLAYERTYPE", i), seat.Human);
        // Computer seats cannot edit face, lord or name, and show the coverer instead.
        foreach (string e in new[] { "BTN_FACE", "BTN_LORD", "EDT_NAME" }) ui.SetEnabled(Of(e, i), seat.Human);
        ui.SetHidden(Of("IMG_COVERER", i), seat.Human);
        ui.SetEnabled(Of("BTN_IMPORT_LEADER", i), seat.Human && _canImport);
        ui.SetText(Of("TXT_IMPORT_NAME", i), seat.Leader?.Leader.Name ?? "");
        // The sprite name joins the race code with the one-based face number.
        ui.SetSprites(Of("BTN_FACE", i), Frames($"DLG_HOTSEAT_LOBBY_RACE_FACE{race.Code}{seat.Face + 1}"));
        ui.SetSprites(Of("BTN_LORD", i), Frames("DLG_HOTSEAT_LOBBY_RACE_" + Lords[seat.Lord].Image));
    }

    /// <summary>
    /// Only the second state uses the H image; the other three reuse N.
    /// </summary>
    private static UiSprites Frames(string name) => new(name + "N", name + "H", name + "N", name + "N");

    /// <summary>
    /// What the lobby changes is what a new game takes its heroes from and its races from, so
    /// the two are written here rather than read back from the screen.
    /// </summary>
    private void Commit(UiScreenState ui)
    {
        NewGameSetup setup = context.Setup;
        List<HotseatSeat> chosen = [];
        // Only human seats enter the hotseat list; names are trimmed and the lord index is mapped
        // to its Lords type.
        chosen.AddRange(_seats.Where(s => s.Human).Select(s =>
                    new HotseatSeat(s.Race, s.Name.Trim(), s.Face, Lords[s.Lord].Type, s.Leader?.Leader)));
        setup.Hotseat = [.. chosen];
        // The first human seat's race becomes the game race; with no humans Race keeps its old
        // value.
        if (setup.Hotseat.Count > 0) setup.Race = setup.Hotseat[0].Race;
        setup.StartGold = ui.SpinOption(Gold) * CashStep;
        setup.StartMana = ui.SpinOption(Mana) * CashStep;
        // Any negative group index is clamped to 0.
        setup.Difficulty = Math.Max(0, ui.GroupIndex(Difficulty));
        ui.SetText(Gold, setup.StartGold.ToString(CultureInfo.InvariantCulture));
        ui.SetText(Mana, setup.StartMana.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Seat.Lord indexes this table; Type is what the setup stores and Image names the sprite, and
    /// the table order differs from the type numbers.
    /// </summary>
    private static readonly (int Type, string Image)[] Lords =
        [(1, "LWARRIOR"), (0, "LMAGE"), (2, "LDIPLOMAT")];
    private sealed record Seat(int Race, bool Human = false, string Name = "", int Face = 0, int Lord = 0,
        StoredLeader? Leader = null);

    /// <summary>
    /// Hands out queued requests, such as opening the import window, one per call.
    /// </summary>
    public UiRequest? TakeRequest() => _requests.Take();
}
