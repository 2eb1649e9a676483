/*
 * Collects likely Disciples II install folders from GOG registry entries and from a few fixed
 * drive locations, then normalises them to full paths and removes duplicates. Find takes the first
 * candidate that GameImporter.CheckGameDir accepts, so the candidate order sets the preference,
 * with registry hits ahead of folder scans.
 */
using Microsoft.Win32;

namespace D2.Data.Import;

/// <summary>
/// Поиск GOG-копии Disciples II: по реестру GOG и по обычным папкам установки.
/// </summary>
public static class GameDirFinder
{
    public const string GogId = "1207663713";

    /// <summary>
    /// Кандидаты: сначала из реестра GOG, затем из обычных папок; полные пути без повторов.
    /// </summary>
    public static IReadOnlyList<string> Candidates()
    {
        List<string> raw = [];
        if (OperatingSystem.IsWindows())
        {
            // Both the 32-bit and 64-bit registry views are read because the GOG key may live in
            // either; a path found in both is collapsed later by Distinct.
            foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                try
                {
                    using RegistryKey hive =
                        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                    using RegistryKey? games = hive.OpenSubKey(@"SOFTWARE\GOG.com\Games");
                    if (games is null)
                    {
                        continue;
                    }
                    // The known GOG id sorts first, and the stable sort keeps the rest in their
                    // original order. Other games qualify only if their gameName contains
                    // Disciples II, ignoring case.
                    foreach (string id in games.GetSubKeyNames()
                        .OrderBy(id => id == GogId ? 0 : 1))
                    {
                        using RegistryKey? game = games.OpenSubKey(id);
                        // An entry without a non-blank string path value is skipped.
                        if (game?.GetValue("path") is not string path ||
                            string.IsNullOrWhiteSpace(path))
                        {
                            continue;
                        }
                        string name = game.GetValue("gameName") as string ?? "";
                        if (id == GogId ||
                            name.Contains("Disciples II", StringComparison.OrdinalIgnoreCase))
                        {
                            raw.Add(path);
                        }
                    }
                }
                catch (Exception e)
                    when (e is System.Security.SecurityException
                        or UnauthorizedAccessException or IOException)
                {
                    // ветви реестра могут быть недоступны
                }
            }
        }
        string[] common =
        [
            @"C:\GOG Games",
            @"C:\Program Files (x86)\GOG Galaxy\Games",
            @"C:\Program Files\GOG Galaxy\Games",
            @"D:\GOG Games"
        ];
        foreach (string root in common)
        {
            try
            {
                if (Directory.Exists(root))
                {
                    // From each root that exists, only subfolders whose names begin with Disciples
                    // II are taken.
                    raw.AddRange(Directory.GetDirectories(root, "Disciples II*"));
                }
            }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException)
            {
                // корня может не быть или он недоступен
            }
        }

        List<string> full = [];
        foreach (string candidate in raw)
        {
            try
            {
                // A path that GetFullPath rejects is dropped instead of failing the whole search.
                full.Add(Path.GetFullPath(candidate));
            }
            catch (Exception e)
                when (e is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // кривой путь из реестра мимо списка
            }
        }
        // Duplicates are compared ignoring case, and the first occurrence is kept, which preserves
        // the registry-first order.
        return full.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Первый кандидат подходящей версии или null.</summary>
    public static string? Find() => Candidates()
        .FirstOrDefault(d => GameImporter.CheckGameDir(d) is null);
}
