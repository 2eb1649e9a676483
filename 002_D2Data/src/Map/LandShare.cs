using System;
using System.Collections.Generic;
using D2.Rules.Map;

namespace D2.Data.Map;

/// <summary>
/// One row of the land-repartition palette: a race, its portion of the realm,
/// and the picture of the race. Which icon depends on the race.
/// </summary>
public readonly record struct LandShare(int RaceType, int Percent)
{
    /// <summary>The picture of the race.</summary>
    public string Logo => "Icons:LOGO" + RaceType switch
    {
        0 => "HU",
        1 => "UD",
        2 => "HE",
        3 => "DW",
        _ => "EL"
    };

    /// <summary>
    ///     Every playable race of the realm with its portion, as
    ///     <see cref="AiDiplomacy.PlainLandShare"/> counts it.
    /// </summary>
    public static IReadOnlyList<LandShare> Of(MapState map, EconomyRules economy)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(economy);

        var result = new List<LandShare>();
        foreach (var player in map.Players.Values)
        {
            // Players whose race id is missing from the economy table are skipped instead of
            // failing, and so are non-playable races.
            if (!economy.Races.TryGetValue(player.RaceId, out var race)) continue;
            if (!race.Playable) continue;
            // The percent depends only on the race type, so two players of one race get two
            // identical rows.
            result.Add(new LandShare(race.RaceType, AiDiplomacy.PlainLandShare(map, race.RaceType)));
        }

        return result;
    }
}
