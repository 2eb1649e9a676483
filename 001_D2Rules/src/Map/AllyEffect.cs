/*
 * Immutable effect data naming two players and a permanence flag.
 */
namespace D2.Rules.Map;

/// <summary>
/// Every instance passes the fixed base code 11 and key L_ALLY.
/// </summary>
public sealed record AllyEffect(string Player1, string Player2, bool Permanent) : EventEffect(11, "L_ALLY");
