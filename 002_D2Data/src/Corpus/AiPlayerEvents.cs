using D2.Rules.Map;

namespace D2.Data.Corpus;

/// <summary>The per-player order stepper's id transition: one <c>tick_ai_player_orders</c> bid,
/// the fold it resolved to, and how it got there. Parses the <c>ai_order</c> record. Every
/// ordering outcome ends in the <c>Player.CurrentAIOrderID</c> store; <see cref="Via"/> names
/// the fold — perfect match / 50%-offset recurse / 10-wide scan / ceiling, with their tie /
/// heuristic / fallback dispositions — and <see cref="Cause"/> names the trigger (which timer, or
/// the built-player branch).
/// <para>
/// <see cref="RngBefore"/>/<see cref="RngAfter"/> bound the ai_order record's own calls: the
/// thunk's fallback pick (<c>func_rnd(5)</c>), the scan's re-roll, and the model-blend's two
/// <c>rnd()</c>s — a value read from one of those is in the pre-call state, so a divergence there
/// is pinned to the step that consumed it.
/// </para>
/// <para>
/// A nested pair (the 50% offset's target test, the ceiling's re-bid) carries <see cref="Ret"/> —
/// whether the bid was applied — and <see cref="SeqEnd"/>, the last descendant; otherwise
/// <c>Seq == SeqEnd</c>.
/// </para>
/// </summary>
public sealed record AiOrderEvent(
    long Seq, long Tid, long T, string Stack,
    long Order, string OrderName, string Target, bool Flag, bool Apply,
    long OrderBefore, long OrderAfter, long AiOrderBefore, long AiOrderAfter,
    string Via, string Cause,
    long RngBefore, long RngAfter, string RetAddr,
    bool Ret, long SeqEnd) : CorpusEvent(Seq, Tid);

/// <summary>
/// Parsed from the <c>ai_budget</c> record — the income + spell allocator. <c>func_ai_budget</c>
/// reads <c>Continent.AMap_MineralContrib</c> (the region-weighted sum <see cref="Budget"/> is
/// built from), writes <c>Player.AIBudgetByType[type]</c> (the same bank the tower drain
/// subtracts from), credits only the caller's spell bank, and burns one 400..1200 gold-die roll
/// iff Go_Easy(cp) or Turn &lt; 6 (on turn 0 only when Go_Aggressive(cp): boot multiplier
/// → difficulty multiplier → bonus) — so the die
/// and the <see cref="RngBefore"/>/<see cref="RngAfter"/> pair carry the gate's provenance, and
/// <see cref="T"/> localizes a mid-stream divergence to its turn. <c>Purse</c> and <c>Budget</c>
/// are bit-exact in every run the matcher proves exact —
/// what a divergence there means is known, never guessed: either set differs (a
/// <see cref="CorpusMissingEvent"/> one-sided) or only <c>Budget</c> does (an engine call the ref
/// made that the binary neither called nor lineage-covers); a definite-branch RNG gap bubbles
/// into a <c>NeedRng</c> rather than a false divergence; a gate mis-prediction is caught here
/// because the reference consumes only the rolls the gate allots.
/// </summary>
public sealed record AiBudgetEvent(
    long Seq, long Tid, long T,
    string Player, long Type, bool Flag,
    Bank Budget, Bank Purse, Bank SpellBank,
    long RngBefore, long RngAfter, string RetAddr) : CorpusEvent(Seq, Tid);
