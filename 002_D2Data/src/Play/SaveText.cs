using System.Globalization;

namespace D2.Data.Play;

/// <summary>Строки списка и описания слота.</summary>
internal static class SaveText
{
    /// <summary>Одна строка списка.</summary>
    public static string Row(SaveSlot s) => s.Title;

    /// <summary>Карточка слота.</summary>
    public static string Describe(SaveSlot s)
        => $"{s.Title}\n{s.Scenario}\nДень {s.Day.ToString(CultureInfo.InvariantCulture)}\n"
           + s.SavedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
}
