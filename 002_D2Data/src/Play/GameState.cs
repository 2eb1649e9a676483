namespace D2.Data.Play;

using D2.Data.Map;
using D2.Data.Ui.Windows;
using D2.Rules.Map;

/// <summary>In-progress game: info + last looks plus per-player mutable state.</summary>
public sealed record GameState(GameInfo Info, MapLooks Looks) {
	/// <summary>
	/// Starts as an empty map, so a new state can be read without a null check; init-only, so
	/// changes need a with-copy.
	/// </summary>
	public IReadOnlyDictionary<string, AiMemory> Ai { get; init; }
		= new Dictionary<string, AiMemory>();
	/// <summary>
	/// Empty until filled; nothing in this record ties its entries to Ai.
	/// </summary>
	public IReadOnlyList<AiTacticRecord> Tactic { get; init; }
		= [];
	/// <summary>
	/// The only member here without an initializer, so it keeps the type's default unless set when
	/// the state is built.
	/// </summary>
	public RandomStreams Random { get; init; }
	/// <summary>Pending offers awaiting recipient's confirm/reject.</summary>
	public IReadOnlyList<AllianceOffer> Offers { get; init; } = [];
	/// <summary>Event record of the loaded scenario.</summary>
	public ScenarioEventSet Events { get; init; } = ScenarioEventSet.Empty;
	/// <summary>Running event-firing state. Initialised to fresh progress at game load.</summary>
	public EventProgress EventProgress { get; init; } = EventProgress.Empty;
	/// <summary>Accumulated event-driven messages awaiting attention.</summary>
	public IReadOnlyList<EventMessage> Messages { get; init; } = [];
	/// <summary>Whose turn controls are currently merged on screen.</summary>
	public string ActiveHuman { get; init; } = "";
	/// <summary>
	/// Income each player added during their most recent End Turn.
	/// Empty after a freshly loaded game.
	/// </summary>
	public IReadOnlyDictionary<string, Bank> TurnIncome { get; init; }
		= new Dictionary<string, Bank>();
	/// <summary>Per-human turn summary, cached after an end of turn and consumed
	/// once when that human becomes active. Empty for a freshly loaded game.</summary>
	public IReadOnlyDictionary<string, PendingSummary> Summaries { get; init; }
		= new Dictionary<string, PendingSummary>();
	/// <summary>Unit ids whose creation has already fired so it never repeats.</summary>
	public IReadOnlySet<string> GeneratedUnits { get; init; }
		= new HashSet<string>();
}

/// <summary>Captured turn summary - the vars the real game reads during
/// `start = "ScenarioInformationTurn"` for that human.</summary>
public sealed record PendingSummary(int Day, IReadOnlyList<TurnSummaryEntry> Entries);
