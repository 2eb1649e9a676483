using System.Text.Json;

namespace D2.Data.Play;

/// <summary>Lists the saves a folder holds and names the file a new save goes to.</summary>
public static class SaveSlots {
    public const string Extension = ".d2save";

    /// <summary>How a playthrough began: Campaign when Info carries a Campaign object, Custom
    /// when that object's Custom flag is true. A file with no Info.Campaign at all reads as
    /// Standard.</summary>
    private static SaveKind KindOf(JsonElement info)
    {
        if (info.TryGetProperty("Campaign", out var campaign) && campaign.ValueKind == JsonValueKind.Object)
            return campaign.TryGetProperty("Custom", out var custom) && custom.ValueKind == JsonValueKind.True ? SaveKind.Custom : SaveKind.Saga;
        return SaveKind.Quest;
    }

    public static IReadOnlyList<SaveSlot> List(string dir)
    {
        if (!Directory.Exists(dir)) return [];
        var found = new List<SaveSlot>();
        foreach (var file in Directory.GetFiles(dir, "*" + Extension))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                var root = doc.RootElement;
                // A missing Format, Info or ScenarioName throws KeyNotFoundException, which the
                // catch below turns into a skipped file.
                if (root.GetProperty("Format").GetString() != "d2-port-save") continue;
                var info = root.GetProperty("Info");
                var title = root.TryGetProperty("Title", out var t) ? t.GetString() ?? "" : "";
                found.Add(new SaveSlot(file,
                    title.Length > 0 ? title : Path.GetFileNameWithoutExtension(file),
                    info.GetProperty("ScenarioName").GetString() ?? "",
                    root.TryGetProperty("Day", out var day) ? day.GetInt32() : 0,
                    root.TryGetProperty("SavedAt", out var at) ? at.GetDateTime() : File.GetLastWriteTimeUtc(file),
                    info.TryGetProperty("Humans", out var humans) && humans.ValueKind == JsonValueKind.Array ? humans.GetArrayLength() : 1,
                    KindOf(info)));
            }
            catch (Exception e) when (e is JsonException or IOException or KeyNotFoundException or InvalidOperationException or FormatException)
            {
                // Not one of ours, or a file being written; the list shows only loadable saves.
            }
        }
        // Newest save first.
        return [.. found.OrderByDescending(s => s.SavedAt)];
    }

    /// <summary>The file a save titled <paramref name="title"/> is written to: characters a file
    /// name cannot hold become '_', and an empty name becomes "save". Asking again for the same
    /// title gives the same file, so that save is overwritten.</summary>
    public static string PathFor(string dir, string title)
    {
        // Trimming comes first, so a title of only spaces ends up as "save"; e.g. " a/b " becomes
        // "a_b.d2save".
        var safe = new string(title.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        return Path.Combine(dir, (safe.Length == 0 ? "save" : safe) + Extension);
    }
}
