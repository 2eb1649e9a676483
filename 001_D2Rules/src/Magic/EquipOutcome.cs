using D2.Rules.Map;
using D2.Rules.Units;

namespace D2.Rules.Magic;

/// <summary>Итог надевания: фактический набор слотов и объединение носителей.
/// <see cref="ModifierId"/> — идентификатор модификатора вещи.</summary>
public sealed record EquipOutcome(EquipRefusal Refusal, IReadOnlyList<string> Slots, IReadOnlyList<string> Bearers, string? ModifierId)
{
    /// <summary>
    /// Any refusal other than Ok means nothing was equipped.
    /// </summary>
    public bool Done => Refusal == EquipRefusal.Ok;
}

/// <summary>Действие вещей на сражение — <see cref="CombatModifierRules.FromLeader"/>.</summary>
public sealed record LeaderEffects(
    IReadOnlySet<int> MoveGrounds,
    IReadOnlyList<ImmunityGrant> BySource,
    IReadOnlyList<ImmunityGrant> ByClass)
{
    /// <summary>
    /// Holds empty grounds and grant lists for a leader whose items give no combat effects.
    /// </summary>
    public static readonly LeaderEffects None = new(
        new HashSet<int>(), Array.Empty<ImmunityGrant>(), Array.Empty<ImmunityGrant>());
}
