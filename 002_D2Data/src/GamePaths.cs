namespace D2.Data;

public static class GamePaths
{
    /// <summary>Корневая папка игры (с Globals/Scens/Exports), задаётся App из --dir/D2_GAME_DIR.</summary>
    public static string GameDir { get; private set; } = null!;

    public static string Globals => Path.Combine(GameDir, "Globals");
    public static string Scens   => Path.Combine(GameDir, "Scens");
    public static string Exports => Path.Combine(GameDir, "Exports");

    /// <summary>
    /// This throws until GameDir is set, because Path.Combine rejects a null path.
    /// </summary>
    public static bool IsAvailable => Directory.Exists(Globals);

    /// <summary>Задаёт папку игры из --dir, если переменная окружения D2_GAME_DIR не задана (она побеждает).</summary>
    public static void Use(string gameDir)
    {
        ArgumentException.ThrowIfNullOrEmpty(gameDir);
        // The environment variable wins. When D2_GAME_DIR is set, --dir is ignored and GameDir is
        // that folder.
        var env = Environment.GetEnvironmentVariable("D2_GAME_DIR");
        GameDir = Path.GetFullPath(env is { Length: > 0 } ? env : gameDir);
    }
}
