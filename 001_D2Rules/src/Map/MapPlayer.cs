/*
 * Holds one player's state on the map as an immutable record: race, lord, bank, fog and buildings
 * IDs, construction and research turns, known spells, spied targets and map exchanges.
 * LastMapExchange is its only logic, and it reads MapExchanges without regard to key case.
 */
namespace D2.Rules.Map;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

public sealed record MapPlayer
{
    public required string Id { get; init; }

    public required string RaceId { get; init; }

    public required string LordId { get; init; }

    public string Name { get; init; } = "";

    public int Face { get; init; }

    public bool IsHuman { get; init; }

    public required Bank Bank { get; init; }

    public required string FogId { get; init; }

    public required string BuildingsId { get; init; }

    public required IReadOnlyList<string> Buildings { get; init; }

    public Bank SpellBank { get; init; } = Bank.Zero;

    public int QtyBreaks { get; init; }

    public int Attitude { get; init; }

    public string CapturedBy { get; init; } = "";

    public int ConstructionTurn { get; init; }

    public int ResearchTurn { get; init; }

    public IReadOnlyList<string> KnownSpells { get; init; } = [];

    public IReadOnlyList<string> Spied { get; init; } = [];

    /// <summary>Обмены картами игрока: ключ — ID партнёра, значение — номер хода обмена.
    /// Пока поле равно null, в сейв оно не пишется.</summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, int>? MapExchanges { get; init; }

    /// <summary>
    /// Returns null when MapExchanges is null or no key matches, because a missed FirstOrDefault
    /// gives a default pair whose Key is null. Otherwise the stored key is found again and used as
    /// the index, so target "p1" against {"P1": 5} gives 5 whatever comparer the dictionary has.
    /// </summary>
    public int? LastMapExchange(string targetId) =>
        MapExchanges?.FirstOrDefault(p => p.Key.Equals(targetId, StringComparison.OrdinalIgnoreCase)).Key is null
            ? null
            : MapExchanges[MapExchanges.First(p => p.Key.Equals(targetId, StringComparison.OrdinalIgnoreCase)).Key];
}
