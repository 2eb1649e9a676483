namespace D2.Rules.Units;

/// <summary>
/// Атака после цепочки модификаторов (<see cref="EffectiveStats.OfAttack"/>): сила, урон и
/// инициатива уже пересчитаны; <paramref name="DrainPercent"/> — сумма процентов AttackDrain.
/// </summary>
public sealed record EffectiveAttack(D2.Rules.Battle.AttackType Attack, int DrainPercent);
