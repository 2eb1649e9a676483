using D2.Rules.Magic;
using D2.Rules.Map;
namespace D2.Data.Ui.Windows;

/// <summary>
/// DLG_R_C_ITEM: an item's card with its icon, name, description, casting cost where it has one
/// and, when asked for, its <see cref="Price"/>.
/// </summary>
public sealed class ItemCardLogic(Func<string, string> text, Item item, string nameTxt, string descTxt,
    int? talismanCharges = null, bool withPrice = false, string? icon = null,
    int lowerCostPercent = 0) : IWindowLogic
{
    /// <summary>The window.</summary>
    public const string Screen = "DLG_R_C_ITEM";

    /// <summary>The charges a talisman is priced at when none are given.</summary>
    const int TypeCharges = 5;
    readonly UiRequests _requests = new();

    /// <summary>
    /// The asking price, or null when the card shows none: a talisman costs its gold per charge,
    /// and the whole is discounted by <paramref name="lowerCostPercent"/>.
    /// </summary>
    public Bank? Price => withPrice
        ? SiteTrade.Discounted(item.Category == ItemCategory.Talisman
            ? item.Value with { Gold = item.Value.Gold * (talismanCharges ?? TypeCharges) }
            : item.Value, lowerCostPercent)
        : null;

    public UiRequest? TakeRequest() => _requests.Take();
    public string Summary => $"предмет={item.Id}";

    /// <summary>
    /// Shows the icon, composes TXT_SPELL_INFO off the name, description and casting cost, and
    /// TXT_PRICE off <see cref="Price"/>.
    /// </summary>
    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        ui.SetImage("IMG_SPELL_ICON", icon ?? "IconItem:" + item.Id.ToUpperInvariant(),
            UiImageAlign.Fit);
        // Only wands show a casting cost. For every other item CASTCOST is filled with an empty
        // string.
        var castCost = item.Category == ItemCategory.Wand
            ? UiTemplate.Fill(text("X005TA0661"), ("CASTCOST", PriceText.Words(text, item.CastingCost)))
            : "";
        ui.SetText("TXT_SPELL_INFO", UiTemplate.Fill(text("X005TA0660"),
            ("NAME", text(nameTxt)), ("DESC", text(descTxt)), ("CASTCOST", castCost), ("ITEMCAT", "")));
        // Price is recomputed on every read. An example: a talisman worth 100 gold with no charges
        // given prices at 100 × 5 = 500 before the discount.
        ui.SetText("TXT_PRICE", Price is { } price
            ? UiTemplate.Fill(text("X005TA0529"), ("PRICE", PriceText.Words(text, price))) : "");
    }

    /// <summary>Events are ignored; a release of either button closes the card.</summary>
    public void Handle(UiEvent e, UiScreenState ui)
    {
    }

    public void RightRelease(int x, int y, UiScreenState ui) => Close();
    public void Release(int x, int y, UiScreenState ui) => Close();

    /// <summary>Asks to close, once.</summary>
    void Close()
    {
        // While a close is still waiting to be taken, a second release adds nothing. Once it is
        // taken, a later release may queue another.
        if (_requests.Count == 0) _requests.Add(new UiClose());
    }
}
