using D2.Rules.Map;
namespace D2.Data.Ui.Windows;

/// <summary>
/// A <see cref="Bank"/> read back as the words the screens print: one part per resource, joined
/// into one phrase.
/// </summary>
public static class PriceText
{
    /// <summary>
    /// The phrase resource by resource; zeros left out, and "0" when there is nothing to pay.
    /// </summary>
    public static string Words(Func<string, string> text, Bank price)
    {
        ArgumentNullException.ThrowIfNull(text);
        var parts = new List<string>();
        // Only positive quantities are printed, so negative ones are left out too.
        void part(long qty, string id)
        {
            if (qty > 0) parts.Add(UiTemplate.Fill(text(id), ("QTY", qty)));
        }
        part(price.Gold, "X005TA0055");
        part(price.Runic, "X005TA0056");
        part(price.Death, "X005TA0057");
        part(price.Life, "X005TA0058");
        part(price.Infernal, "X005TA0059");
        part(price.Grove, "X160TA0001");
        // A price with no positive part reads "0", never an empty string.
        return parts.Count == 0 ? "0" : string.Join(", ", parts);
    }
}
