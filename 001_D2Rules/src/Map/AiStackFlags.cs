/*
 * Flags describing an AI stack's current situation, grouped into one record.
 */
namespace D2.Rules.Map;

public sealed record AiStackFlags(
    bool RiotCity,
    bool OwnerCaptured,
    bool InjuredInside,
    bool WaterOnly,
    bool LeaderAlive,
    bool Inside,
    bool Steal = false);
