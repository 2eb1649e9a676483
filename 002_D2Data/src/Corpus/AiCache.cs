using System.Collections.Generic;

namespace D2.Data.Corpus;

/// <summary>One cache nomination (decision.c:AiCacheNom). D is null for kind Place:
/// the would-place arm has no target yet when the record fires.</summary>
public sealed record AiCachePlace(string Id, string Class, double? D, AiPoint Pos, string Why);

/// <summary>One (map_id, stage, player) cache block (persistence.c slot fields).
/// Forts carry the d -> -1 phase-1-death marker as D == null; Picked/Excluded list
/// the fort ids the round chose or hard-rejected; PlaceSeq is the opening record's
/// cfg_seq within the block, zero = absent.</summary>
public sealed record AiFortCacheEvent(
    long Seq, long Tid, long T, string Player, string Stack,
    AiPoint Pos,
    IReadOnlyList<AiCacheFort> Forts,
    IReadOnlyList<string> Picked,
    IReadOnlyList<string> Excluded,
    long PlaceSeq) : CorpusEvent(Seq, Tid);

/// <summary>
/// One fort weighed in an AiFortCacheEvent block. Its Id is the value that block's Picked and
/// Excluded lists name, and a null D is the phase-1-death marker, not zero.
/// </summary>
public sealed record AiCacheFort(string Id, bool Filter, bool? Guard, string Owner, string Visitor,
    double? D, AiPoint Pos, string Why);
