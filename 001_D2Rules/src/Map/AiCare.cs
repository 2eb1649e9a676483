/*
 * Plain records for revive and heal options with their costs, and for hire options.
 */
namespace D2.Rules.Map;

public sealed record AiCareUnit(bool CanRevive, bool CanHeal, Bank ReviveCost, Bank HealCost);

public sealed record AiHireOption(string UnitId, bool SmallMelee, bool Big);
