using D2.Data.Diagnostics;

namespace D2.Data.Corpus;

/// <summary>
/// Local id allocation. <c>type</c> is the class discriminator (RGTypes for
/// resources, ObjectType/ObjectClass for objects). A null <paramref name="Index"/>
/// means the reply failed (engine returns 0xFFFFFFFF).
/// </summary>
public sealed record IdAllocEvent(
    long Seq, long Tid, long T, string Player,
    long Type, string Id, long? Index,
    string RetAddr, IReadOnlyList<string> Callers) : CorpusEvent(Seq, Tid);

/// <summary>Hardware exception (access violation). Ground truth for crashes.</summary>
public sealed record AvProbeEvent(
    long Seq, long Tid, AvEvent Av) : CorpusEvent(Seq, Tid);

/// <summary>Generator's end-of-run guard summary.</summary>
public sealed record CoverageEvent(
    long Seq, long Tid, long T,
    long Armed, long Listed, long Skipped,
    string File) : CorpusEvent(Seq, Tid);
