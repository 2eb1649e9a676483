using System;
using System.Collections.Generic;
using System.Globalization;

namespace D2.Data.Corpus;

/// <summary>DbgMonRngSeed (6/9). One per FUN_6fc20bb0 call (ipd.19): the
/// 64-bit D2GS RNG seed refresh, with its callsite-derived cause and the
/// full 500-byte permutation the call wrote (ivSeed[0..249], the bytes
/// FindRandom indexes — volatile re-derivation at 0x6fc4c120; the IIR
/// entropy region 0x6fc919f0, code-bss written once from E0 above, and
/// every per-call persistent field attempted but unreable — ipd.19). Wide
/// carries the full 64-bit Random() value. On the
/// blob's never-materialised state the corpus<->D2 rendezvous contract is
/// void (ground rule 5).</summary>
public sealed record RngSeedEvent(
    long Seq, long Tid,
    long T, long N, long Arg, long IndexBefore, long IndexAfter,
    string Via, string Cause, string RetAddr, long Wide,
    IReadOnlyList<ushort> Table) : CorpusEvent(Seq, Tid)
{
    /// <summary>ivSeed[0..249] length — the permutation's fixed size.</summary>
    public const int TableSize = 250;

    /// <summary>Parses the 1000-hex table; null on malformed input.</summary>
    public static IReadOnlyList<ushort> ParseTable(string hex)
    {
        // Exactly four hex digits per entry, so only 1000 characters (250 × 4) are accepted;
        // shorter or longer text yields null.
        if (hex.Length != TableSize * 4) return null;
        var t = new ushort[TableSize];
        // Entry i reads characters i*4 to i*4+3, e.g. entry 2 from 8..11; "00FF" gives 255. One
        // bad slot discards the whole table, never a partial one.
        for (int i = 0; i < TableSize; i++)
            if (!ushort.TryParse(hex.AsSpan(i * 4, 4),
                NumberStyles.AllowHexSpecifier, null, out t[i])) return null;
        return t;
    }
}
