using System.Diagnostics.CodeAnalysis;

namespace D2.Data.Corpus;

/// <summary>
/// One leader's ORDERED view of one pair: <c>Before</c> is <c>Race1</c>'s previous relation to
/// <c>Race2</c>, <c>After</c> is the current one.
/// </summary>
public sealed record RelationChange(long Race1, long Race2, long Before, long After);
