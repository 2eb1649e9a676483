/*
 * Immutable value record for one entry in an XpGroupEvent's Units list.
 */
namespace D2.Data.Corpus;

public sealed record XpGroupUnit(string Id, long Acc, long Applied);
