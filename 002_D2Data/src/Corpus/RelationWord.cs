using System.Diagnostics.CodeAnalysis;

namespace D2.Data.Corpus;

/// <summary>
/// Decoded relation word: the current and previous values, the ally and eternal-war flags,
/// and the raw word.
/// </summary>
public sealed record RelationWord(long Cur, long Prev, bool Ally, bool EternalWar, long Raw);
