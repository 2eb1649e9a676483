using System.Collections.Immutable;

namespace D2.Rules.Map;

/// <summary>
/// One turn's battlefield state: the bank, where every stack is and its health,
/// how much experience each unit carries, which squads they form, the fog, and
/// — optionally — which unit type each stack holds.
///
/// <see cref="UnitType"/> is the one field a checkpoint may omit; it defaults
/// to null.
/// </summary>
public sealed record MapCheckpoint(
    int Turn,
    Bank Bank,
    IReadOnlyDictionary<string, (int X, int Y, int Hp)> Stacks,
    IReadOnlyDictionary<string, int> UnitXp,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Squads,
    bool[,] Fog,
    IReadOnlyDictionary<string, string>? UnitType = null);

/// <summary>
/// A quantity the simulation does not know on a given turn, left blank on
/// purpose, with the reason it was left open.
/// </summary>
public sealed record SimNote(int Turn, string Quantity, string Reason);

/// <summary>
/// Everything a spend-and-scout simulation reads that a checkpoint does not
/// carry: the player, the economy and movement rules, and per-type movement
/// and scouting ranges.
/// </summary>
public sealed record MapSimSettings(
    string PlayerId,
    EconomyRules Economy,
    MovementRules Costs,
    /// <summary>
    /// The difficulty the play counts as.
    /// </summary>
    Difficulty Difficulty = Difficulty.Average,
    IReadOnlyDictionary<string, int>? MoveByType = null,
    IReadOnlyDictionary<string, int>? ScoutByType = null,
    IReadOnlyList<(int X, int Y, int V)>? Eyes = null,
    /// <summary>
    /// The shape of the area one scout sees around it.
    /// </summary>
    FogShape Shape = FogShape.SquareNoCorners,
    /// <summary>Additional movement options; null keeps the default behaviour.</summary>
    MoveOptions? Options = null,
    /// <summary>
    /// Whether a stack discovers every cell it passes, or only the cell it ends on.
    /// </summary>
    bool RevealEachStep = true,
    /// <summary>
    /// What each unit type brings to a fight (<see cref="D2.Rules.Units.Modifier"/>).
    /// Null means no per-type modifiers.
    /// </summary>
    IReadOnlyDictionary<string, D2.Rules.Units.Modifier>? Modifiers = null);

/// <summary>
/// A stack's route through a scenario: the cells it walks, its per-turn
/// positions, and the turns at which checkpoints were taken.
/// </summary>
public sealed record MapRoute(
    string Scenario,
    string StackId,
    IReadOnlyList<(int X, int Y)> Path,
    IReadOnlyList<(int Turn, int X, int Y)> Turns,
    IReadOnlyList<int> Checkpoints);
