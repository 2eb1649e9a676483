using System.Globalization;
using System.Text;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace D2.Data.Play;

/// <summary>
/// The slot's named archives — a copy of the computer turn's ending state,
/// written beside the continue file when the switch is on. One per turn
/// number: a file reloading the same turn twice deliberately overwrites
/// its archive, so dying and retrying a turn leaves one file, not five. At
/// most <see cref="ArchiveLimit"/> survive — past the limit the oldest by
/// write time go, the choice keeping the most recent ground.
/// </summary>
public static class AutoSave
{
    public const int ArchiveLimit = 15;
    /// <summary>The name alone when the scenario carries none.</summary>
    public const string Unnamed = "AutoSave";

    /// <summary>Save-list title: the scenario name and the saved turn as a
    /// day number.</summary>
    public static string Title(GameState state) => string.Create(
        CultureInfo.InvariantCulture,
        $"{state.Info.ScenarioName} — день {state.Looks.Map.Turn}");

    /// <summary>The save-folder name for a scenario: control characters and
    /// the NTFS-hostile set read as a space, runs collapsed, trailing dots
    /// and spaces trimmed. Nothing left (blank, only spaces and dots) reads
    /// as <see cref="Unnamed"/>.</summary>
    public static string ArchiveBase(string scenario)
    {
        StringBuilder clean = new(scenario.Length);
        // Starting true drops leading spaces and illegal characters. Worked example: "  a::b."
        // becomes "a b.", and the trim below then gives "a b".
        bool space = true;
        foreach (char character in scenario)
        {
            // Control characters and the reserved set all become a space, so they collapse with
            // real spaces into one.
            bool illegal = character < ' ' ||
                "<>:\"/\\|?*".Contains(character, StringComparison.Ordinal);
            char mapped = illegal ? ' ' : character;
            if (mapped == ' ' && space) continue;
            space = mapped == ' ';
            clean.Append(mapped);
        }
        string cleaned = clean.ToString().TrimEnd(' ', '.');
        // A blank name, or one of only spaces and dots, still yields a usable folder name.
        return cleaned.Length == 0 ? Unnamed : cleaned;
    }

    /// <summary>Scenario plus turn, the turn %04d for a chronological
    /// listing. Tail: " T" plus the %04d turn.</summary>
    public static string ArchiveName(GameState state) => string.Create(
        CultureInfo.InvariantCulture,
        $"{ArchiveBase(state.Info.ScenarioName)} T{state.Looks.Map.Turn:D4}");

    /// <summary>Writes the archive for the state's current turn to the slot
    /// directory, filtering by the switch and the directory. The directory
    /// is the caller's — the slot's, a project's, whatever owns file paths.</summary>
    /// <returns>The written path, for the caller to mention.</returns>
    public static string? Write(string dir, bool enabled, GameState state)
    {
        // With the switch off or no directory, nothing is written and no archive is trimmed.
        if (!enabled || string.IsNullOrEmpty(dir)) return null;
        string name = ArchiveName(state);
        string path = SaveSlots.PathFor(dir, name);
        GameSave.Write(path, state, name);
        // Trimming runs after the write so the new file counts toward the limit. It uses the same
        // base name the archive name was built from.
        Trim(dir, ArchiveBase(state.Info.ScenarioName));
        return path;
    }

    /// <summary>The directory's archives of this name — path, turn and
    /// write time, in directory order.</summary>
    public static IReadOnlyList<(string Path, int Turn, DateTime Written)> Archives(
        string dir, string name)
    {
        // A missing directory lists nothing, so Trim then deletes nothing.
        if (!Directory.Exists(dir)) return Array.Empty<(string, int, DateTime)>();
        // The name is escaped so dots or brackets in it match literally. The tail must be exactly
        // four digits, so a five-digit turn such as 10000 is not listed.
        Regex turn = new(
            $"^{Regex.Escape(name)} T(?<turn>[0-9]{{4}}){Regex.Escape(".d2save")}$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        List<(string, int, DateTime)> found = new();
        // The extension filter is coarse; the anchored pattern is what keeps "Map 2 T0001" out of
        // the list for "Map".
        foreach (string path in Directory.GetFiles(dir, "*.d2save"))
        {
            Match match = turn.Match(Path.GetFileName(path));
            if (match is { Success: true })
                found.Add((path, int.Parse(
                        match.Groups["turn"].Value, CultureInfo.InvariantCulture),
                    File.GetLastWriteTimeUtc(path)));
        }
        return found;
    }

    /// <summary>Deletes the overflow past the limit, oldest by write time
    /// first, returning the deleted paths for the caller to mention.</summary>
    public static IReadOnlyList<string> Trim(string dir, string name)
    {
        IReadOnlyList<(string Path, int Turn, DateTime Written)> archives =
            Archives(dir, name);
        // Ties on write time fall back to the lower turn. Max keeps the count at zero below the
        // limit. Worked example: 17 archives delete the 2 oldest.
        List<string> overflow = archives
            .OrderBy(a => a.Written).ThenBy(a => a.Turn)
            .Take(Math.Max(0, archives.Count - ArchiveLimit))
            .Select(a => a.Path).ToList();
        foreach (string path in overflow) File.Delete(path);
        return overflow;
    }
}
