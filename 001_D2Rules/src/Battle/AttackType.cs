using System.Collections.Generic;

namespace D2.Rules.Battle;

/// <summary>
/// Строка Gattacks.txt — атака типа юнита.
/// </summary>
public sealed record AttackType(string Id, int Initiative, AttackClass Class, int Power, int Reach,
    int QtyDamage, int QtyHeal, bool CritHit, int Level, bool Infinite = false, int Source = AttackType.SourceUnset,
    IReadOnlyList<string>? Wards = null, string AltAttackId = "")
{
    /// <summary>Reach, при котором атака достаёт до всех позиций.</summary>
    public const int ReachAll = 1;
    /// <summary>Source не задан.</summary>
    public const int SourceUnset = -1;
    /// <summary>
    /// An empty AltAttackId, the default, means the attack has no alternative attack.
    /// </summary>
    public bool HasAltAttack => AltAttackId.Length > 0;
}
