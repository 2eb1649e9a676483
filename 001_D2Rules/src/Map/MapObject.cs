namespace D2.Rules.Map;

/// <summary>Неподвижный объект карты.</summary>

public sealed class MapObject
{
    public required string Id { get; init; }

    /// <summary>Тип объекта по коду игры, например RA (дорога).</summary>
    public required string Kind { get; init; }

    public string TypeId { get; init; } = "";

    /// <summary>
    /// X and Y are the map cell, and the map's road lookup uses exactly this pair.
    /// </summary>
    public int X { get; init; }

    public int Y { get; init; }

    /// <summary>Количество ресурса объекта.</summary>
    public int Resource { get; init; }
}

/// <summary>
/// Each entry names the destroyed stack, who destroyed it, and its template id.
/// </summary>
public sealed record DestroyedStack(
    string StackId,
    string KillerId,
    string TemplateId);

public sealed record MapTomb(
    string Id,
    int X,
    int Y,
    IReadOnlyList<TombEntry> Entries);
