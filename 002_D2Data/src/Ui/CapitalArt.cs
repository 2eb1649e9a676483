/*
 * Loads per-race capital decorations from JSON and chooses which layers to draw for a city. Load
 * reads a wrapper whose Races list becomes the CapitalArt. Visible then filters one race's layers
 * by the buildings present and sorts them by Z.
 */
using System.Text.Json;

namespace D2.Data.Ui;

public sealed record CapitalLayer(int Z, string Image, int X, int Y, string? Building = null, UiRect? Hotspot = null);

public sealed record CapitalRace(string Race, int RaceType, IReadOnlyList<CapitalLayer> Layers);

/// <summary>Декорации столицы. Слой виден, когда его building стоит в городе; равные z — порядок вставки. Слой без building виден всегда.</summary>
public sealed class CapitalArt
{
    public const string Archive = "Capital";

    public CapitalArt(IReadOnlyList<CapitalRace> races) => Races = races;
    public IReadOnlyList<CapitalRace> Races { get; }

    public static CapitalArt Load(string path)
    {
        // Throws FormatException when the JSON is the literal null or has no Races. Malformed JSON
        // fails inside the serializer instead.
        var f = JsonSerializer.Deserialize<File>(System.IO.File.ReadAllText(path))
            ?? throw new FormatException($"{path}: нет рас");
        return new CapitalArt(f.Races ?? throw new FormatException($"{path}: нет рас"));
    }

    /// <param name="buildings">id зданий в городе</param>
    public IReadOnlyList<CapitalLayer> Visible(int raceType, IEnumerable<string> buildings)
    {
        // Building ids match case-insensitively, so "Tower" and "tower" count as the same
        // building.
        var built = buildings.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only the first race with this RaceType is used. An unknown type returns an empty list
        // instead of throwing.
        var race = Races.FirstOrDefault(r => r.RaceType == raceType);
        return race == null
            ? []
            : [.. race.Layers.Where(l => l.Building == null || built.Contains(l.Building)).OrderBy(l => l.Z)];
    }

    private sealed record File(IReadOnlyList<CapitalRace> Races);
}
