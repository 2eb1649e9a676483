using System.Collections;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace D2.Data.Ui;

/// <summary>Граф переходов клиента — <c>data/ui/screen-flows.json</c>: индекс → экран/переход/панель.</summary>
public static class UiFlows
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { SkipEmptyLists } },
    };

    /// <summary>Пустые коллекции ответного графа (<c>LoadingScreens: []</c> у каждого входа) и null — шум.</summary>
    private static void SkipEmptyLists(JsonTypeInfo type)
    {
        foreach (var property in type.Properties)
            property.ShouldSerialize = (_, value) => value is not null and not ICollection { Count: 0 };
    }

    /// <summary>
    /// Forces "\n" so output is identical on every OS.
    /// </summary>
    public static string ToJson(UiFlow flow) => JsonSerializer.Serialize(flow, Json).ReplaceLineEndings("\n");

    public static UiFlow FromJson(string json) => JsonSerializer.Deserialize<UiFlow>(json, Json)
        ?? throw new FormatException("пустой граф экранов");

    public static UiFlow Load(string path) => FromJson(File.ReadAllText(path));

    public static void Save(string path, UiFlow flow) => File.WriteAllText(path, ToJson(flow));

    /// <summary>Слой поверх исходного графа: экран из оверлея с тем же id сливается с исходным — непустые фазы
    /// оверлея заменяют исходные; рёбра исходного экрана с элементами, чьи переходы оверлей
    /// перетранскрибировал, заменяются новыми; новые экраны и движковые экраны добавляются;
    /// остальное — исходный граф, в том числе исходный <c>Source</c>.</summary>
    public static UiFlow Merge(UiFlow baseFlow, UiFlow overlay)
    {
        ArgumentNullException.ThrowIfNull(baseFlow);
        ArgumentNullException.ThrowIfNull(overlay);
        // Duplicate overlay ids, ignoring case, make ToDictionary throw. Remove takes each matched
        // overlay screen out, so only unmatched ones remain to append after base order.
        var over = overlay.Screens.ToDictionary(s => s.Id, StringComparer.OrdinalIgnoreCase);
        // ToList must run before AddRange below, or the lazy Select would not have removed matches
        // yet.
        var screens = baseFlow.Screens.Select(s => over.Remove(s.Id, out var o) ? MergeScreen(s, o) : s).ToList();
        screens.AddRange(over.Values);
        var engine = baseFlow.EngineScreens.ToList();
        // An overlay engine screen whose id already exists, ignoring case, is dropped.
        engine.AddRange(overlay.EngineScreens.Where(e => !engine.Any(b => string.Equals(b.Id, e.Id, StringComparison.OrdinalIgnoreCase))));
        return baseFlow with { EngineScreens = engine, Screens = screens };
    }

    private static UiFlowScreen MergeScreen(UiFlowScreen b, UiFlowScreen o)
    {
        // Any element present in the overlay drops all base edges for it. Surviving base edges
        // come first, then overlay edges.
        var replaced = o.Edges.Select(e => e.Element).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var edges = b.Edges.Where(e => !replaced.Contains(e.Element)).Concat(o.Edges).ToList();
        return b with { Phases = o.Phases.Count > 0 ? o.Phases : b.Phases, Edges = edges };
    }
}
