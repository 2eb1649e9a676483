namespace D2.Data.Corpus;

// ai_unit_pick — the unit-selecting pick alternatives.

/// <summary>A unit-selecting AI pick alternative. The id is a string (open vocabulary).</summary>
public sealed record AiUnitPickEvent(
    long Seq, long Tid, long T, string Player, long Pass, string Id, string Filter, string FilterVft,
    long? ListLen, string Result, long RngStdBefore, long RngStdAfter, string RetAddr, long SeqEnd) : CorpusEvent(Seq, Tid);

/// <summary>A buildable pick alternative.</summary>
public sealed record AiBuildPickEvent(
    long Seq, long Tid, long T, string Player, long Pass, string Strategy, string Id,
    string Result, long? Status, string RetAddr) : CorpusEvent(Seq, Tid);
