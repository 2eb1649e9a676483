namespace D2.Data.Map;

/// <summary>
/// A single rod-road center: an id, its (X, Y) position and the owner.
/// </summary>
public sealed record RodLook(
    string Id,
    int X,
    int Y,
    string Owner);

/// <summary>
/// A single landmark center: an id, its (X, Y) position and its type.
/// </summary>
public sealed record LandmarkLook(
    string Id,
    int X,
    int Y,
    string Type);

/// <summary>
/// A single mountain-blocking rect. Width+Height = extent.
/// Race says which world this rule applies to (see <see cref="RaceCode"/>).
/// </summary>
public sealed record MountainLook(
    int Id,
    int X,
    int Y,
    int Width,
    int Height,
    int Image,
    int Race)
{
    /// <summary>2-char race code for a race number.</summary>
    public static string RaceCode(int race) => race switch
    {
        0 => "HU",
        1 => "UN",
        2 => "HE",
        3 => "DW",
        5 => "EL",
        _ => "NE",
    };
}

/// <summary>
/// A single road-tile look: the tile id and the world tile at (X, Y).
/// <paramref name="Index"/> is the secondary index; <paramref name="Variant"/> the per-look variant.
/// </summary>
public sealed record RoadLook(
    string Id,
    int X,
    int Y,
    int Index,
    int Variant);
