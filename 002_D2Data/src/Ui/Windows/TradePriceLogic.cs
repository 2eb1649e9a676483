namespace D2.Data.Ui.Windows;

using System;
using System.Globalization;
using D2.Data.Menu;
using D2.Data.Play;
using D2.Rules.Map;

/// <summary>
/// The price of a trade being offered: how much a lord is asked for what is leaving for him.
/// </summary>
/// <remarks>
/// Moves by 50, from 50 up to twice the price.
/// </remarks>
public sealed class TradePriceLogic(WindowContext context, string targetId, AiTradeOffer draft, string icon, string name, long price)
    : IWindowLogic
{
    public const string Screen = "DLG_GIVE_ITEM_SPELL";
    private const int Step = 50;

    /// <summary>The least the screen will offer.</summary>
    public const int MinGold = 50;

    private readonly UiRequests _requests = new();

    /// <summary>
    /// Starts at the book price, raised to 50 when lower.
    /// </summary>
    public long Amount { get; private set; } = Math.Max(MinGold, price);

    /// <summary>The lord's answer; set only once the offer has been made.</summary>
    public ProposalResult? Answer { get; private set; }

    public UiRequest? TakeRequest() => _requests.Take();

    public string Summary => $"цена={Amount} ответ={Answer switch { { Accepted: true } => "да", { Accepted: false } => "нет", { Refusal: not null } => "отказ", { } => "ждёт", _ => "-" }}";

    /// <summary>The top of the range, the most the lord is ever asked.</summary>
    private long Max => 2L * price;

    public bool Allows(string element, UiScreenState ui) => element switch
    {
        "BTN_OK" or "BTN_CANCEL" or "BTN_UP" or "BTN_DOWN" => false,
        _ => true,
    };

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        MapPlayer lord = context.Map.Players[targetId];
        ui.SetText("TXT_ACTION", UiTemplate.Fill(context.Text("X005TA0330"), ("PLAYER", lord.Name)));
        ui.SetText("TXT_INFO", UiTemplate.Fill(context.Text(draft.Kind == AiGiftKind.Item ? "X005TA0321" : "X005TA0320"),
            ("NAME", name), ("PRICE", price), ("HIGHER", Max)));
        ui.SetImage("IMG_ITEM", icon, UiImageAlign.Fit);
        ui.SetImage("IMG_FACE1", Face(context.Player), UiImageAlign.Fit);
        ui.SetImage("IMG_FACE2", Face(lord), UiImageAlign.Fit);
        Show(ui);
    }

    /// <summary>The race's own portrait, or its faceless one.</summary>
    private string Face(MapPlayer player)
    {
        int raceType = context.Session.RequireBook().Economy.Races.TryGetValue(player.RaceId, out RaceInfo? race) ? race.RaceType : 0;
        return LordFaces.Small(raceType, player.Face);
    }

    private void Show(UiScreenState ui) => ui.SetText("TXT_GOLD", Amount.ToString(CultureInfo.InvariantCulture));

    public void Handle(UiEvent e, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        if (e is not UiClicked c)
        {
            return;
        }
        switch (c.Element)
        {
            case "BTN_UP":
                // For a price of 120 the steps run 170, 220, then 240 at the cap. Going down runs
                // 70, then 50 at the floor.
                Amount = Clamp(Amount + Step);
                Show(ui);
                break;

            case "BTN_DOWN":
                Amount = Clamp(Amount - Step);
                Show(ui);
                break;

            case "BTN_CANCEL":
                _requests.Add(new UiClose());
                break;

            case "BTN_OK":
                Send();
                break;
        }
    }

    /// <summary>
    /// The floor is applied last, so it wins over Max. For a price under 25, Max is below 50 and
    /// the amount stays at 50.
    /// </summary>
    private long Clamp(long v) => Math.Max(MinGold, Math.Min(v, Max));

    /// <summary>What is changing hands, by its name in the rules as well as on this screen.</summary>
    private string TradedType(AiTradeOffer offer) =>
        offer.Kind == AiGiftKind.Item ? context.Session.ItemOf(offer.Object)?.Id ?? offer.Object : offer.Object;

    private void Send()
    {
        // Amount is sent as int. Only an item carries its fort as container.
        ProposalResult reply = context.Session.ProposeTradeBy(context.Viewer, targetId, draft.Kind, draft.Object, (int)Amount,
            draft.Kind == AiGiftKind.Item ? draft.Container : null,
            null);
        // Set before any early return, so a host sees refusals and pending replies too.
        Answer = reply;
        _requests.Add(new UiClose());

        // A refusal gets its message and no announcement.
        if (reply.Refusal is { } refusal)
        {
            _requests.Add(new UiTell(refusal));
            return;
        }
        // With neither refusal nor decision the reply is still pending ("ждёт"), and nothing more
        // is said.
        if (reply.Accepted is not bool accepted)
        {
            return;
        }
        MapPlayer lord = context.Map.Players[targetId];
        // An accepted offer is announced as Bought, a declined one as Sold.
        context.Announce(accepted ? TurnSightKind.Bought : TurnSightKind.Sold, TradedType(draft));
        _requests.Add(new UiTell(Result(context, lord.Name, accepted)));
    }

    /// <summary>
    /// The lord's line once the price is offered: who he answered, and that he took it or not.
    /// </summary>
    public static string Result(WindowContext context, string addressee, bool accepted)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The addressee line and the yes-or-no ending are two texts joined with nothing between
        // them.
        return UiTemplate.Fill(context.Text("X005TA0302"), ("PLAYER", addressee)) + context.Text(accepted ? "X005TA0038" : "X005TA0037");
    }
}
