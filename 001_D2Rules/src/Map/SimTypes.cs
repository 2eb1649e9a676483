/*
 * Immutable map-simulation data: a packed two-race relation word, spell cast and effect records
 * ending at a stop turn, scenario limits and merchant stock counts.
 */
using System.Collections.Immutable;

namespace D2.Rules.Map;

/// <summary>
/// Raw packs bit 0 Ally, bits 1–7 Current, 8–14 Previous, 15–29 AllianceTurn, 30 EternalWar, 31
/// AiCannotBreak; Raw 0x3 gives Ally true, Current 1.
/// </summary>
public readonly record struct Relation(int Race1, int Race2, uint Raw)
{
    public bool Ally => (Raw & (1u << 0)) != 0;
    public int Current => (int)((Raw >> 1) & 0x7F);
    public int Previous => (int)((Raw >> 8) & 0x7F);
    public int AllianceTurn => (int)((Raw >> 15) & 0x7FFF);
    public bool EternalWar => ((Raw >> 30) & 1u) != 0;
    public bool AiCannotBreak => (Raw >> 31) != 0;
    /// <summary>
    /// Matches in either race order.
    /// </summary>
    public bool Pairs(int a, int b) => (Race1 == a && Race2 == b) || (Race1 == b && Race2 == a);
}

public sealed record CastRecord(string PlayerId, string Origin, int TurnStop);

public sealed record SpellEffectRecord(
    string UnitId,
    string OriginId,
    string ModifierId,
    string CasterId,
    int TurnStop);

public sealed record ScenarioLimits(
    int MaxUnit,
    int MaxSpell,
    int MaxLeader,
    int MaxCity,
    int DifficultyScenario,
    int DifficultyGame,
    int SuggestedLevel = 0);

public sealed record MerchantStock(string Item, int Count);
