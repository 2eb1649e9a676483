/*
 * Immutable record holding a stack's owner and name, its killer, and a turn number.
 */
namespace D2.Rules.Map;

public sealed record TombEntry(string StackOwner, string Killer, int Turn, string StackName);
