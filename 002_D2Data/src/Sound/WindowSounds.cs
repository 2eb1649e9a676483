/*
 * Maps window names and turn events to sound names. Open and Close pick a sound by which fixed,
 * case-insensitive screen set holds the name. OfSight, OfAction and OfPotion turn a TurnSight into
 * a sound, and consult the GameBook for potion categories and to tell spells from items. Every
 * method returns null when nothing fits.
 */
using D2.Data.Play;
using D2.Rules.Magic;

namespace D2.Data.Sound;

/// <summary>Звуки окон из архива Midgard: открытие, закрытие, клики и события хода.</summary>
public static class WindowSounds
{
    public const string Archive = "Midgard";

    /// <summary>Что играет, когда окно открылось.</summary>
    public static string? Open(string screen) =>
        Interfaces.Contains(screen) ? "OPENINTR"
        : Books.Contains(screen) ? "OPENBOOK"
        : Sites.Contains(screen) ? "ENTRSITE"
        : Popups.Contains(screen) ? "BKPOPUP"
        : screen.Equals("DLG_BEGIN_TURN", StringComparison.OrdinalIgnoreCase) ? "BOTREPRT"
        : screen.Equals("DLG_CHAT_AI", StringComparison.OrdinalIgnoreCase) ? "AICHAT"
        : null;

    /// <summary>Закрытие - только у Interfaces и Books.</summary>
    public static string? Close(string screen) =>
        Interfaces.Contains(screen) ? "CLOSINTR"
        : Books.Contains(screen) ? "CLOSBOOK"
        : null;

    /// <summary>
    /// The sets are tested in the order Interfaces, Books, Sites, Popups, so a screen listed in two
    /// sets would get the first set's sound. Only Interfaces and Books also have a closing sound.
    /// </summary>
    private static readonly HashSet<string> Interfaces = new(StringComparer.OrdinalIgnoreCase)
    {
        "DLG_DIPLOMACY", "DLG_EXCHANGE", "DLG_MANAGE_STACK", "DLG_PICKUP_DROP",
        "DLG_BUILD_STRUCTURE", "DLG_CITY_STACK", "DLG_TRADE_ITEM",
        "DLG_LOAD_GAME", "DLG_SAVE_GAME", "DLG_OPTIONS", "DLG_CARRY_ITEM_LEADER",
    };

    private static readonly HashSet<string> Sites = new(StringComparer.OrdinalIgnoreCase)
    {
        "DLG_MERCHANT", "DLG_MAGE", "DLG_MERCENARIES",
    };

    private static readonly HashSet<string> Popups = new(StringComparer.OrdinalIgnoreCase)
    {
        "DLG_STEAL_ITEM", "DLG_STEAL_SPELL", "DLG_UPGRADE_LEADER",
        "DLG_HIRE_LEADER_2", "DLG_GETINFO_BOX", "DLG_OFFER",
        "DLG_GIVE_RESOURCE", "DLG_GIVE_ITEM_SPELL",
    };

    private static readonly HashSet<string> Books = new(StringComparer.OrdinalIgnoreCase)
    {
        "DLG_CAST_SPELL", "DLG_RESEARCH_SPELL", "DLG_WAND_SCROLL",
    };

    /// <summary>
    /// Only the first handover plays TAKEBAG; later ones are silent.
    /// </summary>
    public static string? OfGiven(bool first) => first ? "TAKEBAG" : null;


    /// <summary>
    /// Healed and Revived share PHEAL and PREVIVE with the heal and revive potions in OfPotion, and
    /// Capture shares OCCUPY with LandSpread.
    /// </summary>
    public static string? OfAction(TurnSightKind kind) => kind switch
    {
        TurnSightKind.Built => "BUILDING",
        TurnSightKind.Bought => "BUYITEM",
        TurnSightKind.Healed => "PHEAL",
        TurnSightKind.Revived => "PREVIVE",
        TurnSightKind.Researched => "SPELLDIS",
        TurnSightKind.GoldGiven => "GIVEGOLD",
        TurnSightKind.Capture => "OCCUPY",
        _ => null,
    };

    public static string? OfSight(TurnSight sight, GameBook? book)
    {
        ArgumentNullException.ThrowIfNull(sight);

        // PotionDrunk needs a book whose Items hold the id; without either it is silent. Traded
        // and TradeRefused pick the spell sound only when the id is a key of book.Spells, so with
        // no book they fall to the item sound. Capture plays OCCUPY through OfAction only when
        // Occupy is set.
        return sight.Kind switch
        {
            TurnSightKind.PotionDrunk => book?.Items.TryGetValue(sight.Id, out var itm) == true ? OfPotion(itm.Category) : null,
            TurnSightKind.AllianceMade => "ALLIANCE",
            TurnSightKind.AllianceRefused => "REFALLIA",
            TurnSightKind.AllianceBroken => "BRKALLIA",
            TurnSightKind.Traded => IsSpell(sight.Id, book) ? "TRADSPEL" : "TRADITEM",
            TurnSightKind.TradeRefused => IsSpell(sight.Id, book) ? "REFTRSPE" : "REFTRITM",
            TurnSightKind.ThiefResult => "BKPOPUP",
            TurnSightKind.CityGrown => "CITYGROW",
            TurnSightKind.LandSpread => "OCCUPY",
            TurnSightKind.Looted => "LOOTRUIN",
            TurnSightKind.NobleAction => "SNOBLE",
            TurnSightKind.Capture when !sight.Occupy => null,
            _ => OfAction(sight.Kind),
        };
    }

    /// <summary>
    /// Categories other than the four potion kinds give no sound.
    /// </summary>
    public static string? OfPotion(ItemCategory category) => category switch
    {
        ItemCategory.PotionBoost => "PBOOST",
        ItemCategory.PotionHeal => "PHEAL",
        ItemCategory.PotionRevive => "PREVIVE",
        ItemCategory.PotionPermanent => "USEITEM",
        _ => null,
    };

    private static bool IsSpell(string? id, GameBook? book) => book?.Spells.ContainsKey(id!) ?? false;

    /// <summary>
    /// Of the kinds OfSight gives sounds for, ThiefResult, CityGrown, LandSpread and Looted are
    /// left out here.
    /// </summary>
    public static bool IsWindowAction(TurnSightKind kind) =>
        kind is
            TurnSightKind.Built or TurnSightKind.Bought or TurnSightKind.Healed or
            TurnSightKind.Revived or TurnSightKind.Researched or TurnSightKind.GoldGiven or
            TurnSightKind.Capture or TurnSightKind.PotionDrunk or TurnSightKind.AllianceMade or
            TurnSightKind.AllianceRefused or TurnSightKind.AllianceBroken or TurnSightKind.Traded or
            TurnSightKind.TradeRefused or TurnSightKind.NobleAction;

    /// <summary>
    /// A sound plays only for the BTN_FACE element on DLG_CHOOSE_LORD, and both are compared
    /// case-insensitively. A null element gives null.
    /// </summary>
    public static string? OfClick(string screen, string? element) =>
        screen.Equals("DLG_CHOOSE_LORD", StringComparison.OrdinalIgnoreCase)
        && element?.Equals("BTN_FACE", StringComparison.OrdinalIgnoreCase) == true
            ? "CHNGFACE"
            : null;

}
