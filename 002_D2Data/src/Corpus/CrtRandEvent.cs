namespace D2.Data.Corpus;

/// <summary>CRT-2 record decoded from d2-ai-probe tier-4 lines (INV-4).
/// Mirrors AiRngEvent but WITHOUT battle (INV-6) — crt_rand is NEVER battle-flagged.</summary>
public sealed record CrtRandEvent(
    long Seq, long Tid,
    long T,        // [CRT-RAND#1] d2-ai-probe clock() ms at the crt_rand call site
    long N,        // [CRT-RAND#2] UNUSED (0) — crt_rand has no caller-supplied n
    long R,        // [CRT-RAND#3] the returned 0..32767
    string RetAddr) : CorpusEvent(Seq, Tid);  // [CRT-RAND#4] call-site high-confidence return-addr hex (SG-4)
