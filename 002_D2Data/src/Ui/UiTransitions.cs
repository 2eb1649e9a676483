using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace D2.Data.Ui;

/// <summary>Videos played when the screen state changes, by the (from, to) state pair.</summary>
public sealed class UiTransitions
{
    /// <summary>
    /// Keys are stored upper-cased and lookups upper-case their arguments, so state names match
    /// regardless of case.
    /// </summary>
    private readonly Dictionary<(string From, string To), string> _videos;

    /// <summary>A set without videos.</summary>
    public static UiTransitions Empty { get; } = new(new());
    private UiTransitions(Dictionary<(string From, string To), string> videos) => _videos = videos;

    public int Count => _videos.Count;

    /// <summary>The pair's video ({RACE} is replaced with the current race), or null.</summary>
    public string? VideoFor(string from, string to, string raceCode = "")
        => _videos.TryGetValue((from.ToUpperInvariant(), to.ToUpperInvariant()), out var file)
            ? file.Replace("{RACE}", raceCode, System.StringComparison.Ordinal) : null;

    private sealed record File(IReadOnlyList<string> Sources, IReadOnlyList<UiTransitionVideo> Transitions);

    public static UiTransitions FromJson(string json)
    {
        // A JSON null document is rejected. No options are passed, so property names must match
        // Sources and Transitions exactly.
        var file = JsonSerializer.Deserialize<File>(json) ?? throw new System.FormatException("пустой список роликов смены");
        // A missing Transitions list gives an empty set. Two entries with the same pair after
        // upper-casing make ToDictionary throw. Sources is read but not kept.
        return new UiTransitions((file.Transitions ?? System.Array.Empty<UiTransitionVideo>())
            .ToDictionary(t => (t.From.ToUpperInvariant(), t.To.ToUpperInvariant()), t => t.Video));
    }

    public static UiTransitions Load(string path) => FromJson(System.IO.File.ReadAllText(path));

    /// <summary>Overlay replaces videos by the state pair (the pack's additions and corrections).</summary>
    public static UiTransitions Merge(UiTransitions baseSet, UiTransitions overlay)
    {
        System.ArgumentNullException.ThrowIfNull(baseSet);
        System.ArgumentNullException.ThrowIfNull(overlay);
        // Copying first leaves both inputs unchanged. Overlay keys are already upper-cased, so
        // they replace matching base pairs.
        var merged = new Dictionary<(string, string), string>(baseSet._videos);
        foreach (var (key, value) in overlay._videos) merged[key] = value;
        return new UiTransitions(merged);
    }
}
