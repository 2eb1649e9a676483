/*
 * Names each kind of event a player can see during a turn, each member pinned to its own explicit
 * number.
 */
namespace D2.Data.Play;

/// <summary>What a player saw happen during a turn.</summary>
public enum TurnSightKind
{
    /// <summary>
    /// The values run from 0 to 37 with no gaps and no repeats. A new kind needs a number not
    /// already taken, or two kinds would compare equal.
    /// </summary>
    Capture = 0,
    Hire = 1,
    Spell = 2,
    Death = 3,
    Created = 4,
    OwnerChanged = 5,
    Built = 6,
    Bought = 7,
    Healed = 8,
    Revived = 9,
    Researched = 10,
    GoldGiven = 11,
    PotionDrunk = 12,
    AllianceMade = 13,
    AllianceRefused = 14,
    AllianceBroken = 15,
    Traded = 16,
    TradeRefused = 17,
    ThiefResult = 18,
    CityGrown = 19,
    LandSpread = 20,
    Looted = 21,
    BattleStarted = 22,
    NobleAction = 23,
    ItemsGiven = 24,
    SpellsGiven = 25,
    MountainsRemoved = 26,
    EventPopup = 27,
    SpyCaught = 28,
    SpyLost = 29,
    IllusionKilled = 30,
    ResourcesCaptured = 31,
    CaptureRefused = 32,
    AiChat = 33,
    Dismissed = 34,
    BagDropped = 35,
    Sold = 36,
    Trained = 37,
}
