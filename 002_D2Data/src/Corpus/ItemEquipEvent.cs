namespace D2.Data.Corpus;

/// <summary>
/// 对应 corpus/schema.md §3.9 事件体（v3）：<c>+0x00 ts</c>、<c>+0x08 tid</c>、<c>+0x10 pad</c>、
/// <c>+0x18 dwParam</c>、<c>+0x20 pbElement</c>、<c>+0x28 pbStatList</c>、<c>+0x30 dwWhereSet</c>、
/// <c>+0x38 Kind</c>（0 A_CharInitBaseStats / 1 ASM_* tfsm / 2 Modify）、<c>+0x3C Equip-1B</c>、<c>+0x40 flags</c>、<c>+0x48 RetAddr</c>。
/// </summary>
/// <param name="Stack">+0x28 pbStatList 的 decode（§6.6）。</param>
/// <param name="Item">+0x00 pixUnitData −56 的笔名，经 UTF-16→ANSI。</param>
/// <param name="Slot">+0x30 dwWhereSet（BODY_*）。</param>
/// <param name="Apply">+0x40 bit0：A_12005d6b7 已分发。</param>
/// <param name="Ret">+0x40 bit1。</param>
public sealed record ItemEquipEvent(
    long Seq, long Tid, long T, bool Equip, string? Stack, string? Item, long Slot, bool Apply, bool Ret)
    : CorpusEvent(Seq, Tid);
