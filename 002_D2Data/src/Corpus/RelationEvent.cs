namespace D2.Data.Corpus;

/// <summary>
/// 对应 corpus/schema.md §3.8 事件体（v3）：<c>+0x00 t=2 ts</c>、<c>+0x08 tid</c>、<c>+0x10 pad</c>、
/// <c>+0x18 EnginePtrA</c>、<c>+0x20 EnginePtrB</c>、<c>+0x28 RaceA</c>、<c>+0x30 RaceB</c>、
/// <c>+0x38 Value</c>、<c>+0x40 flags bit0=Absolute bit1=ret</c>、<c>+0x48 RetAddr</c>、<c>+0x50 InterceptAddr（§10.2）</c>、<c>+0x58 CallSite</c>、
/// <c>+0x60 Cause-32B</c>（“SetRaceValue” / “DeltaRaceValue”）、<c>+0x80..+0x100</c> FCE + 受影响族字段对 [32B Field + 16B a + 16B b]。
/// </summary>
/// <param name="Value">+0x38：实际使用的写值（超限归零/反作用写成 0）。</param>
/// <param name="Absolute">+0x40 bit0：RelAbs 与否。</param>
/// <param name="Ret">+0x40 bit1：relation-ret 与否。</param>
/// <param name="Before">+0x80：记录的受影响族（FCE 族，对应 <see cref="CanonicalRecord"/>.FceGroup）写前。</param>
/// <param name="After">+0x100：记录的受影响族写后。</param>
/// <param name="Changed">+0x180/+0x1B0：实际改写的族。</param>
public sealed record RelationEvent(
    long Seq, long Tid, long T, string A, string B, long RaceA, long RaceB, long Value,
    bool Absolute, string RetAddr, string Cause, RelationWord Before, RelationWord After,
    IReadOnlyList<RelationChange> Changed, bool Ret)
    : CorpusEvent(Seq, Tid);
