namespace D2.Data.Play;

// One replayable leader hire in the play journal. Fort and UnitType describe
// the hire; Apply carries its state change on a GameState.
public sealed record JournalLeaderHire(
    string Fort,
    string UnitType,
    Func<GameState, GameState> Apply);
