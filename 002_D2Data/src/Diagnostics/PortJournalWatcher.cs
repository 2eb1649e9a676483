using D2.Data.Play;
using D2.Rules.Battle;
using D2.Rules.Map;

namespace D2.Data.Diagnostics;

/// <summary>
/// Writes what a play-through does into the port journal: whose turn begins (<c>turn</c>, with
/// <c>human</c>), the computer's turns bracketed by <c>ai_turn</c> begin/end (<c>cause</c> "ai", as
/// <see cref="AvJournal.TurnMarks"/> reads them), stack moves, battles, sights, offers and fired events.
/// As the session's <see cref="IAiTrace"/> it also writes each computer pick and step when
/// <paramref name="decisions"/> is set; the per-turn summary is written either way.
/// It never steers the game: <see cref="Battle"/> returns null, keeping the automatic play.
/// </summary>
public sealed class PortJournalWatcher(PortJournal journal, GameSession session, bool decisions) : ITurnObserver, IAiTrace
{
    private readonly PortJournal _journal = journal ?? throw new ArgumentNullException(nameof(journal));
    private readonly GameSession _session = session ?? throw new ArgumentNullException(nameof(session));

    private int Day => _session.Map.Turn;

    /// <summary>The watcher joined the session while <paramref name="human"/> (if any) has the turn.</summary>
    public void Attached(string? human)
        => _journal.Write("attached", new Dictionary<string, object?>
        {
            ["human"] = human, ["day"] = Day,
        });

    /// <summary>Only computer players get this call, so it opens an AI turn.</summary>
    public void PlayerTurn(string playerId)
    {
        _journal.Write("turn", new Dictionary<string, object?> { ["player"] = playerId, ["day"] = Day, ["human"] = false });
        _journal.Write("ai_turn", new Dictionary<string, object?>
        {
            ["phase"] = "begin", ["cause"] = "ai", ["player"] = playerId, ["day"] = Day,
        });
    }

    public void HumanTurn(string playerId)
        => _journal.Write("turn", new Dictionary<string, object?> { ["player"] = playerId, ["day"] = Day, ["human"] = true });

    public void StackMoving(StackMove move)
        => _journal.Write("stack_move", new Dictionary<string, object?>
        {
            ["stack"] = move.StackId, ["owner"] = move.Owner, ["cells"] = move.Cells.Count,
            ["from"] = move.Cells.Count > 0 ? new[] { move.Cells[0].X, move.Cells[0].Y } : null,
            ["to"] = move.Cells.Count > 0 ? new[] { move.Cells[^1].X, move.Cells[^1].Y } : null,
            ["attack"] = move.Attack,
        });

    public IReadOnlyList<TurnRecord>? Battle(BattleState state)
    {
        _journal.Write("ai_battle", new Dictionary<string, object?>
        {
            ["attacker"] = state.AttackerGroup, ["defender"] = state.DefenderGroup, ["round"] = state.Round, ["day"] = Day,
        });
        return null;
    }

    public void Happened(TurnSight sight)
        => _journal.Write("sight", new Dictionary<string, object?>
        {
            ["kind"] = sight.Kind.ToString(), ["player"] = sight.PlayerId, ["x"] = sight.X, ["y"] = sight.Y,
            ["id"] = sight.Id, ["day"] = Day,
        });

    public void Offered(AllianceOffer offer)
        => _journal.Write("offer", new Dictionary<string, object?>
        {
            ["from"] = offer.From, ["to"] = offer.To, ["day"] = offer.Day, ["exchange"] = offer.Exchange,
        });

    public void BattleEnded(BattleOutcome outcome)
        => _journal.Write("battle_end", new Dictionary<string, object?>
        {
            ["attacker"] = outcome.Attacker, ["attacker_owner"] = outcome.AttackerOwner,
            ["defender"] = outcome.Defender, ["defender_owner"] = outcome.DefenderOwner,
            ["winner"] = outcome.Winner, ["rounds"] = outcome.Rounds,
            ["attackers_fallen"] = outcome.AttackersFallen, ["defenders_fallen"] = outcome.DefendersFallen,
            ["attackers_xp"] = outcome.AttackersXp, ["defenders_xp"] = outcome.DefendersXp, ["day"] = outcome.Day,
        });

    public void EventFired(EventFiring firing)
        => _journal.Write("event_fired", new Dictionary<string, object?>
        {
            ["event"] = firing.Event.Id, ["player"] = firing.PlayerId, ["by"] = firing.TriggererId, ["day"] = Day,
        });

    public void Picked(string playerId, int day, AiTacticOption action, double score, int candidates)
    {
        if (!decisions) return;
        _journal.Write("ai_pick", new Dictionary<string, object?>
        {
            ["player"] = playerId, ["day"] = day, ["type"] = action.Type.ToString(), ["stack"] = action.Stack,
            ["target"] = action.Target, ["x"] = action.X, ["y"] = action.Y, ["score"] = score,
            ["candidates"] = candidates,
        });
    }

    public void Stepped(string playerId, int day, AiExecuted step, int number)
    {
        if (!decisions) return;
        _journal.Write("ai_step", new Dictionary<string, object?>
        {
            ["player"] = playerId, ["day"] = day, ["n"] = number, ["pass"] = step.Pass,
            ["type"] = step.Action.Type.ToString(), ["id"] = step.Action.Id, ["target"] = step.Action.Target,
            ["ok"] = step.Ok,
        });
    }

    /// <summary>Closes the AI turn <see cref="PlayerTurn"/> opened.</summary>
    public void TurnEnded(string playerId, int day, long ms, int steps, int picks)
        => _journal.Write("ai_turn", new Dictionary<string, object?>
        {
            ["phase"] = "end", ["cause"] = "ai", ["player"] = playerId, ["day"] = day,
            ["ms"] = ms, ["steps"] = steps, ["picks"] = picks,
        });
}
