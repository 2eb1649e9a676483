/*
 * Builds the list of sound sources on a map and picks which of them a camera position hears.
 * Sources walks the forts, sites, ruins, crystals and landmarks of a MapLooks and turns each one
 * that has a sound into an AudioSource with a name and a footprint in tiles. Nearest measures each
 * source's centre against the camera point, keeps those within Reach and gives the closest a
 * volume and a stereo pan, so the list from Sources is what Nearest takes.
 */
using D2.Data.Map;

namespace D2.Data.Sound;

/// <summary>
/// When built by Nearest, Volume lies in 1..100 and Pan in 0..127, with 64 straight ahead.
/// </summary>
public sealed record AudioVoice(AudioSource Source, int Volume, int Pan);

public static class AudioRegions
{
    public const string Archive = "AudioRgn";
    public const int Reach = 768;
    public const int DefaultCount = 3;

    public const string Ruin = "RUIN";

    private const int CapitalSize = 5;
    private const int VillageSize = 4;
    private const int SiteSize = 3;

    /// <summary>
    /// Landmark ids, read from characters 6 to 9 of a landmark's type, mapped to their sound name;
    /// an id not listed gives no source.
    /// </summary>
    private static readonly Dictionary<int, string> Landmarks = new()
    {
        [4] = "TORCH",
        [5] = "TORCH",
        [6] = "WATRFALL",
        [7] = "WATRFALL",
        [79] = "WATRFALL",
        [80] = "WATRFALL",
        [81] = "WATRFALL",
        [82] = "WATRFALL",
        [23] = "LAVA",
        [24] = "LAVA",
        [25] = "CEMETARY",
        [26] = "CEMETARY",
        [27] = "CEMETARY",
        [55] = "FLAMECTY",
        [73] = "WHIRL",
        [77] = "GATECLSD",
        [78] = "GATEOPEN",
    };

    /// Every sound source on the map: fortresses (capitals by their owner's
    /// race), magic towers, training camps and windmills among the sites,
    /// ruins, gold crystals and the landmark types that have a sound.
    /// <param name="raceTypeOf">Archive id -> race type, for capital ambiences.</param>
    /// <param name="landmarkSize">Footprint of a landmark type id, in tiles.</param>
    public static IReadOnlyList<AudioSource> Sources(
        MapLooks looks, Func<string, int> raceTypeOf, Func<string, (int Width, int Height)> landmarkSize)
    {
        ArgumentNullException.ThrowIfNull(looks);
        ArgumentNullException.ThrowIfNull(raceTypeOf);
        ArgumentNullException.ThrowIfNull(landmarkSize);

        var sources = new List<AudioSource>();
        foreach (var fort in looks.Forts)
        {
            var size = fort.Capital ? CapitalSize : VillageSize;
            // A race type not listed falls to the last arm, so a capital whose owner maps to 3, 4
            // or any other value gets CAPDW.
            var name = fort.Capital
                ? raceTypeOf(fort.Owner) switch
                {
                    0 => "CAPHU",
                    1 => "CAPUN",
                    2 => "CAPHE",
                    5 => "CAPEL",
                    _ => "CAPDW",
                }
                : "CITY";
            sources.Add(new AudioSource(name, fort.X, fort.Y, size, size));
        }

        foreach (var site in looks.Sites)
        {
            var name = site.Type switch
            {
                "MAGE" => "MAGICTW",
                "TRAI" => "TRAINCMP",
                "MERH" when site.Image == 0 => "WINDMILL",
                _ => null,
            };
            if (name is not null)
            {
                sources.Add(new AudioSource(name, site.X, site.Y, SiteSize, SiteSize));
            }
        }

        foreach (var ruin in looks.Ruins)
        {
            sources.Add(new AudioSource(Ruin, ruin.X, ruin.Y, SiteSize, SiteSize));
        }

        foreach (var crystal in looks.Crystals.Where(c => c.Resource == 0))
        {
            sources.Add(new AudioSource("GOLDMINE", crystal.X, crystal.Y, 1, 1));
        }

        foreach (var landmark in looks.Landmarks)
        {
            // A type shorter than ten characters, or whose characters at index 6 to 9 don't parse
            // as an integer, is skipped.
            if (landmark.Type.Length < 10 || !int.TryParse(landmark.Type.AsSpan(6, 4), out var id))
            {
                continue;
            }

            if (!Landmarks.TryGetValue(id, out var name))
            {
                continue;
            }

            var (width, height) = landmarkSize(landmark.Type);
            sources.Add(new AudioSource(name, landmark.X, landmark.Y, width, height));
        }

        return sources;
    }

    /// Up to <paramref name="count"/> sources within <see cref="Reach"/> of the
    /// camera, nearest first, each with the game's volume and stereo voice:
    /// 100 minus distance*100/(Reach+1), and a pan from the view-column offset,
    /// centred on 64 and clamped to 0..127.
    public static IReadOnlyList<AudioVoice> Nearest(
        IReadOnlyList<AudioSource> sources, int x, int y, int count, int mapSize, Func<string, bool>? audible = null)
    {
        ArgumentNullException.ThrowIfNull(sources);
        // The camera point is x*64+32 and y*32+16, so tile (2, 3) gives (160, 112); each source's
        // Centre is measured from it.
        var vx = x * 64 + 32;
        var vy = y * 32 + 16;
        // Column used for panning, e.g. mapSize 48 at (10, 4) gives 53.
        var viewColumn = mapSize + x - y - 1;

        // Filtering comes before Take, so count limits only sources in reach that pass audible; a
        // null audible lets all through, and a negative count gives an empty list.
        return sources
            .Select(s => (Source: s, Distance: Math.Sqrt(Math.Pow(s.Centre.X - vx, 2) + Math.Pow(s.Centre.Y - vy, 2))))
            .Where(p => p.Distance <= Reach && (audible is null || audible(p.Source.Name)))
            .OrderBy(p => p.Distance)
            .Take(Math.Max(0, count))
            .Select(p =>
            {
                var column = mapSize + p.Source.X + (p.Source.W / 2) - (p.Source.Y + (p.Source.H / 2)) - 1;
                // The column offset is scaled by 63/12 in integer division, truncating toward
                // zero: +2 columns gives 74, -2 gives 54, and 13 or more either way reaches the
                // clamp.
                var pan = Math.Clamp((column - viewColumn) * (127 - 64) / (67 - 55) + 64, 0, 127);
                // Volume falls linearly with distance: 0 gives 100, 384 gives 51 and 768, the edge
                // of Reach, gives 1.
                return new AudioVoice(p.Source, 100 - (int)(p.Distance * 100.0 / (Reach + 1)), pan);
            })
            .ToList();
    }
}
