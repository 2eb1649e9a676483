/*
 * Holds per-screen maps from control name to initial value, read from a JSON object of objects.
 * Screen names match case-insensitively and control names ordinally; Merge copies a base set and
 * overlays another on it.
 */
using System.Text.Json;

namespace D2.Data.Ui;

// Начальные значения контролов экранов.
public sealed class UiDefaults
{
    // Неизвестный экран — «нечего переопределять», а не ошибка.
    public IReadOnlyDictionary<string, string> For(string screen) =>
        _screens.TryGetValue(screen, out var values) ? values : None;

    /// <summary>
    /// Shared by every lookup of an unknown screen.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> None = new Dictionary<string, string>();

    public static UiDefaults Empty { get; } = new(new(StringComparer.OrdinalIgnoreCase));

    private readonly Dictionary<string, Dictionary<string, string>> _screens;

    private UiDefaults(Dictionary<string, Dictionary<string, string>> screens)
        => _screens = screens;

    public static UiDefaults FromJson(string json)
    {
        // A JSON literal null deserializes to null and is rejected here; malformed JSON throws
        // from the deserializer.
        var raw = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(json)
                  ?? throw new FormatException("пустые начальные значения экранов");
        // Re-keys screens case-insensitively, so JSON holding both "Main" and "main" makes
        // ToDictionary throw.
        return new(raw.ToDictionary(p => p.Key,
            p => new Dictionary<string, string>(p.Value, StringComparer.Ordinal),
            StringComparer.OrdinalIgnoreCase));
    }

    public static UiDefaults Load(string path) => FromJson(File.ReadAllText(path));

    // Накладывает override поверх базового снимка:
    // имя экрана сравнивается регистронезависимо, имя контрола — побайтно.
    public static UiDefaults Merge(UiDefaults baseSet, UiDefaults overlay)
    {
        ArgumentNullException.ThrowIfNull(baseSet);
        ArgumentNullException.ThrowIfNull(overlay);

        // Copies each base inner map so that overlay writes leave baseSet unchanged.
        var merged = baseSet._screens.ToDictionary(
            p => p.Key, p => new Dictionary<string, string>(p.Value, StringComparer.Ordinal),
            StringComparer.OrdinalIgnoreCase);
        foreach (var (screen, values) in overlay._screens)
        {
            // Screens found only in the overlay get a fresh map. For shared screens the overlay
            // replaces values per control: base {ok:"1",x:"2"} plus overlay {ok:"3"} gives
            // {ok:"3",x:"2"}.
            if (!merged.TryGetValue(screen, out var target))
                merged[screen] = target = new(StringComparer.Ordinal);
            foreach (var (control, value) in values)
                target[control] = value;
        }
        return new(merged);
    }
}
