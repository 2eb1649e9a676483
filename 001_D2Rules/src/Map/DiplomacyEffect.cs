/*
 * Immutable effect data naming two players, an integer relation and an enable flag.
 */
namespace D2.Rules.Map;

/// <summary>
/// Every instance passes the fixed base code 12 and key L_DIPLOMACY.
/// </summary>
public sealed record DiplomacyEffect(string Player1, string Player2, int Relation, bool Enable)
    : EventEffect(12, "L_DIPLOMACY");
