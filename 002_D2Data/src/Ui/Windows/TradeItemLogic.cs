/*
 * Runs the window where the viewer offers one stored thing for sale. It lists the viewer's forts,
 * fills a card list from the chosen fort's store, and opens the price window for the target lord
 * when the trade button is clicked or a store row is confirmed. The chosen fort and item are kept
 * as indexes into lists rebuilt from the map on every read, so the store is refilled after a fort
 * change and on resume. Screen actions are queued and collected by the host through TakeRequest.
 */
namespace D2.Data.Ui.Windows;

using System;
using System.Collections.Generic;
using System.Linq;
using D2.Data.Menu;
using D2.Data.Play;
using D2.Rules.Map;

/// <summary>
/// Offering one thing from a fort: pick one of the viewer's forts, pick the thing from its
/// store, and put a price on it for the other lord.
/// </summary>
public sealed class TradeItemLogic(WindowContext context, string targetId, StackTexts texts) : IWindowLogic
{
    public const string Screen = "DLG_TRADE_ITEM";
    private const string Cities = "TLBOX_CITY_LISTING";
    private const string Store = "MLBOX_RINVENTORY";
    /// <summary>
    /// The row card is 314 by 90, and the text box starts after the 70-wide icon and a 10 gap, so
    /// it sits at x 80 and is 314 - 70 - 10 = 234 wide.
    /// </summary>
    private const int IconW = 70;
    private const int RowW = 314;
    private const int RowH = 90;

    private readonly UiRequests _requests = new();
    /// <summary>
    /// Indexes into Forts and into the chosen fort's Items. Items reads as empty while _fort is
    /// past the end, for example when the viewer holds no forts.
    /// </summary>
    private int _fort;
    private int _item;

    public UiRequest? TakeRequest() => _requests.Take();

    /// <summary>The viewer's own forts, villages included, the capital first.</summary>
    public IReadOnlyList<MapSite> Forts => [.. context.Map.Sites
        .Where(s => s.Kind is SiteKind.Capital or SiteKind.Village && s.Owner.Equals(context.Viewer, StringComparison.OrdinalIgnoreCase))
        .OrderBy(s => s.Kind is SiteKind.Capital ? 0 : 1).ThenBy(s => s.Id, StringComparer.Ordinal)];

    public IReadOnlyList<string> Items => _fort < Forts.Count ? Forts[_fort].Items : [];

    public string Summary => $"продажа крепость={(_fort < Forts.Count ? Forts[_fort].Id : "-")} склад={Items.Count} выбран={_item}";

    public bool Allows(string element, UiScreenState ui) => element switch
    {
        "BTN_TRADE" or "BTN_CLOSE" => false,
        _ => true,
    };

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        ui.SetText("TXT_TITLE", context.Text("X005TA0584"));
        // A fort with an empty name is listed by its id.
        ui.SetItems(Cities, [.. Forts.Select(f => f.Name.Length > 0 ? f.Name : f.Id)]);
        if (Forts.Count > 0)
        {
            ui.Select(Cities, _fort);
        }
        FillStore(ui);
    }

    public void Resume(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        FillStore(ui);
    }

    private void FillStore(UiScreenState ui)
    {
        IReadOnlyList<string> items = Items;
        ui.SetCards(Store, [.. items.Select(Row)]);
        // Keeps the selection inside the store: with 3 items a stale index of 5 becomes 2, and an
        // empty store gives 0.
        _item = Math.Clamp(_item, 0, Math.Max(0, items.Count - 1));
        if (items.Count > 0)
        {
            ui.Select(Store, _item);
        }
        ui.SetEnabled("BTN_TRADE", items.Count > 0);
    }

    private UiCard Row(string item)
    {
        // The map's type for this id is used when it has one; otherwise the id itself is the type.
        string type = context.Map.ItemTypes.TryGetValue(item, out string? t) ? t : item;
        string name = texts.Items.TryGetValue(type, out string? n) ? context.Text(n) : type;
        return new(
            ItemCells.IconFrame(type, context),
            new UiPoint(0, 2),
            "\\vC;\\fMedBold;" + name + "\\n\\fNormal;" + (texts.ItemDescs?.TryGetValue(type, out string? d) == true ? context.Text(d) : ""),
            new UiRect(IconW + 10, 0, RowW - IconW - 10, RowH));
    }

    public void Handle(UiEvent e, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        switch (e)
        {
            case UiListSelected s when s.Element == Cities:
                _fort = s.Index;
                // Another fort has another store, so the item selection starts again at the top.
                _item = 0;
                FillStore(ui);
                break;

            case UiListSelected s when s.Element == Store:
                _item = s.Index;
                break;

            case UiListConfirmed { Element: Store } d:
                _item = d.Index;
                Sell();
                break;

            case UiClicked { Element: "BTN_TRADE" }:
                Sell();
                break;

            case UiClicked { Element: "BTN_CLOSE" }:
                _requests.Add(new UiClose());
                break;
        }
    }

    private void Sell()
    {
        // This guard also keeps the fort index valid, because Items is non-empty only while _fort
        // is in range.
        if (_item >= Items.Count)
        {
            return;
        }
        MapSite fort = Forts[_fort];
        string thing = Items[_item];
        string type = context.Map.ItemTypes.TryGetValue(thing, out string? t) ? t : thing;
        GameBook book = context.Session.RequireBook();
        // A thing whose type the rule book lacks is not offered, and no message is shown.
        if (!book.Items.TryGetValue(type, out Rules.Magic.Item? item))
        {
            return;
        }
        // Talisman charges are looked up by the thing's own id, not by its type, and null is
        // passed when there is no entry.
        long value = Treasury.ItemValue(item, context.Map.TalismanCharges.TryGetValue(thing, out int charges) ? charges : null).Gold;
        string name = texts.Items.TryGetValue(type, out string? n) ? context.Text(n) : type;

        // The draft names the thing with its fort as the container and zero gold. The price window
        // sets the amount, starting from this value or 50 if the value is lower.
        _requests.Add(new UiOpen(TradePriceLogic.Screen, new TradePriceLogic(
            context, targetId, new AiTradeOffer(AiGiftKind.Item, thing, fort.Id, 0), ItemCells.IconFrame(type, context), name, value)));
    }
}
