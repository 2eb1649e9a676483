using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace D2.Data.Sound;

/// <summary>Звуки движения и стадии боя одного юнита.</summary>
public sealed record UnitSoundInfo
{
    /// <summary>Звук атаки.</summary>
    [JsonPropertyName("attack")] public string Attack { get; init; } = "";
    [JsonPropertyName("attackFrame")] public int AttackFrame { get; init; }
    [JsonPropertyName("hitFrame")] public int HitFrame { get; init; }
    /// <summary>
    /// «Спецэффект»: без <c>.lst</c> — единственная реплика; с <c>.lst</c> — одна случайная из списка.
    /// </summary>
    [JsonPropertyName("effect")] public string Effect { get; init; } = "";
    [JsonPropertyName("effectFrame")] public int EffectFrame { get; init; }
    /// <summary>Звук удара.</summary>
    [JsonPropertyName("hit")] public string Hit { get; init; } = "";
    /// <summary>Звук получения повреждений.</summary>
    [JsonPropertyName("hurt")] public string Hurt { get; init; } = "";
    /// <summary>Звук перемещения юнита.</summary>
    [JsonPropertyName("walk")] public string Walk { get; init; } = "";
}

/// <summary>
/// Привязка звуков к юнитам: звук каждого поля — имя файла или список <c>*.lst</c>.
/// </summary>
public sealed class UnitSounds
{
    /// <summary>Звуковая настройка каждого юнита.</summary>
    [JsonPropertyName("units")] public IReadOnlyDictionary<string, UnitSoundInfo> Units { get; init; }
        = new Dictionary<string, UnitSoundInfo>();
    /// <summary>Списки <c>*.lst</c>: ключ — имя списка без расширения.</summary>
    [JsonPropertyName("lists")] public IReadOnlyDictionary<string, IReadOnlyList<string>> Lists { get; init; }
        = new Dictionary<string, IReadOnlyList<string>>();
    /// <summary>
    /// A missing file, or JSON null, yields empty tables. Every lookup then finds nothing.
    /// </summary>
    public static UnitSounds Load(string path) => File.Exists(path)
        ? JsonSerializer.Deserialize<UnitSounds>(File.ReadAllText(path)) ?? new UnitSounds()
        : new UnitSounds();

    /// <summary>Звуки передвижения и стадии боя юнита, если он есть в описи.</summary>
    public UnitSoundInfo? Of(string unitId) => Units.GetValueOrDefault(unitId.ToUpperInvariant());

    /// <summary>
    /// Имя конкретного воспроизведения: обычный файл возвращается как есть, а
    /// <c>*.lst</c> становится одной выбранной записью списка. Отсутствующие и пустые списки
    /// не подменяются: результат — <c>null</c>.
    /// </summary>
    public string? Pick(string? field, Func<int, int> random)
    {
        ArgumentNullException.ThrowIfNull(random);
        if (string.IsNullOrWhiteSpace(field)) return null;
        // The ".lst" test ignores case, and plain names come back upper-cased. The list key is the
        // name without its last four characters, upper-cased ("Orc.lst" → "ORC"), so Lists keys
        // must be stored in upper case to match.
        if (!field.EndsWith(".LST", StringComparison.OrdinalIgnoreCase)) return field.ToUpperInvariant();
        // random gets the list length and must return an index from 0 to length - 1. Entries are
        // returned as stored, without upper-casing.
        return Lists.TryGetValue(field[..^4].ToUpperInvariant(), out var names) && names.Count > 0
            ? names[random(names.Count)] : null;
    }
    /// <summary>
    /// Every name a field can produce, upper-cased. An unknown list or a blank field gives no
    /// names.
    /// </summary>
    public IEnumerable<string> NamesOf(string? field)
    {
        if (string.IsNullOrWhiteSpace(field)) return [];
        return field.EndsWith(".LST", StringComparison.OrdinalIgnoreCase)
            ? (Lists.TryGetValue(field[..^4].ToUpperInvariant(), out var names)
                ? names.Select(n => n.ToUpperInvariant())
                : [])
            : [field.ToUpperInvariant()];
    }
    /// <summary>
    /// Hurt and walk are never reported here, and one name can yield several roles.
    /// </summary>
    public IEnumerable<string> RolesOf(string unitType, string name)
    {
        var info = Of(unitType);
        if (info == null) yield break;
        var n = name.ToUpperInvariant();
        if (NamesOf(info.Attack).Contains(n)) yield return "attack";
        if (NamesOf(info.Effect).Contains(n)) yield return "effect";
        if (NamesOf(info.Hit).Contains(n)) yield return "hit";
    }
    /// <summary>
    /// Each set is built on first use and then kept, so later changes to Units are not seen.
    /// </summary>
    private HashSet<string>? _unitNames, _walkNames;

    /// <summary>Имя принадлежит звуку атаки, эффекта, удара или повреждения любого юнита.</summary>
    public bool IsUnitSound(string name)
    {
        // Hurt counts here, unlike in RolesOf.
        _unitNames ??= Units.Values.SelectMany(u => NamesOf(u.Attack).Concat(NamesOf(u.Effect))
            .Concat(NamesOf(u.Hit)).Concat(NamesOf(u.Hurt)))
            .ToHashSet();
        return _unitNames.Contains(name.ToUpperInvariant());
    }
    /// <summary>
    /// Имя принадлежит звуку передвижения любого юнита.
    /// </summary>
    public bool IsWalkSound(string name)
    {
        _walkNames ??= Units.Values.SelectMany(u => NamesOf(u.Walk)).ToHashSet();
        return _walkNames.Contains(name.ToUpperInvariant());
    }
}
