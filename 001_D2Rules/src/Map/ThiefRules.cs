using System;
using System.Collections.Generic;

namespace D2.Rules.Map;

/// <summary>
/// One roll of a thief action.
/// Dice1 and Dice2 are two dice; the action succeeds when the average of
/// the two rolled less than or equal to the chance.
/// </summary>
public readonly record struct ThiefRoll( int Chance, int Dice1, int Dice2 )
{
/// <summary>
/// Right shift halves and drops the remainder for a non-negative sum: dice 7 and 8 give 15 &gt;&gt;
/// 1 = 7.
/// </summary>
public int Average => ( Dice1 + Dice2 ) >> 1;
/// <summary>
/// The test is inclusive, so a chance of 70 succeeds on an average of exactly 70.
/// </summary>
public bool Success => Average <= Chance;
}

/// <summary>
/// Module-level constants and the action chance table, keyed by the Gaction.dbf CATEGORY.
/// </summary>
public sealed record ThiefRules( IReadOnlyDictionary<int, int> ActionChance, IReadOnlyList<int> Morale )
{
    public int PoisonStack { get; init; } = 20;

    public int PoisonCity { get; init; } = 25;
    public int Bribe { get; init; } = 3;
    public int StealRace { get; init; } = 25;
    public int StealNeut { get; init; } = 250;
    public int RiotMin { get; init; } = 1;
    public int RiotMax { get; init; } = 4;
    public int RiotDamage { get; init; } = 20;

    /// <summary>
    /// An action missing from the table throws rather than falling back to a default chance.
    /// </summary>
    public int Chance( ThiefAction action ) =>
        ActionChance.TryGetValue( (int)action, out int c )
            ? c
            : throw new ArgumentException( $"в Gaction.dbf нет строки CATEGORY {(int)action}", nameof( action ) );

    /// <summary>
    /// ACTIONCHANCE for all fourteen actions.
    /// </summary>
    public static readonly ThiefRules Vanilla = new(
        new Dictionary<int, int>
        {
            [0] = 90, [1] = 100, [2] = 80, [3] = 70, [4] = 90, [5] = 100, [6] = 90,
            [7] = 80, [8] = 100, [9] = 80, [10] = 60, [11] = 60, [12] = 90, [13] = 100,
        },
        // MORALE[0..5]
        [10, 20, 30, 40, 50, 60] );
}
