/*
 * Immutable, value-compared snapshot of one fort's fields. ProtectB is optional and defaults to
 * null, so callers may leave it out when constructing by position.
 */
using System;
using System.Collections.Generic;

namespace D2.Data.Corpus
{
    public sealed record FortState(string Id, string Owner, long Size, string Subrace, string Stack, long Tier, long Capacity, long GrowthT, long RiotT, long Regen, string ProtectB = default) : System.IEquatable<FortState>;
}
