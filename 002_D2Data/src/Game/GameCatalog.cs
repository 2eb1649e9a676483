using System.Text.Encodings.Web;
using System.Text.Json;

namespace D2.Data.Game;

/// <summary>
/// Каталог игры: расы, одиночные сценарии и кампании с главами — <c>data/game/races.json</c>,
/// <c>scenarios.json</c>, <c>campaigns.json</c>. Моды накладываются через <see cref="Merge"/>.
/// </summary>
public sealed record GameCatalog
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public IReadOnlyList<RaceInfo> Races { get; init; } = [];
    public IReadOnlyList<ScenarioInfo> Scenarios { get; init; } = [];
    public IReadOnlyList<CampaignInfo> Campaigns { get; init; } = [];

    /// <summary>Раса по типу; неизвестный тип — <see cref="KeyNotFoundException"/>.</summary>
    public RaceInfo Race(int type) =>
        Races.FirstOrDefault(r => r.Type == type) ?? throw new KeyNotFoundException($"нет расы типа {type}");

    /// <summary>Сценарий по id (регистр не важен): одиночный, иначе сценарий главы кампании.</summary>
    public ScenarioInfo? Scenario(string id)
    {
        ArgumentNullException.ThrowIfNull(id);
        return Scenarios.FirstOrDefault(s => Same(s.Id, id)) ?? ChapterOf(id)?.Chapter.Scenario;
    }

    /// <summary>Кампания и глава, чей сценарий — <paramref name="scenarioId"/>, или <c>null</c>.</summary>
    public (CampaignInfo Campaign, ChapterInfo Chapter)? ChapterOf(string scenarioId)
    {
        ArgumentNullException.ThrowIfNull(scenarioId);
        foreach (var campaign in Campaigns)
            foreach (var chapter in campaign.Chapters)
                if (Same(chapter.Scenario.Id, scenarioId))
                    return (campaign, chapter);
        return null;
    }

    /// <summary>Музыка брифинга главы кампании; у одиночного сценария и без сценария — <c>null</c>.</summary>
    public string? BriefingMusic(string? scenarioId) =>
        scenarioId is null ? null : ChapterOf(scenarioId)?.Chapter.BriefingMusic;

    /// <summary>
    /// Ссылки в никуда после наложения модов: раса сценария, кампании или сценария главы,
    /// которой нет среди <see cref="Races"/> (тип 0 — «не задана»).
    /// </summary>
    public IReadOnlyList<string> Problems()
    {
        var types = Races.Select(r => r.Type).ToHashSet();
        var problems = new List<string>();
        void Check(ScenarioInfo s, string where)
        {
            foreach (var race in s.Races.Where(t => t != 0 && !types.Contains(t)))
                problems.Add($"{where}сценарий {s.Id}: нет расы типа {race}");
        }

        foreach (var scenario in Scenarios)
            Check(scenario, "");
        foreach (var campaign in Campaigns)
        {
            if (!types.Contains(campaign.Race))
                problems.Add($"кампания {campaign.Id}: нет расы типа {campaign.Race}");
            foreach (var chapter in campaign.Chapters)
                Check(chapter.Scenario, $"кампания {campaign.Id}, ");
        }
        return problems;
    }

    /// <summary>Каталог из папки; нет файла — пустой список.</summary>
    public static GameCatalog Load(string dir)
    {
        ArgumentNullException.ThrowIfNull(dir);
        return new GameCatalog
        {
            Races = Read<RaceInfo>(Path.Combine(dir, "races.json")),
            Scenarios = Read<ScenarioInfo>(Path.Combine(dir, "scenarios.json")),
            Campaigns = Read<CampaignInfo>(Path.Combine(dir, "campaigns.json")),
        };
    }

    /// <summary>Наложение: записи с тем же Id из <paramref name="over"/> заменяют прежние на
    /// их месте, новые идут в конец.</summary>
    public static GameCatalog Merge(GameCatalog under, GameCatalog over)
    {
        ArgumentNullException.ThrowIfNull(under);
        ArgumentNullException.ThrowIfNull(over);
        return under with
        {
            Races = ById(under.Races, over.Races, r => r.Id),
            Scenarios = ById(under.Scenarios, over.Scenarios, s => s.Id),
            Campaigns = ById(under.Campaigns, over.Campaigns, c => c.Id),
        };
    }

    /// <summary>Список каталога в JSON (races/scenarios/campaigns.json).</summary>
    public static string ToJson<T>(IReadOnlyList<T> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        return JsonSerializer.Serialize(items, Json) + "\n";
    }

    private static IReadOnlyList<T> Read<T>(string path) =>
        File.Exists(path)
            ? JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path), Json) ?? throw new JsonException($"{path}: null вместо списка")
            : [];

    private static IReadOnlyList<T> ById<T>(IReadOnlyList<T> under, IReadOnlyList<T> over, Func<T, string> id)
    {
        var result = under.ToList();
        foreach (var item in over)
        {
            var at = result.FindIndex(x => Same(id(x), id(item)));
            if (at >= 0) result[at] = item;
            else result.Add(item);
        }
        return result;
    }

    private static bool Same(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);
}
