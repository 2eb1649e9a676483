using System.Text.Json;
using D2.Data.Map;
using D2.Data.Sg;
using D2.Rules.Map;

namespace D2.Data.Play;

/// <summary>Свой формат порта (md/44 «сценарии»). Сам по себе не MP: ключ id одинаков у обоих,
/// карта от первого (host-authoritative, md/02:23-56) — так что тот же байт годится и серверу.</summary>
public sealed record ScenarioData(string Id, MapLooks Looks, ScenarioEventSet Events);

public static class ScenarioFile
{
    public const string Format = "d2-port-scenario";
    /// <summary>5 · md/44 ещё раз: <c>idNext</c> поднят запасом. На v4 он был равен числу возможностей,
    /// и первый же встреченный монстр, поднимая predefined, выдавал id базы — «id: 0200» среди «book». С 8.5
    /// сверка hero path в Game.cs:4995 это ловит; сверка безмолвна, и монстр, спавненный в точку из
    /// сценария, выигрывал у игрока id (<see cref="D2.Rules.Map.Spawn.NextPredefinedUid"/>, D2/Map.java:137-143).</summary>
    public const int Version = 5;
    public const string Extension = ".json";

    /// <summary>По коробке (gameMenu_новая игра): и сами карты, и карта на земле. Для удалённой игры не берётся.</summary>
    public static ScenarioData FromSg(string sgPath)
        => new(Path.GetFileNameWithoutExtension(sgPath), MapLooksLoader.Load(sgPath), EventLoader.Load(sgPath));

    /// <summary>Тот же разбор, но над байтами, уже взятыми с сервера (<see cref="SgFile.FromBytes"/>).</summary>
    public static ScenarioData FromSg(string id, SgFile file)
        => new(id, MapLooksLoader.Load(id, file), EventLoader.Load(id, file));

    public static string ToJson(ScenarioData scenario)
    {
        ArgumentNullException.ThrowIfNull(scenario);
        return JsonSerializer.Serialize(new Envelope(Format, Version, scenario.Id, scenario.Looks, scenario.Events), SaveJson.Options);
    }

    public static ScenarioData FromJson(string json)
    {
        Envelope? envelope;
        // Parse errors come out as InvalidDataException, the same type the checks below throw.
        try { envelope = JsonSerializer.Deserialize<Envelope>(json, SaveJson.Options); }
        catch (JsonException ex) { throw new InvalidDataException("сценарий не читается: " + ex.Message, ex); }
        // This also catches a JSON null document, which deserializes to a null envelope. Format
        // must match exactly.
        if (envelope is not { Format: Format, Looks: not null }) throw new InvalidDataException("не сценарий порта");
        // Older versions are read as they are; only newer ones are refused, such as a version 6
        // file under Version 5.
        if (envelope.Version > Version)
            throw new InvalidDataException($"сценарий версии {envelope.Version}, сборка знает до {Version}");
        // idNext is derived from the sorted known spells on every read rather than taken as
        // stored, so files of every version get the same value.
        var learned = GameSession.KnownSpellsSorted(envelope.Looks.Map);
        var looks = envelope.Looks with { Map = GameSession.With(learned, idNext: GameSession.IdNextOf(learned)) };
        // A missing Events section reads as an empty set.
        return new ScenarioData(envelope.Id, looks, envelope.Events ?? ScenarioEventSet.Empty);
    }

    public static string PathOf(string dir, string id) => Path.Combine(dir, id + Extension);

    public static ScenarioData Read(string path) => FromJson(File.ReadAllText(path));

    public static void Write(string path, ScenarioData scenario)
    {
        // GetFullPath comes first because, for a bare file name, GetDirectoryName gives an empty
        // string, which CreateDirectory rejects.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, ToJson(scenario));
    }

    private sealed record Envelope(string Format, int Version, string Id, MapLooks Looks, ScenarioEventSet? Events);
}
