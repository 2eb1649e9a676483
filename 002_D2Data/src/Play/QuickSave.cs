namespace D2.Data.Play;

/// <summary>Быстрое сохранение: одно место на диске, без нумерации и подтверждения перезаписи.</summary>
public static class QuickSave
{
	/// <summary>Фиксированное имя слота — его и перезаписывает быстрое сохранение.</summary>
    public const string Name = "QuickSave";

    /// <summary>Текст при записи.</summary>
    public const string SavingText = "X005TA0581";

    /// <summary>Текст после записи.</summary>
    public const string SavedText = "X005TA0582";

    /// <summary>Сохраняет в слот QuickSave без диалога: одно место, его и перезаписывает.</summary>
    /// <returns>Путь к файлу. При ошибке записи исключение летит наружу.</returns>
    public static string Write(string dir, GameState state)
    {
        // The slot name is fixed, so every quick save resolves to the same file and replaces it.
        var path = SaveSlots.PathFor(dir, Name);
        GameSave.Write(path, state, Name);
        return path;
    }

    /// <summary>Надписи момента и результата: в каждую подставлено имя слота.</summary>
    public static (string Saving, string Saved) Messages(Func<string, string> text, string saveName)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Both texts get the slot name at the %SAVEGAME% placeholder, matched ordinally and
        // case-sensitively. Texts without it are returned as looked up.
        return (
            text(SavingText).Replace("%SAVEGAME%", saveName, StringComparison.Ordinal),
            text(SavedText).Replace("%SAVEGAME%", saveName, StringComparison.Ordinal));
    }
}
