namespace D2.Rules.Battle;

/// <summary>
/// What happened to one target of an attack.
/// </summary>
public sealed record AttackOutcome(
    bool Miss,             // the attacker missed
    int Damage,            // hp removed
    int Healed,            // hp restored
    bool Applied,          // an effect was applied
    bool Immune = false,   // the target's immunity blocked the attack
    int DrainHealed = 0,   // drain attacker's heal
    int CritDamage = 0);
