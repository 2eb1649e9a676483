using System.Text.Json;
using D2.Data.Game;
using D2.Data.Sg;
using Kaitai;

namespace D2.Data.Play;

/// <summary>
/// Imports campaign files into a store that keeps one folder per campaign, and lists the
/// campaigns held there.
/// </summary>
public static partial class CampaignStore
{
    public const string Format = "d2-port-campaign";
    public const int Version = 1; // bump when the shape changes

    const string File = "campaign.json";

    /// <summary>
    /// Imports every .csg in csgDir that is not already in dir. Files that fail to import are
    /// reported to failed, and any partial folder they left behind is removed.
    /// </summary>
    public static int Import(string csgDir, string dir, IReadOnlyList<RaceInfo> races,
        ICollection<string>? failed = null)
    {
        ArgumentNullException.ThrowIfNull(races);
        if (!Directory.Exists(csgDir)) return 0;
        int n = 0;
        foreach (var csgPath in Directory.GetFiles(csgDir, "*.csg"))
        {
            var name = Path.GetFileNameWithoutExtension(csgPath);
            var sub = Path.Combine(dir, name);
            if (Directory.Exists(sub)) continue; // already here; don't reset a save in progress
            try
            {
                var file = CsgFile.Read(System.IO.File.ReadAllBytes(csgPath));
                // Started packs are skipped before any folder is created, and they are neither
                // counted nor reported as failures.
                if (file.Started) continue;
                Write(sub, name, file, races, failed);
                n++;
            }
            catch (Exception e) when (
                e is InvalidDataException || e is IOException
                or ValidationFailedError or ArgumentOutOfRangeException
                or KeyNotFoundException or InvalidOperationException)
            {
                // Deleting the partial folder matters because existing folders are skipped above,
                // so a leftover would block any later retry of this pack.
                if (Directory.Exists(sub)) Directory.Delete(sub, true);
                failed?.Add($"{name}: {e.GetType().Name}: {e.Message}");
            }
        }
        // This counts only the packs newly written on this call.
        return n;
    }

    static string ChapterFile(int index) => $"chapter{index}.json";

    /// <summary>Reads the campaigns at dir. Shapes this build doesn't know are skipped
    /// whole-file rather than half-loaded; scenario files are resolved against the
    /// campaign's own folder.</summary>
    public static IReadOnlyList<CampaignInfo> List(string dir)
    {
        if (!Directory.Exists(dir)) return Array.Empty<CampaignInfo>();
        var set = new List<CampaignInfo>();
        // Case-insensitive ordering keeps the list order stable across file systems.
        foreach (var sub in Directory.GetDirectories(dir).Order(StringComparer.OrdinalIgnoreCase))
        {
            var f = Path.Combine(sub, File);
            if (!System.IO.File.Exists(f)) continue;
            try
            {
                var e = JsonSerializer.Deserialize<Envelope>(System.IO.File.ReadAllText(f), SaveJson.Options);
                // Older versions still load, but a newer version is skipped whole rather than
                // half-read.
                if (e == null || e.Format != Format || e.Version > Version || e.Campaign == null) continue;
                set.Add(e.Campaign with
                {
                    Chapters = [.. e.Campaign.Chapters.Select(c => c.Scenario.File.Length == 0
                        ? c
                        : c with { Scenario = c.Scenario with { File = Path.Combine(sub, c.Scenario.File) } })]
                });
            }
            catch (Exception e) when (e is JsonException or IOException)
            {
                // a corrupt export or an unreadable folder merely doesn't appear in the list
            }
        }
        return set;
    }

    sealed record Envelope(string Format, int Version, CampaignInfo? Campaign);
}
