using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace D2.Data.Sound;

/// <summary>
/// Что звучит и когда — музыкальный план игры.
///
/// <para><b>Это не хардкод</b>: план — рабочий файл данных, читаемый при загрузке
/// (cf. <see cref="SoundAssets"/> — опись звуков тоже не вписана в код).</para>
///
/// <para>План отвечает только за <b>выбор</b> дорожки — «какой трек нужен сейчас». Ротация (по кругу,
/// без повторов подряд) — в <see cref="MusicRotation"/>, возврат к прерванной дорожке — в
/// <see cref="MusicReturn"/>.</para>
/// </summary>
public sealed class MusicPlan
{
    /// <summary>Список главного меню.</summary>
    [JsonPropertyName("menu")]
    public IReadOnlyList<string> Menu { get; init; } = [];

    /// <summary>
    /// Списки карт миссии — кольцо миссии. Порядок и повторы внутри списка задают частоту дорожки.
    /// </summary>
    [JsonPropertyName("map")]
    public IReadOnlyList<IReadOnlyList<string>> Map { get; init; } = [];

    /// <summary>
    /// Списки главной карты кампании по типу расы (ключ — номер расы в инвариантной записи).
    /// </summary>
    [JsonPropertyName("capital")]
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Capital { get; init; } = new Dictionary<string, IReadOnlyList<string>>();

    /// <summary>Список баталии — кольцо баталии.</summary>
    [JsonPropertyName("battle")]
    public IReadOnlyList<string> Battle { get; init; } = [];

    /// <summary>Список брифинга.</summary>
    [JsonPropertyName("briefing")]
    public IReadOnlyList<string> Briefing { get; init; } = [];

    /// <summary>Список титров.</summary>
    [JsonPropertyName("credits")]
    public IReadOnlyList<string> Credits { get; init; } = [];

    [JsonPropertyName("fades")]
    public MusicFades Fades { get; init; } = new();

    public static MusicPlan Load(string path)
    {
        // A missing file, or JSON that is literally null, gives an empty plan, and then every
        // rotation step returns null.
        if (!File.Exists(path)) return new MusicPlan();
        return JsonSerializer.Deserialize<MusicPlan>(File.ReadAllText(path)) ?? new MusicPlan();
    }
}

/// <summary>Шаги ротации по кругу — а не «следующий трек»: движок держит одну дорожку за раз.</summary>
public sealed class MusicRotation(MusicPlan plan, Random random)
{
    /// <summary>
    /// -1 means no map list has been chosen yet, so the first NextMap starts from a random list.
    /// </summary>
    private int _mapList = -1;
    private string _lastMap = "";
    private int _capital;
    private int _battle = -1;
    /// <summary>Кольцо карт: идём по кругу с произвольной точки, без повтора подряд.</summary>
    public string NextMap()
    {
        // Empty lists are dropped before indexing, so _mapList counts only non-empty lists. With
        // none left the result is null.
        var lists = plan.Map.Where(l => l.Count > 0).ToList();
        if (lists.Count == 0) return null!;
        _mapList = _mapList < 0 ? random.Next(lists.Count) : (_mapList + 1) % lists.Count;
        var l = lists[_mapList];
        // The last name is excluded whatever list it came from. If a list holds nothing else, for
        // example [A, A] right after A, the whole list is used and A repeats.
        var candidates = l.Where(n => !n.Equals(_lastMap, StringComparison.OrdinalIgnoreCase)).ToList();
        var pool = candidates.Count > 0 ? candidates : l.ToList();
        _lastMap = pool[random.Next(pool.Count)];
        return _lastMap;
    }

    /// <summary>
    /// Кольцо главной карты: дорожки списка расы идут по кругу; счётчик шагов общий для всех рас.
    /// </summary>
    public string NextCapital(int raceType)
    {
        if (!plan.Capital.TryGetValue(raceType.ToString(CultureInfo.InvariantCulture), out var names) ||
            names.Count == 0) return null!;
        // One counter serves every race. Two calls for a race with a 2-track list, then a call for
        // a race with 3 tracks, gives index 2 % 3 = 2, not 0.
        var name = names[_capital % names.Count];
        _capital++;
        return name;
    }

    /// <summary>Кольцо баталии: первый кадр случайный, каждый следующий по кругу.</summary>
    public string NextBattle()
    {
        if (plan.Battle.Count == 0) return null!;
        // The start is random, then it wraps. With 4 tracks and a start of 2 the order is 2, 3, 0,
        // 1.
        _battle = _battle < 0 ? random.Next(plan.Battle.Count) : (_battle + 1) % plan.Battle.Count;
        return plan.Battle[_battle];
    }
}

/// <summary>
/// Временная остановка раздела и собственное возвращение к её точке. Прерывание возврата заменяет его
/// без второй точки: игрок не должен попадать в цепочку «остановка -> возвращение -> новая остановка».
/// </summary>
public sealed class MusicReturn
{
    private bool _temporary;
    private bool _returning;

    public string Track { get; private set; } = "";
    public float At { get; private set; }

    public void Begin(string? nowTrack, float at)
    {
        // Only the first interruption records the point. A new Begin during a stop or during a
        // return keeps the earlier Track and At.
        if (!_temporary && !_returning)
        {
            Track = nowTrack!;
            At = at;
        }
        _temporary = true;
    }

    public bool End()
    {
        // End without a matching Begin returns false, so the caller resumes only on true.
        if (!_temporary) return false;
        _temporary = false;
        _returning = true;
        return true;
    }

    public void Resumed() => _returning = false;
    /// <summary>
    /// Flags are cleared, but Track and At keep their last values.
    /// </summary>
    public void Reset() => _temporary = _returning = false;
}
