namespace D2.Data.Corpus;

/// <summary>
/// A <c>game_ai_chat</c> event — one sampled from <c>sub_46E0E0</c>, the coordination chat service dispatched as the
/// monster AI's <c>aiFn==1</c> action via <c>sub_46CAE0</c>. <c>T</c> is <c>gdwCurrentTicks</c>; <c>From</c> is the
/// sender (<c>obj2/+0x8F</c>); <c>To</c> is the addressed target (<c>obj2/+0x86</c>) or <c>-1</c>;
/// <c>Category</c> is the switch operand (0..4, a coordination category) and <c>CategoryName</c> is its label per
/// <c>sub_4C0900</c>; <c>Roll</c> is the modulus (1 reflexive reply / 3 ordinary, <c>null</c> for the
/// bypass-gate categories 3 and 4 which emit the ring-0x1D event unconditionally); <c>RngBefore</c>/<c>RngAfter</c>
/// bracket the consumption; <c>Cause</c> is the <c>gi_chat_event</c> tag (<c>terminal</c> / <c>reply</c> /
/// <c>universal</c>); <c>RetAddr</c> is the dispatch return address; <c>Ret</c>
/// is whether it carries the dispatch-return tag.
/// </summary>
public sealed record AiChatEvent(long Seq, long Tid, long T, string From, string To, long Category,
	string CategoryName, long? Roll, long RngBefore, long RngAfter, string Cause, string RetAddr,
	bool Ret) : CorpusEvent(Seq, Tid);
