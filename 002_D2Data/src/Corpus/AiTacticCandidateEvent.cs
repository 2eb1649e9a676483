namespace D2.Data.Corpus;

/// <summary>One AI tactic candidate after append / score / insert-sort, joined to RNG via T.</summary>
public sealed record AiTacticCandidateEvent(
    long Seq, long Tid,
    long T,        // [AI-TAC#1] d2-ai-probe clock() ms at the candidate site
    string Player, // [AI-TAC#2] js:5263 "AI:"
    AiTacticAction Action,        // [AI-TAC#3] js:5212 named enum
    double? ScoreIn,  // [AI-TAC#4] raw doubleword 0x006fded4 before mid-block clobber; nullable until capture proven
    long? Idx,        // [AI-TAC#5] js:5263 "idx" insert-sort final index; nullable for pre-title
    bool? Inserted,   // [AI-TAC#6] js:5263 "ok"; nullable for pre-title-pipe branches
    double? Score,    // [AI-TAC#7] js:5263 "score" doubleword 0x006fded4 final post-pipeline; nullable
    string RetAddr) : CorpusEvent(Seq, Tid);  // [AI-TAC#8] a0 of js:5263 (calling PC)
