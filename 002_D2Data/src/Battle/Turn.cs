namespace D2.Data.Battle;

/// <summary>
/// The glyph above a unit's head.
/// </summary>
public enum BattleTurnShow
{
    /// <summary>No label.</summary>
    Pass = 0,
    Wait = 1,
    Defend = 2,
}

/// <summary>
/// The action a unit takes with its turn.
/// </summary>
public enum BattleCommand
{
    /// <summary>
    /// Explicit values pin each command's number, so reordering the members leaves the numbers
    /// unchanged.
    /// </summary>
    Attack = 0,
    Skip = 1,
    Retreat = 2,
    Wait = 3,
    Defend = 4,
    Auto = 5,
    /// <summary>Spend one item from the unit's own stock this round.</summary>
    UseItem = 6,
    Resolve = 7,
}
