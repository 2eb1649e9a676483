/*
 * Loads male and female leader names per race from a JSON file chosen by language, then suggests
 * names that repeat the taken ones as little as possible. Load builds a race dictionary that
 * ignores case; Suggest only reads it. A missing file gives an empty list, so every suggestion is
 * null.
 */
using System.Text.Json;

namespace D2.Data.Ui;

/// <summary>Имена лидеров по расам — leader-names.&lt;язык&gt;.json ({"Races":{"human":{"Male":[...],"Female":[...]},...}}).</summary>
public sealed class LeaderNameList {

  private readonly Dictionary<string, (IReadOnlyList<string> Male, IReadOnlyList<string> Female)> _races;

  private LeaderNameList(Dictionary<string, (IReadOnlyList<string> Male, IReadOnlyList<string> Female)> races) => _races = races;

  public static LeaderNameList Load(string uiDir, string language) {
    Dictionary<string, (IReadOnlyList<string> Male, IReadOnlyList<string> Female)> races = new(StringComparer.OrdinalIgnoreCase);
    string path = Path.Combine(uiDir, "leader-names." + language + ".json");
    // A missing file is not an error.
    if (!File.Exists(path)) return new LeaderNameList(races);
    using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
    // A missing "Races" property makes GetProperty throw. Race names differing only in case
    // overwrite earlier ones.
    foreach (JsonProperty r in doc.RootElement.GetProperty("Races").EnumerateObject())
      races[r.Name] = (Names(r.Value, "Male"), Names(r.Value, "Female"));
    return new LeaderNameList(races);
  }

  /// <summary>Имя для расы и пола: случайное (через random) среди наименее занятых в taken.
  /// Для неизвестной расы или пустого списка — null.</summary>
  public string? Suggest(string raceId, bool male, IEnumerable<string>? taken, Func<int> random) {
    ArgumentNullException.ThrowIfNull(random);
    if (!_races.TryGetValue(raceId, out (IReadOnlyList<string> Male, IReadOnlyList<string> Female) names)) return null;
    IReadOnlyList<string> list = male ? names.Male : names.Female;
    if (list.Count == 0) return null;
    Dictionary<string, int> counts = (taken ?? [])
      .Select(n => n.Trim()).GroupBy(n => n).ToDictionary(g => g.Key, g => g.Count());
    // Example: list [A, B, C] and taken [A, A, B] give counts A=2 and B=1, so least is 0 and fresh
    // is [C].
    int least = list.Min(n => counts.GetValueOrDefault(n));
    List<string> fresh = [.. list.Where(n => counts.GetValueOrDefault(n) == least)];
    // Masking with int.MaxValue clears the sign bit, so a negative random value still yields a
    // valid index.
    return fresh[(random() & int.MaxValue) % fresh.Count];
  }

  /// <summary>
  /// Null and empty entries are dropped, and a missing key gives an empty list.
  /// </summary>
  internal static IReadOnlyList<string> Names(JsonElement e, string key) =>
    e.TryGetProperty(key, out JsonElement arr)
      ? arr.EnumerateArray().Select(n => n.GetString() ?? "").Where(n => n.Length > 0).ToList()
      : [];
}
