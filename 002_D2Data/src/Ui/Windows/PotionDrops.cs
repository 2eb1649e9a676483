/*
 * Uses an item from a window. Items that WandScrollDrops handles go to its Cast, and items that
 * are not potions return a refusal string. Everything else goes to the session. Success is
 * announced, and a known refusal queues a message to the player.
 */
using D2.Data.Play;
using D2.Rules.Map;
using D2.Rules.Magic;

namespace D2.Data.Ui.Windows;

public static class PotionDrops
{
    public static string? Drink(WindowContext c, UiRequests requests, string holderId, string itemId, string? unitId)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(requests);
        var worn = c.Session.ItemOf(itemId);
        if (worn is not null && WandScrollDrops.Handles(worn)) return WandScrollDrops.Cast(c, requests, holderId, itemId, unitId);
        var drunk = c.Session.ItemOf(itemId);
        if (drunk is not { IsPotion: true }) return "не зелье";
        // Null means the potion was drunk. Any other value is the refusal reason, which
        // RefusalText parses as a PotionResult name.
        string? refusal = c.Session.DrinkPotion(holderId, itemId, unitId);
        if (refusal is null) c.Announce(TurnSightKind.PotionDrunk, drunk.Id);
        else if (RefusalText(refusal) is { } text) requests.Add(new UiTell(c.Text(text)));
        return refusal;
    }

    /// <summary>
    /// Only two results map to texts. Unparsed or other results give null, so nothing is shown,
    /// although Drink still returns the refusal.
    /// </summary>
    public static string? RefusalText(string refusal) =>
        Enum.TryParse<PotionResult>(refusal, out var result)
            ? result switch
            {
                PotionResult.AlreadyApplied => "X005TA0596",
                PotionResult.AlreadyAtFullHp => "X005TA0594",
                _ => null
            }
            : null;
}
