/*
 * Holds a mod's Id, Name and Dir as an immutable record with value equality.
 */
using D2.Data.Corpus;
using D2.Data.Diagnostics;
using D2.Rules.Rng;

namespace D2.Data.Content;

public sealed record ModInfo(string Id, string Name, string Dir);
