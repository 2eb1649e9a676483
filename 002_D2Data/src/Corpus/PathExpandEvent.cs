/*
 * Immutable records describing one path-expand corpus event, with its expanded nodes and its
 * resulting path points.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace D2.Data.Corpus;

public sealed record PathExpandEvent(
    long Seq, long Tid, long T, string Player, string Stack, string Owner,
    AiPoint Target, AiPoint Resolved,
    long ForbidWater, long A5, long Mode, long A8, long A10, long N,
    bool Cut,
    IReadOnlyList<PathExpandNode> Nodes,
    IReadOnlyList<PathExpandPoint> Path,
    AiPoint End, AiPoint Reach, string RetAddr) : CorpusEvent(Seq, Tid);

/// <summary>
/// G and F are nullable, so a node may carry neither value.
/// </summary>
public sealed record PathExpandNode(long X, long Y, double? G, double? F);
public sealed record PathExpandPoint(long X, long Y, long Cost);
