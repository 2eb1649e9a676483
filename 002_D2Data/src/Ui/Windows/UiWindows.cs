/*
 * Window logics for an alliance or map-exchange offer, an AI chat line and the pickup-drop window,
 * plus a paperdoll helper that the pickup-drop window builds into its screen. Each logic follows
 * one cycle: Open fills the screen, Handle and the pointer methods react to input, and any close,
 * tell or item-card request goes into a UiRequests queue that the host drains through TakeRequest.
 * The offer window answers through the session and, for a human proposer, announces and tells the
 * outcome. The pickup-drop window needs Shape to run before Open, because Shape makes
 * PaperdollView copy the paperdoll elements and slot rectangles that the toggle and the slot drops
 * depend on.
 */
using System.Collections.ObjectModel;
using D2.Data;
using D2.Data.Magic;
using D2.Data.Play;
using D2.Rules.Map;
using Map = D2.Rules.Map;

namespace D2.Data.Ui.Windows;

//! Alliance or map-exchange offer to a human player: the proposer's name, race and portrait.
//! Yes and No answer the offer; either closes the window.
public sealed class AllianceOfferLogic : IWindowLogic
{
    public const string Screen = "DLG_DIPLO_BOX";

    WindowContext context;
    AllianceOffer offer;
    IReadOnlyDictionary<string, string> raceNames;

    /// <summary>
    /// raceNames maps a player's race id to a text id; wherever it has no entry, the raw race id is
    /// shown instead.
    /// </summary>
    public AllianceOfferLogic(WindowContext context, AllianceOffer offer, IReadOnlyDictionary<string, string> raceNames)
    {
        this.context = context;
        this.offer = offer;
        this.raceNames = raceNames;
        _requests = new UiRequests();
    }

    public AllianceOffer Offer => offer;

    //! The refusal of the last answer, for a tell.
    public string? LastRefusal { get; private set; }

    //! What the proposal asks, as a text id.
    public string Question => offer.Exchange ? "X160TA0008" : "X005TA0289";

    /// <summary>
    /// Filled by Handle and drained one request per call by TakeRequest, in the order added.
    /// </summary>
    readonly UiRequests _requests;

    public UiRequest? TakeRequest() => _requests.Take();

    /// <summary>
    /// One-line state of the window; with no refusal it shows "-", and spaces become underscores so
    /// the line stays split on spaces.
    /// </summary>
    public string Summary
        => (offer.Exchange ? "обмен_картами" : "союз")
            + $" предлагает={offer.From} кому={offer.To}"
            + $" отказ={(LastRefusal ?? "-").Replace(' ', '_')}";

    //! The proposer's large portrait, from their race and face index.
    public string? Face
    {
        get
        {
            var map = context.Map;

            // An unknown proposer gives no portrait instead of throwing, unlike Open, which
            // indexes Players directly.
            if (!map.Players.TryGetValue(offer.From, out var player))
                return null;

            // A race id missing from the book's economy falls back to race type 0 for the portrait
            // lookup.
            var race = context.Session.RequireBook().Economy.Races.TryGetValue(player.RaceId,
                out RaceInfo info)
                ? info.RaceType
                : 0;

            return LordFaces.Large(race, player.Face);
        }
    }

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);

        // Throws if the proposer is not on the map, so the offer must name an existing player.
        var player = context.Map.Players[offer.From];
        var race = raceNames.TryGetValue(player.RaceId, out var id) ? context.Text(id) : player.RaceId;

        ui.SetText(
            "TXT_MESSAGE",
            UiTemplate.Fill(context.Text(Question), ("PLAYER", player.Name), ("RACE", race))
        );

        ui.SetImage("IMG_FACE", Face, UiImageAlign.Fit);
        // Hiding BTN_OK2 leaves only the Yes and No buttons visible.
        ui.SetHidden("BTN_OK2", true);
    }

    /// <summary>
    /// False for the three buttons, true for every other element.
    /// </summary>
    public bool Allows(string element, UiScreenState ui)
        => element != "BTN_OK"
            && element != "BTN_CANCEL"
            && element != "BTN_OK2";

    public void Handle(UiEvent e, UiScreenState ui)
    {
        // Only clicks on BTN_OK or BTN_CANCEL act; every other event, including a click on
        // BTN_OK2, is ignored.
        if (e is not UiClicked || (e.Element != "BTN_OK" && e.Element != "BTN_CANCEL"))
            return;

        var messages = new List<string>();
        var accepted = e.Element == "BTN_OK";

        // A null result means the session took the answer; a string is the refusal, kept for the
        // summary and the tell below.
        LastRefusal = offer.Exchange
            ? context.Session.AnswerExchangeOffer(offer.From, offer.To, accepted, messages)
            : context.Session.AnswerAllianceOffer(offer.From, offer.To, accepted, messages);

        // Announced only when the answer went through and the proposer is a human, compared
        // ignoring case; exchange outcomes carry an empty id, alliance outcomes carry the
        // proposer.
        if (LastRefusal is null && context.Session.State.Info.Humans.Contains(offer.From, StringComparer.OrdinalIgnoreCase))
            context.Announce(
                offer.Exchange
                    ? accepted ? TurnSightKind.Traded : TurnSightKind.TradeRefused
                    : accepted ? TurnSightKind.AllianceMade : TurnSightKind.AllianceRefused,
                offer.Exchange ? "" : offer.From
            );

        // The close is queued before any tell, so the host closes the window first and then shows
        // the message.
        _requests.Add(new UiClose());

        if (LastRefusal is not null)
            _requests.Add(new UiTell(LastRefusal));

        // A human proposer is told the answer.
        if (LastRefusal is null
            && context.Session.State.Info.Humans.Contains(offer.From, StringComparer.OrdinalIgnoreCase)
            && context.Map.Players.TryGetValue(offer.To, out var player))
        {
            // Four outcomes pick four text ids, from exchange or alliance crossed with accepted or
            // refused; the name and race filled in are those of the answering player, offer.To.
            var id = offer.Exchange
                ? accepted ? "X160TA0009" : "X160TA0010"
                : accepted ? "X005TA0290" : "X005TA0300";

            // Same race fallback as Open: translated name when known, raw race id otherwise.
            var race = raceNames.TryGetValue(player.RaceId, out var raceId) ? context.Text(raceId) : player.RaceId;

            _requests.Add(new UiTell(
                UiTemplate.Fill(context.Text(id), ("PLAYER", player.Name), ("RACE", race))
            ));
        }
    }
}

//! Fire-and-forget dialogue: a templated line, a portrait and one OK.
public sealed class ChatLogic : IWindowLogic
{
    public const string Screen = "DLG_CHAT_AI";

    string text;
    string face;
    string message;

    /// <summary>
    /// message defaults to empty, and Message then falls back to the full text.
    /// </summary>
    public ChatLogic(string text, string face, string message = "")
    {
        this.text = text;
        this.face = face;
        this.message = message;
        _requests = new UiRequests();
    }

    public string Text => text;

    //! The speaker's portrait.
    public string Face => face;
    /// <summary>
    /// Returns the raw line when one was given, else the whole rendered text.
    /// </summary>
    public string Message => message.Length > 0 ? message : text;

    //! The chat line's template: the speaker's name and race, and their line.
    public const string TextId = "X005TA0606";

    /// <summary>
    /// Builds the window from a turn sight: the player is looked up by sight.Id, and the template
    /// gets their trimmed name, translated race and the sight's text. A missing player gives an
    /// empty name and race and no portrait; a known player whose race is not in raceNames gets an
    /// empty race.
    /// </summary>
    public static ChatLogic Of(TurnSight sight, MapState map, GameBook book, IReadOnlyDictionary<string, string> raceNames,
        Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(sight);
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(book);
        ArgumentNullException.ThrowIfNull(raceNames);
        ArgumentNullException.ThrowIfNull(text);

        var player = map.Players.GetValueOrDefault(sight.Id);
        var race = player is not null && raceNames.TryGetValue(player.RaceId, out var unit) ? text(unit) : "";

        var line = UiTemplate.Fill(
            text(TextId),
            ("NAME", player?.Name.Trim() ?? ""),
            ("RACE", race),
            ("MSG", sight.Text)
        );

        // Message keeps the bare sight text, so the summary shows the spoken line without the name
        // and race around it.
        return new ChatLogic(line,
            player is null ? null : LordFaces.Large(
                book.Economy.Races.TryGetValue(player.RaceId, out var info) ? info.RaceType : 0,
                player.Face),
            sight.Text);
    }

    readonly UiRequests _requests;

    public UiRequest? TakeRequest() => _requests.Take();

    public string Summary => "реплика=" + Message.Replace(' ', '_');

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);

        ui.SetText("TXT_MESSAGE", text);
        ui.SetImage("IMG_FACE", face, UiImageAlign.Fit);
    }

    public bool Allows(string element, UiScreenState ui)
        => element != "BTN_OK";

    /// <summary>
    /// Only a click on BTN_OK queues the close; the window has no other action.
    /// </summary>
    public void Handle(UiEvent e, UiScreenState ui)
    {
        if (e is UiClicked && e.Element == "BTN_OK")
            _requests.Add(new UiClose());
    }
}

//! The hero's paperdoll inside another window: the `DLG_PAPERDOLL` screen's elements placed over
//! a frame, shown or hidden, with the stack's worn items drawn on their slots.
public sealed class PaperdollView
{
    public const string Screen = "DLG_PAPERDOLL";
    /// <summary>
    /// Item icons are referenced as this archive name, a colon and the item type.
    /// </summary>
    const string ItemArchive = "IconItem";

    /// <summary>
    /// Underlay gives the frame this size, so the copied paperdoll elements fit over it.
    /// </summary>
    public const int Width = 350;
    public const int Height = 386;

    //! The parchment the hero stands on.
    public string? Background { get; private set; }

    /// <summary>
    /// Slot index to absolute rectangle, filled by Insert; it stays empty when Insert finds no
    /// paperdoll screen or no frame, and SlotAt then returns null.
    /// </summary>
    readonly Dictionary<int, UiRect> _slots = new();

    //! Moves the frame to the back and sizes it to the paperdoll.
    public static void Underlay(List<UiElement> elements, string frame)
    {
        ArgumentNullException.ThrowIfNull(elements);

        // A missing frame leaves the list unchanged.
        var at = elements.FindIndex(e => e.Id == frame);

        if (at < 0)
            return;

        var r = elements[at].Rect;

        // For a frame at index 5 with rect (10, 20, 100, 50), the result is index 0 with rect (10,
        // 20, 350, 386), so the frame comes first in the list.
        r = r with { Width = Width, Height = Height };
        var e = elements[at] with { Rect = r };

        elements.RemoveAt(at);
        elements.Insert(0, e);
    }

    /// <summary>
    /// Copies the paperdoll screen's elements, shifted by the frame's origin, and inserts them
    /// right after the frame; an element at (30, 40) over a frame at (100, 200) lands at (130,
    /// 240). Nothing happens when screens is null or lacks the screen, or the frame is missing, and
    /// Background then stays null.
    /// </summary>
    public void Insert(List<UiElement> elements, IReadOnlyList<UiScreen>? screens, string frame)
    {
        ArgumentNullException.ThrowIfNull(elements);
        var source = screens?.FirstOrDefault(s => s.Id == Screen);

        var at = elements.FindIndex(e => e.Id == frame);

        if (source is null || at < 0)
            return;

        var origin = elements[at].Rect;
        Background = source.Background;

        var doll = source.Elements
            .Select(e => e with { Rect = e.Rect with { X = e.Rect.X + origin.X, Y = e.Rect.Y + origin.Y } })
            .ToList();

        // A slot's key is its position in SlotImages, the same index Render uses into
        // Equipment.Slots.
        for (var s = 0; s < ManageStackLogic.SlotImages.Length; s++)
        {
            var plate = doll.FirstOrDefault(e => e.Id == ManageStackLogic.SlotImages[s]);

            if (plate is not null)
                _slots[s] = plate.Rect;
        }

        elements.InsertRange(at + 1, doll);
    }

    /// <summary>
    /// For each slot image on the screen, hides it when not shown; otherwise it draws the worn
    /// item's type icon. Empty slots, items with no known type, a null stack and the hidden state
    /// all clear the image.
    /// </summary>
    public static void Render(UiScreenState ui, bool shown, MapStack? stack, MapState map)
    {
        ArgumentNullException.ThrowIfNull(ui);
        ArgumentNullException.ThrowIfNull(map);

        var slots = stack is not null ? D2.Rules.Magic.Equipment.Slots(stack) : Array.Empty<string>();

        for (var s = 0; s < ManageStackLogic.SlotImages.Length; s++)
        {
            var id = ManageStackLogic.SlotImages[s];

            // Slot elements absent from the screen are skipped, so Render is harmless when Insert
            // placed no paperdoll.
            if (!ui.Screen.Elements.Any(e => e.Id == id))
                continue;

            ui.SetHidden(id, !shown);
            ui.SetImage(id,
                shown && s < slots.Count && slots[s].Length > 0 && map.ItemTypes.TryGetValue(slots[s], out var type)
                    ? ItemArchive + ":" + type
                    : null,
                UiImageAlign.Fit);
        }
    }

    /// <summary>
    /// Half-open test: a point on a rectangle's right or bottom edge is outside it. The first
    /// matching slot in the dictionary's order wins, and null means no slot is under the point.
    /// </summary>
    public int? SlotAt(int x, int y)
    {
        foreach (var (slot, r) in _slots)

            if (x >= r.X && y >= r.Y && x < r.X + r.Width && y < r.Y + r.Height)
                return slot;

        return null;
    }
}

//! A drop onto the stack `StackId`.
public sealed record UiDrop(string StackId) : UiRequest;

//! The pickup-drop window: a stack's unworn items and a bag on the ground, exchanged by dragging
//! a card from one list to the other. With the paperdoll shown, items are also put on and taken
//! off by dragging onto and off its slots.
public sealed class PickupDropLogic : IWindowLogic
{
    public const string Screen = "DLG_PICKUP_DROP";

    /// <summary>
    /// Bag is the list that shows the stack's own unworn items and Ground the list for the bag on
    /// the ground; Press, Release and Refresh pair them with StackCells and GroundCells.
    /// </summary>
    private const string Bag = "MLBOX_RINVENTORY";
    private const string Ground = "MLBOX_LINVENTORY";
    /// <summary>
    /// The frame element that the paperdoll is laid over; Refresh also sets its image, the doll's
    /// parchment or the group background.
    /// </summary>
    private const string Doll = "IMG_PAPERDOLL_BG";
    const string GroupBackground = "DLG_PICKUP_DROP_GROUP_BG";

    WindowContext context;
    string stackId;
    string bagId;
    StackTexts texts;
    IReadOnlyList<UiScreen>? screens;
    readonly UiRequests _requests;
    readonly PaperdollView _doll;

    /// <summary>
    /// Without screens, Shape adds no paperdoll, so Background stays null, the toggle is disabled
    /// and slot drops never happen.
    /// </summary>
    public PickupDropLogic(WindowContext context, string stackId, string bagId, StackTexts texts,
        IReadOnlyList<UiScreen>? screens = null)
    {
        this.context = context;
        this.stackId = stackId;
        this.bagId = bagId;
        this.texts = texts;
        this.screens = screens;
        _requests = new UiRequests();
        _doll = new PaperdollView();
    }

    //! Whether the paperdoll is shown instead of the leader.
    public bool Paperdoll { get; private set; }

    /// <summary>
    /// Must run before Open: the toggle's enabled state in Open reads the background that Insert
    /// sets here.
    /// </summary>
    public UiScreen Shape(UiScreen screen)
    {
        ArgumentNullException.ThrowIfNull(screen);

        var elements = screen.Elements.ToList();
        PaperdollView.Underlay(elements, Doll);
        _doll.Insert(elements, screens, Doll);

        return screen with { Elements = elements };
    }

    /// <summary>
    /// The item id worn in the slot, or null for an empty or out-of-range slot.
    /// </summary>
    string? Worn(int slot)
    {
        var slots = D2.Rules.Magic.Equipment.Slots(Stack);
        return slot < slots.Count && slots[slot].Length > 0 ? slots[slot] : null;
    }

    //! The bag on the ground.
    public string BagId => bagId;

    /// <summary>
    /// Throws if the stack is no longer on the map.
    /// </summary>
    MapStack Stack => context.Map.Stacks[stackId];

    //! The refusal of the last pick-up or put-down, for the summary.
    public string? LastRefusal { get; private set; }

    //! The stack's items that are not worn, in carry order.
    public IReadOnlyList<string> StackItems
    {
        // Every carried entry whose id matches any worn id, ignoring case, is left out, including
        // a second copy of a worn id.
        get
        {
            var items = new List<string>();

            var slots = D2.Rules.Magic.Equipment.Slots(Stack);
            items.AddRange(Stack.Items.Where(i => !slots.Contains(i, StringComparer.OrdinalIgnoreCase)));

            return new ReadOnlyCollection<string>(items);
        }
    }

    /// <summary>
    /// A bag the session doesn't know reads as empty.
    /// </summary>
    public IReadOnlyList<string> GroundItems => context.Session.ItemsOf(bagId) ?? Array.Empty<string>();

    /// <summary>
    /// Every action on a cell uses its Top item, both when dragging and when opening its card.
    /// </summary>
    public IReadOnlyList<ItemCell> StackCells => ItemCells.Fold(StackItems, context.Map);
    public IReadOnlyList<ItemCell> GroundCells => ItemCells.Fold(GroundItems, context.Map);

    public UiRequest? TakeRequest() => _requests.Take();

    public string Summary
        => $"мешок={bagId} сумка={StackItems.Count} на_земле={GroundItems.Count} кукла={(Paperdoll ? 1 : 0)} "
            + $"отказ={(LastRefusal ?? "-").Replace(' ', '_')}";

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);

        ui.SetText("TXT_TITLE", context.Text("X005TA0634"));
        ui.SetText("TXT_DESCRIPTION", context.Text("X005TA0635"));
        // The toggle can only be used when Shape found the paperdoll screen.
        ui.SetEnabled("TOG_PAPERDOLL", _doll.Background is not null);
        Refresh(ui);
    }

    public bool Allows(string element, UiScreenState ui)
        => element != "BTN_BACK";

    public void Handle(UiEvent e, UiScreenState ui)
    {
        if (e is UiClicked && e.Element == "BTN_BACK")
        {
            // The session closes the bag before the window's own close is queued.
            context.Session.CloseBag(bagId);
            _requests.Add(new UiClose());
        }
        else
        {
            if (e is UiToggled toggle && e.Element == "TOG_PAPERDOLL")
                Paperdoll = toggle.Checked && _doll.Background is not null;

            Refresh(ui);
        }
    }

    (char side, int at)? _drag;

    /// <summary>
    /// Records what was pressed in _drag: 's' with an index into the stack list, 'g' with an index
    /// into the ground list, 'w' with a worn slot index. The lists are checked first, then the
    /// slots, and a slot counts only while the paperdoll is shown and the slot holds an item.
    /// </summary>
    public void Press(int x, int y, UiScreenState ui)
    {
        _drag = null;

        if (SiteLogicLists.At(ui, Bag, StackCells.Count, x, y) is { } b)
            _drag = ('s', b);
        else if (SiteLogicLists.At(ui, Ground, GroundCells.Count, x, y) is { } g)
            _drag = ('g', g);
        else if (Paperdoll && _doll.SlotAt(x, y) is { } slot && Worn(slot) is not null)
            _drag = ('w', slot);

        if (_drag is { } drag)
        {
            // The pressed item's name and description.
            var id = drag.side == 's' ? StackCells[drag.at].Top : drag.side == 'g' ? GroundCells[drag.at].Top : Worn(drag.at)!;
            // The item's type is the key into the name and description texts; an unknown item uses
            // its own id.
            var item = context.Map.ItemTypes.TryGetValue(id, out var type) ? type : id;

            // A bold name line, then the description in normal text; a missing name shows the key
            // and a missing description shows nothing.
            ui.SetText("TXT_DESCRIPTION",
                $@"\fMedBold;{(texts.Items.TryGetValue(item, out var name) ? context.Text(name) : item)}\n\fNormal;"
                    + (texts.ItemDescs is not null && texts.ItemDescs.TryGetValue(item, out var desc) ? context.Text(desc) : ""));
        }
    }

    /// <summary>
    /// Bounds are checked again because the lists can shrink after the press; a worn drag has an
    /// image only while the slot still holds an item.
    /// </summary>
    public string? DragImage
        => _drag switch
        {
            ('s', var i) when i is int a && a < StackCells.Count => ItemCells.Icon(StackCells[a].Top, context),
            ('g', var i) when i is int a && a < GroundCells.Count => ItemCells.Icon(GroundCells[a].Top, context),
            ('w', int s) when Worn(s) is { } worn => ItemCells.Icon(worn, context),
            _ => null
        };

    //! Opens the card of the item under the pointer.
    public void RightPress(int x, int y, UiScreenState ui)
    {
        // Same hit order as Press, but any paperdoll slot counts, and an empty one gives null
        // here.
        var items = SiteLogicLists.At(ui, Bag, StackCells.Count, x, y) is { } b ? StackCells[b].Top
            : SiteLogicLists.At(ui, Ground, GroundCells.Count, x, y) is int g ? GroundCells[g].Top
            : Paperdoll && _doll.SlotAt(x, y) is { } slot ? Worn(slot)
            : null;

        if (items is not null && ItemCards.For(context, items, texts, false, 0) is { } open)
            _requests.Add(open);
    }

    public void Release(int x, int y, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);

        // _drag is cleared before acting, so a release without a press, or a second release, does
        // nothing.
        var drag = _drag;
        _drag = null;

        if (drag is null)
            return;

        // Slot drops are possible only while the paperdoll is shown.
        var slot = Paperdoll ? _doll.SlotAt(x, y) : null;

        // Cases are tried in order, so a drop onto the other list wins over a slot drop. A drop
        // onto the same list or empty space matches no case, moves nothing and leaves LastRefusal
        // as it was.
        switch (drag.Value.side)
        {
            case 's' when SiteLogicLists.Inside(ui, Ground, x, y):
                LastRefusal = context.Session.ExchangeItem(stackId, bagId, StackCells[drag.Value.at].Top);
                break;

            case 'g' when SiteLogicLists.Inside(ui, Bag, x, y):
                LastRefusal = context.Session.ExchangeItem(bagId, stackId, GroundCells[drag.Value.at].Top);
                break;

            // A worn item dropped on the stack list is unequipped and clears the refusal; one
            // dropped on the ground list goes straight into the bag.
            case 'w':
                if (SiteLogicLists.Inside(ui, Bag, x, y))
                {
                    context.Session.UnequipItem(stackId, drag.Value.at);
                    LastRefusal = null;
                }
                else if (SiteLogicLists.Inside(ui, Ground, x, y)
                    && Worn(drag.Value.at) is { } at)
                    LastRefusal = context.Session.ExchangeItem(stackId, bagId, at);

                break;

            // A stack item dropped on a slot is equipped in place.
            case 's' when slot is int s:
                Equip(StackCells[drag.Value.at].Top, s);
                break;

            // A ground item is first moved into the stack and equipped only when that move was not
            // refused.
            case 'g' when slot is int s:
                var item = GroundCells[drag.Value.at].Top;
                LastRefusal = context.Session.ExchangeItem(bagId, stackId, item);

                if (LastRefusal is null)
                    Equip(item, s);

                break;
        }

        // The description returns to the default text once the drag ends, whatever the outcome.
        ui.SetText("TXT_DESCRIPTION", context.Text("X005TA0635"));
        Refresh(ui);
    }

    void Equip(string item, int slot)
    {
        var result = context.Session.EquipItem(stackId, item, slot);

        // Ok clears the refusal; any other result is kept by its enum name.
        LastRefusal = result == D2.Rules.Magic.EquipRefusal.Ok ? null : result.ToString();

        // A tell is queued only for results that ManageStackLogic gives a text for.
        if (ManageStackLogic.RefusalText(result) is { } tell)
            _requests.Add(new UiTell(context.Text(tell)));
    }

    void Refresh(UiScreenState ui)
    {
        // A leader whose unit is not on the map gets an empty type, and with it no portrait.
        var leaderType = context.Map.Units.TryGetValue(Stack.LeaderId, out var unit) ? unit.TypeId : "";
        // Leader portrait and name are blanked while the paperdoll is shown, since the doll takes
        // their place.
        ui.SetImage("IMG_LEADER", !Paperdoll && leaderType.Length > 0 ? context.Faces.Large(leaderType) : null, UiImageAlign.Fit);
        ui.SetText("TXT_LEADER_NAME", Paperdoll ? "" : context.UnitName(leaderType));
        ui.SetChecked("TOG_PAPERDOLL", Paperdoll);

        // The doll's parchment while the paperdoll is shown, the group background otherwise.
        ui.SetImage(Doll, Paperdoll ? _doll.Background : GroupBackground, UiImageAlign.Fit);

        PaperdollView.Render(ui, Paperdoll, Stack, context.Map);

        // Throws if the stack's owner is not among the map's players.
        ui.SetText("TXT_GOLD", $"{context.Map.Players[Stack.Owner].Bank.Gold}");

        // Both lists are rebuilt from the current cells on every refresh, so drag indexes are
        // valid only until the next change.
        ui.SetCards(Bag, new ReadOnlyCollection<UiCard>(StackCells.Select(c => ItemCells.Card(c, context, ItemCells.Spec(ui, Bag))).ToList()));
        ui.SetCards(Ground, new ReadOnlyCollection<UiCard>(GroundCells.Select(c => ItemCells.Card(c, context, ItemCells.Spec(ui, Ground))).ToList()));
    }
}
