/*
 * Bundles what a window needs: the session, the viewing player's id, the localized string table
 * and the face names. It also carries optional text tables and a WindowMemory. Text and UnitName
 * fall back to the id when no string exists, and Map and Player are read through the session on
 * each access.
 */
using D2.Data.Play;
using D2.Rules.Map;

namespace D2.Data.Ui.Windows;

public sealed record WindowContext(GameSession Session, string Viewer, IReadOnlyDictionary<string, string> Strings, UnitFaces Faces)
{
    public string Text(string id) => Strings.TryGetValue(id, out var s) ? s : id;

    public string UnitName(string type) => Session.Art.Unit(type)?.NameTxt is { Length: > 0 } key && Strings.TryGetValue(key, out var name) ? name : type;

    public RulesTexts? Rules { get; init; }

    public StackTexts? ItemTexts { get; init; }

    public LeaderNameList? LeaderNames { get; init; }

    /// <summary>
    /// Each new context gets its own memory unless one is passed in, while a with-copy keeps the
    /// same instance.
    /// </summary>
    public WindowMemory Memory { get; init; } = new();

    public MapState Map => Session.Map;

    public MapPlayer Player => Map.Players[Viewer];

    /// <summary>
    /// Reports a sight event for the viewer at zero coordinates, and nothing happens when the
    /// session has no observer.
    /// </summary>
    public void Announce(TurnSightKind kind, string objectId) =>
        Session.Observer?.Happened(new TurnSight(kind, Viewer, 0, 0, objectId));
}

public sealed class WindowMemory
{
    public int CastLevel { get; set; }

    public string BuildBranch { get; set; } = "";

    /// <summary>
    /// Starts at 1, while CastLevel starts at 0 and BuildBranch starts empty.
    /// </summary>
    public int ResearchLevel { get; set; } = 1;
}
