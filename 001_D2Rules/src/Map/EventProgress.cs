namespace D2.Rules.Map;

/// <summary>
/// One persisted entry of the scenario event log: "player X saw event Y take effect".
/// </summary>
/// <param name="Seq">
/// The per-player monotonic counter: entry N means this player has actioned (or been denied) N
/// events.
/// </param>
public sealed record QuestLogEntry(string PlayerId, int Seq, int Turn, string EventId, int EffectNum);

/// <summary>
/// Everything of the event chain that lives on the <i>server</i>: the run-once flags for each
/// event, the scalar variables, and the log that produces them (<i>QUEST_DOC.md §7 Step 2, §4.5,
/// §9.2–9.3</i>).
///
/// This is what puts save and load on unequal terms: the game snapshot carries it (so a loaded game
/// keeps the flags and cannot loop), while scenario-*setup* events are decided fresh from whatever
/// progress the game starts with (a load reports none, so they re-fire on connect like a fresh
/// setup). The scenario event <i>set</i> is game config and is never serialised — it is re-read from
/// the same directory, exactly as the description files are.
///
/// Immutable, like everything else here: an effect returns a new value.
/// </summary>
public sealed record EventProgress(
    IReadOnlyList<string> Disabled,
    IReadOnlyDictionary<int, int> Variables,
    IReadOnlyList<QuestLogEntry> Log,
    string Objective = "")
{
    /// <summary>
    /// The clamp bounds for variables. Wide enough for scores and totals, narrow enough that a
    /// cheating client cannot park a variable at <c>long.MaxValue</c> and coast on it.
    /// </summary>
    public const int VariableMin = -99_999_999;
    public const int VariableMax = 999_999_999;

    /// <summary>No progress yet — nothing disabled, no variables, empty log.</summary>
    public static readonly EventProgress Empty = new([], new Dictionary<int, int>(), []);

    /// <summary>
    /// The starting progress for a scenario: events whose <i>initial state</i> is disabled begin
    /// disabled, and the scenario-declared initial variables are applied. Used when no save state
    /// exists; restored save state replaces the result wholesale.
    /// </summary>
    public static EventProgress From(ScenarioEventSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        var disabled = new List<string>();
        disabled.AddRange(set.Events.Where(e => !e.Enabled).Select(e => e.Id));
        // The variables are copied so later progress does not share the scenario set's dictionary.
        // Disabled ids keep the set's event order.
        return new EventProgress(disabled, new Dictionary<int, int>(set.Variables), []);
    }

    /// <summary>Whether the event should even be tested. Default is enabled (QUEST_DOC.md §7.7).</summary>
    public bool IsEnabled(string eventId)
        => !Disabled.Contains(eventId, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Enable or disable an event. Toggling to the current state is a no-op and returns this
    /// instance unchanged, so callers can rely on reference equality to detect "nothing changed".
    /// </summary>
    public EventProgress Enable(string eventId, bool enable)
    {
        // IsEnabled ignores case, so "EV1" and "ev1" count as the same event. Returning this
        // unchanged is what lets callers detect "nothing changed" by reference.
        if (enable == IsEnabled(eventId)) return this;
        return this with
        {
            Disabled = enable
                ? Disabled.Where(d => !d.Equals(eventId, StringComparison.OrdinalIgnoreCase)).ToArray()
                : [.. Disabled, eventId]
        };
    }

    /// <summary>
    /// Apply one variable effect. Never loaded variables → treated as 0. Int32 arithmetic, clamped
    /// to <see cref="VariableMin"/>..<see cref="VariableMax"/>; a division by zero leaves the
    /// variable unchanged (the effect still counts as fired by the caller).
    /// </summary>
    public EventProgress Modify(ModifyVariableEffect v)
    {
        ArgumentNullException.ThrowIfNull(v);
        // A variable with no entry reads as 0. For example, OpSub 5 on an unset variable stores
        // -5.
        var current = Variables.GetValueOrDefault(v.Variable);
        // Any Operation value other than the four arithmetic ones falls through to set.
        var next = v.Operation switch
        {
            ModifyVariableEffect.OpAdd => current + v.Operand,
            ModifyVariableEffect.OpSub => current - v.Operand,
            ModifyVariableEffect.OpMul => current * v.Operand,
            ModifyVariableEffect.OpDiv => v.Operand == 0 ? current : current / v.Operand,
            _ /* OpSet */ => v.Operand
        };

        // The copy keeps earlier EventProgress values unchanged, since each holds its own
        // dictionary.
        var variables = new Dictionary<int, int>(Variables);
        // The entry is written even when division by zero keeps the value. That turns an unset
        // variable into an explicit 0 key. The clamp applies to every result, so OpSet
        // 2_000_000_000 stores 999_999_999.
        variables[v.Variable] = Math.Clamp(next, VariableMin, VariableMax);
        return this with { Variables = variables };
    }

    /// <summary>
    /// Append this player's next log entry — authoritatively, at action time, by the server
    /// (QUEST_DOC.md §7.7.33). The seq is the per-player counter: one more than the player's
    /// current highest (so 1 for a player the log has not seen). This is the single place that
    /// counter advances.
    /// </summary>
    public EventProgress Logged(string playerId, int turn, string eventId, int effectNum)
    {
        // Seq is one past this player's highest seq, not the entry count, and player ids match
        // case-insensitively. Entries for "P1" with seq 1 and 2 give "p1" seq 3. A player with no
        // entries gets 1 through DefaultIfEmpty(0).
        var seq = Log
            .Where(l => l.PlayerId.Equals(playerId, StringComparison.OrdinalIgnoreCase))
            .Select(l => l.Seq).DefaultIfEmpty(0).Max() + 1;
        return this with
        {
            Log = [.. Log, new QuestLogEntry(playerId, seq, turn, eventId, effectNum)]
        };
    }
}

/// <summary>
/// One resolved firing, handed to the executor: which event, for which player, and who tripped it.
/// </summary>
public sealed record EventFiring(ScenarioEvent Event, string PlayerId, string TriggererId)
{
    /// <summary>
    /// Whether to disable the event after firing: only Normal-type events with OccurOnce
    /// (QUEST_DOC.md §7.4). Cut-Only / Once-Continue / Continue just stop being tested this turn,
    /// which is exactly what having no ability to disable them means.
    /// </summary>
    public bool DisablesItself => Event.OccurOnce;

    /// <summary>Whether this instance is cut-only — no messages, only incidental effects.</summary>
    public bool CutOnly { get; init; }
}

/// <summary>
/// The pure inputs event-condition evaluation and effect application need, assembled at the wiring
/// boundary so the rules stay storage-free.
///
/// <c>Diplomacy</c> serves both the war/peace predicate and the conquer/war/peace <i>actions</i> —
/// those run out of the same archive (QUEST_DOC.md §10.1, §7.4).
/// </summary>
public sealed record EventRules(
    IReadOnlyDictionary<string, RaceInfo> Races,
    DiplomacyRules Diplomacy)
{
    /// <summary>The races, looked up case-insensitively.</summary>
    public IReadOnlyDictionary<string, RaceInfo> Races { get; } =
        new Dictionary<string, RaceInfo>(Races, StringComparer.OrdinalIgnoreCase);
}
