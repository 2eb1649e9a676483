using System.Text.Json;
using D2.Data.Game;
using D2.Data.Sg;

namespace D2.Data.Play;

public static partial class CampaignStore
{
    /// <summary>
    /// Writes one imported campaign into its folder: each chapter as a port scenario file
    /// (<see cref="ChapterFile"/>) and the campaign header as <c>campaign.json</c>. Chapter files
    /// are named relative to the folder; <see cref="List"/> resolves them. A chapter whose
    /// scenario cannot be read is reported to failed and left out; the rest keep their order.
    /// </summary>
    static void Write(string sub, string name, CsgFile file, IReadOnlyList<RaceInfo> races,
        ICollection<string>? failed)
    {
        Directory.CreateDirectory(sub);
        var chapters = new List<ChapterInfo>();
        for (int i = 0; i < file.Chapters.Count; i++)
        {
            var (chapter, data) = file.Chapters[i];
            var id = Path.GetFileNameWithoutExtension(chapter);
            try
            {
                var sg = SgFile.Load(data);
                ScenarioFile.Write(Path.Combine(sub, ChapterFile(i)), ScenarioFile.FromSg(id, sg));
                chapters.Add(new ChapterInfo(i, GameImport.ScenarioOf(sg, id, ChapterFile(i), races)));
            }
            catch (Exception e) when (e is InvalidDataException or Kaitai.KaitaiStructError
                or ArgumentOutOfRangeException or KeyNotFoundException or InvalidOperationException)
            {
                failed?.Add($"{name}/{chapter}: {e.GetType().Name}: {e.Message}");
            }
        }
        // The header's race is the campaign's race type; a campaign written here is always custom.
        var campaign = new CampaignInfo
        {
            Id = name, Race = file.RaceIndex, Name = file.Name, Description = file.Description,
            Author = file.Author, LeaderLevel = file.LeaderLevel, Custom = true, Chapters = chapters,
        };
        System.IO.File.WriteAllText(Path.Combine(sub, File),
            JsonSerializer.Serialize(new Envelope(Format, Version, campaign), SaveJson.Options));
    }
}
