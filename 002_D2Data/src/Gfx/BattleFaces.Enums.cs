namespace D2.Data.Gfx;

/// <summary>A battle unit's animation action.</summary>
public enum BattleAction
{
    Still,
    Idle,
    Hit,
    Hurt,
}

/// <summary>
/// The face a battle unit shows.
/// </summary>
public enum BattleFace
{
    Normal,
    Plain,
    Hit,
    Missed,
    Shielded,
    Healed,
    Boosted,
    Paralyzed,
    Petrified,
    DrainHealed,
    Dead,
    Experience,
    Pass,
    /// <summary>
    /// Values are implicit, so removing this member shifts every later face down by one.
    /// </summary>
    Unused13,
    LowerDamage,
    LowerInitiative,
    Poisoned,
    Frostbitten,
    Blistered,
    Warded,
    Shattered,
    Revived,
    Cured,
    DrainLevel,
    GiveAttack,
    Waited,
    Defending,
    Transformed,
    Summoned,
    Banished,
}
