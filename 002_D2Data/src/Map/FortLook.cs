using D2.Rules.Map;

namespace D2.Data.Map;

/// <summary>
/// A fort of the map, with its owner, level, unrest and garrison.
/// </summary>
public sealed record FortLook(
    string Id, bool Capital, int X, int Y, string Owner, int Level, bool Riot, string Garrison);

/// <summary>A ruin shown on the map.</summary>
public sealed record RuinLook(string Id, int X, int Y, bool Looted, int Image);

/// <summary>A site shown on the map.</summary>
public sealed record SiteLook(string Id, int X, int Y, string Type, int Image);

/// <summary>A mana crystal shown on the map.</summary>
public sealed record CrystalLook(string Id, int X, int Y, int Resource);

/// <summary>A sack of gold shown on the map.</summary>
public sealed record BagLook(string Id, int X, int Y, int Image);

/// <summary>A tomb shown on the map.</summary>
public sealed record TombLook(string Id, int X, int Y)
{
    /// <summary>Map-tile frame; water ground selects the water column.</summary>
    public string Frame(MapState map)
    {
        // A null map throws ArgumentNullException here, before any tile lookup.
        ArgumentNullException.ThrowIfNull(map);
        // The && stops at Contains, so At is never called for coordinates off the map; a tomb
        // outside the map bounds gets the land frame.
        return map.Contains(X, Y) && map.At(X, Y).Ground == Ground.Water
            ? "G000TB0000W"   // Water column.
            : "G000TB0000G";  // Land column.
    }
}
