/*
 * Decides whether a wand or scroll held by one holder may be dropped onto a unit, and acts on that
 * drop. Gate returns a numeric code. Frame turns the code into drop highlighting. Cast shows the
 * matching message, then either starts the cast through WandScrollLogic.Begin or returns a refusal
 * text.
 */
using D2.Rules.Magic;
using D2.Rules.Map;

namespace D2.Data.Ui.Windows;

public static class WandScrollDrops
{
    public static bool Handles(Item item) => item?.Category is ItemCategory.Wand or ItemCategory.Scroll;

    /// <summary>
    /// Returns 1 when the holder lacks the item or the unit has no stack it leads. Returns 8 when
    /// the item is not a wand or scroll. Otherwise the code depends on the leader's health and
    /// whether it knows magic.
    /// </summary>
    public static int Gate(WindowContext c, string holderId, string itemId, string unitId)
    {
        ArgumentNullException.ThrowIfNull(c);
        if (!c.Session.Holds(holderId, itemId)) return 1;
        var item = c.Session.ItemOf(itemId);
        if (item is null || !Handles(item)) return 8;
        if (!c.Map.Units.TryGetValue(unitId, out var unit) || StackOf(c, unitId) is not { } stack) return 1;
        var wand = item.Category == ItemCategory.Wand;
        var knows = c.Session.LeaderAbilitiesOf(stack).Contains(UnitAbility.Magic);
        // A dead unit gives 13 for a wand or 12 for a scroll if it knows magic, and 16 if it does
        // not. A living unit that knows magic gives 0, and one that does not gives 15 for a wand
        // or 14 for a scroll.
        return unit.Hp <= 0 ? knows ? wand ? 13 : 12 : 16 : knows ? 0 : wand ? 15 : 14;
    }

    public static DropFrame Frame(WindowContext c, string holderId, string itemId, string unitId) =>
        Gate(c, holderId, itemId, unitId) switch { >= 12 and <= 16 => DropFrame.Invalid, 0 => DropFrame.Valid, _ => DropFrame.None };

    public static string? Cast(WindowContext c, UiRequests requests, string holderId, string itemId, string unitId)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(requests);
        var code = Gate(c, holderId, itemId, unitId);
        var key = code switch
        {
            13 => "X005TA0644",
            12 => "X005TA0645",
            15 => "X005TA0591",
            14 => "X005TA0592",
            16 => "X005TA0858",
            _ => null,
        };
        if (key is not null) requests.Add(new UiTell(c.Text(key)));
        // Any nonzero code is returned in hex inside the refusal text, so code 13 appears as "D".
        return code == 0 ? WandScrollLogic.Begin(c, requests, StackOf(c, unitId)!.Id, itemId) : $"посох или свиток не принят (код {code:X})";
    }

    /// <summary>
    /// Takes the first stack whose leader id matches the unit, ignoring case.
    /// </summary>
    private static MapStack? StackOf(WindowContext c, string unitId) =>
        c.Map.Stacks.Values.FirstOrDefault(s => s.LeaderId.Equals(unitId, StringComparison.OrdinalIgnoreCase));
}
