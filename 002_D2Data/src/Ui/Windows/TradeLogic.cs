namespace D2.Data.Ui.Windows;

using System;
using System.Collections.Generic;
using D2.Data.Menu;
using D2.Data.Play;
using D2.Rules.Magic;
using D2.Rules.Map;

/// <summary>
/// One offered exchange, read back from the inbox: which way it goes, what, and for how much.
/// </summary>
public sealed record TradeOffer(string From, string To, string ThingId, bool IsItem, long Price)
{
    /// <summary>
    /// From a reply in the inbox. <see langword="null"/> when it carries no trade or only a tribute.
    /// </summary>
    public static TradeOffer? Of(AllianceOffer offer, MapState map)
    {
        ArgumentNullException.ThrowIfNull(offer);
        ArgumentNullException.ThrowIfNull(map);
        // A missing trade and a gold tribute both fall through this pattern and give null, so the
        // screen only ever shows an item or a spell.
        if (offer.Trade is not { Kind: not AiGiftKind.Gold } trade) return null;
        bool item = trade.Kind is AiGiftKind.Item;
        // For an item the trade names an instance, which the map resolves to its type. An unmapped
        // instance and any spell id pass through unchanged.
        string name = item && map.ItemTypes.TryGetValue(trade.Object, out string? type) ? type : trade.Object;
        return new(offer.From, offer.To, name, item, trade.Gold);
    }
}

/// <summary>The acceptance screen: the running line, the price on the table, and yes or no.</summary>
public sealed class TradeOfferLogic(
    WindowContext context,
    TradeOffer offer,
    IReadOnlyDictionary<string, string> raceNames,
    Func<string, string> thingName,
    Action<bool> answer) : IWindowLogic
{
    public const string Screen = "DLG_OFFER";

    private readonly UiRequests _requests = new();

    public TradeOffer Offer => offer;

    /// <summary>The recipient's decision, for a host reading it back.</summary>
    public bool? Answered { get; private set; }

    public UiRequest? TakeRequest() => _requests.Take();

    public string Summary => $"сделка={offer.ThingId} цена={offer.Price} ответ={(Answered is null ? "-" : Answered.Value ? "да" : "нет")}";

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        MapState map = context.Map;
        GameBook book = context.Session.RequireBook();
        MapPlayer from = map.Players[offer.From];
        string race = raceNames.TryGetValue(from.RaceId, out string? r) ? context.Text(r) : from.RaceId;
        // The book's value is shown beside the asked price. It is 0 when the book has no such item
        // or spell.
        long value = offer.IsItem
            ? book.Items.TryGetValue(offer.ThingId, out Item? item) ? item.Value.Gold : 0
            : book.Spells.TryGetValue(offer.ThingId, out Spell? spell) ? spell.BuyCost.Gold : 0;
        string thing = thingName(offer.ThingId);

        ui.SetText("TXT_INFO", UiTemplate.Fill(context.Text(offer.IsItem ? "X005TA0586" : "X005TA0587"),
            ("PLAYER", from.Name), ("RACE", race), ("OFFER", thing), ("PRICE", offer.Price), ("VALUE", value)));
        ui.SetText("TXT_ITEM_NAME", thing);
        ui.SetImage("IMG_TRADED_ITEM", offer.IsItem
            ? ItemCells.IconFrame(offer.ThingId, context) : "IconSpel:" + offer.ThingId.ToUpperInvariant(), UiImageAlign.Fit);
        int race_type = book.Economy.Races.TryGetValue(from.RaceId, out RaceInfo? info) ? info.RaceType : 0;
        ui.SetImage("IMG_FACE2", LordFaces.Large(race_type, from.Face), UiImageAlign.Fit);
        ui.SetText("TXT_GOLD", $"{Gold}");
    }

    /// <summary>The recipient's money, re-read as it moves.</summary>
    private long Gold => context.Map.Players.TryGetValue(offer.To, out MapPlayer? player) ? player.Bank.Gold : 0;

    public bool Allows(string element, UiScreenState ui) => element switch
    {
        "BTN_ACCEPT" or "BTN_CANCEL" => false,
        _ => true,
    };

    public void Handle(UiEvent e, UiScreenState ui)
    {
        if (e is not UiClicked c)
        {
            return;
        }
        switch (c.Element)
        {
            case "BTN_CANCEL":
                Answer(false);
                break;

            case "BTN_ACCEPT":
                // Gold is read again at the click, so money spent since the screen opened counts.
                // A short purse ends as a refusal with a message rather than a plain cancel.
                if (Gold < offer.Price)
                {
                    _requests.Add(new UiClose());
                    _requests.Add(new UiTell(context.Text("X005TA0609")));
                    Answered = false;
                    answer(false);
                    break;
                }
                Answer(true);
                break;
        }
    }

    private void Answer(bool yes)
    {
        Answered = yes;
        _requests.Add(new UiClose());
        answer(yes);
    }
}
