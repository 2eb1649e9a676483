namespace D2.Data.Corpus;

/// <summary>
/// 对应 <c>gui-trace-v1.bin</c> 事件（record_gui.py：<c>_pack('>QQQBBB3xIIII')</c>）。
/// Kind: 1 raw WndProc 2 PeekMessage（含 msg）3 GetMessage 4 conf.init 5 GW/SETWND 6 88021ee5 live 7 moveResult 8 ItemActions。
/// <c>msg/vk/button</c> 仅 <c><see cref="Kind"/>=1</c> 携带（未携带的行实测为 0），<c>x/y</c> 同理；<c>sx/sy</c> 为尺寸，与 Kind 无关。
/// </summary>
public sealed record InputEvent(
    long Seq, long Tid, long T, string Kind, long Msg, long Vk, long Button, long X, long Y, long Sx, long Sy)
    : CorpusEvent(Seq, Tid);
