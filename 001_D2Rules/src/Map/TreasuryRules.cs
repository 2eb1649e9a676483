/*
 * Immutable record bundling unit costs keyed by string, a rod price, and a string-to-integer lord
 * category table.
 */
namespace D2.Rules.Map;

public sealed record TreasuryRules(
    IReadOnlyDictionary<string, UnitCosts> Units,
    Bank RodCost,
    IReadOnlyDictionary<string, int> LordCategory);
