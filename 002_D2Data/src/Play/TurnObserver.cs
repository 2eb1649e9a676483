using D2.Rules.Battle;
using D2.Rules.Map;

namespace D2.Data.Play;

/// <summary>
/// The notifications the game raises toward whoever watches a play-through.
/// Nothing on the rules path waits on them.
/// </summary>
public interface ITurnObserver
{
    /// <summary>A player's turn begins.</summary>
    void PlayerTurn(string playerId);

    /// <summary>A computer stack walks a step.</summary>
    void StackMoving(StackMove move);

    /// <summary>Hear a computer battle fight out; null keeps the automatic play.</summary>
    IReadOnlyList<TurnRecord>? Battle(BattleState state);

    /// <summary>
    /// What a scout's own sight reads off another player's journey. An observer
    /// with no notion of sight may take nothing from it.
    /// </summary>
    void Happened(TurnSight sight) { }

    /// <summary>An offer from a computer player's alliance stance.</summary>
    void Offered(AllianceOffer offer) { }

    /// <summary>The human's own turn begins.</summary>
    void HumanTurn(string playerId) { }

    /// <summary>A battle just ended.</summary>
    void BattleEnded(BattleOutcome outcome) { }

    /// <summary>A computer AI fires a global event for a player.</summary>
    void EventFired(EventFiring firing) { }
}

/// <summary>
/// A battle left behind on the map: what the client's end-of-battle dialog
/// reports — the stacks and their owners, the winner, the rounds fought, the
/// fallen and experience on each side, and the day it was fought.
/// </summary>
public sealed record BattleOutcome(
    string Attacker, string AttackerOwner, string Defender, string DefenderOwner,
    string Winner,
    int Rounds, int AttackersFallen, int DefendersFallen,
    int AttackersXp, int DefendersXp, int Day)
{
    /// <summary>Whether the attacking stack won the field.</summary>
    public bool AttackerWon => Winner.Equals(Attacker, StringComparison.OrdinalIgnoreCase);

    /// <summary>The attacker's stack classes.</summary>
    public IReadOnlyList<string> AttackerClasses { get; init; } = Array.Empty<string>();

    /// <summary>The defender's stack classes.</summary>
    public IReadOnlyList<string> DefenderClasses { get; init; } = Array.Empty<string>();

    /// <summary>The names of the items a side used in the fight.</summary>
    public IReadOnlyList<string> ItemsUsed { get; init; } = Array.Empty<string>();
    /// <summary>Units on the attacking side that escaped alive by retreat.</summary>
    public int AttackersRetreated { get; init; }
    /// <summary>Units on the defending side that escaped alive by retreat.</summary>
    public int DefendersRetreated { get; init; }
    /// <summary>The units that retreated from the field.</summary>
    public IReadOnlyList<string> RetreatedUnits { get; init; } = Array.Empty<string>();
}
