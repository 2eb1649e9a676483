namespace D2.Data.Play;

using D2.Rules.Battle;
using D2.Rules.Map;

/// <summary>One thing the world did, as a watcher should see it.</summary>
/// <param name="Id">who it was about — a city, a known stack; "" when it wasn't one stack.</param>
/// <param name="X">where it was about — a city's or scout's cell; -1,-1 when it wasn't one place.</param>
/// <param name="Tomb">the subject is a tomb — a raided ruin, not every spent search.</param>
public sealed record TurnSight(TurnSightKind Kind, string PlayerId, int X,
                               int Y, string Id, bool Tomb = false)
{
    /// <summary>The cells the sight is about.</summary>
    public IReadOnlyList<(int X, int Y)> Cells { get; init; } = [];

    /// <summary>Groups of cells, one list per group.</summary>
    public IReadOnlyList<IReadOnlyList<(int X, int Y)>> Groups { get; init; } = [];

    /// <summary>Search's artifacts — what the ruin handed over.</summary>
    public IReadOnlyList<string> Ids { get; init; } = [];

    public bool Library { get; init; }

    public Bank Bank { get; init; } = Bank.Zero;

    /// <summary>
    /// Defaults to true, so a sight that must not occupy has to set it false.
    /// </summary>
    public bool Occupy { get; init; } = true;

    /// <summary>Text an event said — the same for every watcher who saw it.</summary>
    public string Text { get; init; } = "";
}

/// <summary>A stack changed cells — <paramref name="StackId"/> the stack, <paramref name="Owner"/>
/// whose it is, <paramref name="Cells"/> the whole run, <paramref name="Attack"/> whether the run
/// ended in a fight.</summary>
public sealed record StackMove(string StackId, string Owner, IReadOnlyList<(int X, int Y)> Cells, bool Attack = false);

/// <summary>The main observer plus any number of watchers — every change is reported to each
/// of them, one blocking call per observer, in a fixed order.</summary>
public sealed class TurnWatchers(ITurnObserver? main,
                                 IReadOnlyList<ITurnObserver> watchers) : ITurnObserver
{
    /// <summary>
    /// Main first, then the watchers in list order; a null main is skipped. HumanTurn, BattleEnded,
    /// StackMoving and EventFired keep this same order.
    /// </summary>
    public void PlayerTurn(string playerId)
    {
        main?.PlayerTurn(playerId);
        foreach (var watcher in watchers) watcher.PlayerTurn(playerId);
    }

    public void StackMoving(StackMove move)
    {
        main?.StackMoving(move);
        foreach (var watcher in watchers) watcher.StackMoving(move);
    }

    /// <summary>Only the main observer's records are returned.</summary>
    public IReadOnlyList<TurnRecord>? Battle(BattleState state)
    {
        // Here the watchers go before the main. Their returned records are dropped, and only the
        // main's are returned. With no main the result is null, which keeps the automatic play.
        foreach (var watcher in watchers) watcher.Battle(state);
        return main?.Battle(state);
    }

    public void Happened(TurnSight sight)
    {
        // Watchers before the main, as in Offered and Battle, so the main's blocking call comes
        // last.
        foreach (var watcher in watchers) watcher.Happened(sight);
        main?.Happened(sight);
    }

    public void Offered(AllianceOffer offer)
    {
        foreach (var watcher in watchers) watcher.Offered(offer);
        main?.Offered(offer);
    }
    public void HumanTurn(string playerId)
    {
        main?.HumanTurn(playerId);
        foreach (var watcher in watchers) watcher.HumanTurn(playerId);
    }
    public void BattleEnded(BattleOutcome outcome)
    {
        main?.BattleEnded(outcome);
        foreach (var watcher in watchers) watcher.BattleEnded(outcome);
    }
    public void EventFired(EventFiring firing)
    {
        main?.EventFired(firing);
        foreach (var watcher in watchers) watcher.EventFired(firing);
    }
}
