using D2.Data.Menu;
using D2.Data.Ui;

namespace D2.Data.Map;

/// <summary>
/// DLG_ISO/TXT_CHAT_AREA — the chat area.
/// <para>
/// Keeps the last 5 lines, each for 10 seconds; the newest one is shown.
/// </para>
/// </summary>
public sealed class IsoChatLogic : IScreenLogic {
    /// <summary>The screen id.</summary>
    public const string Screen = "DLG_ISO";
    public const string Area = "TXT_CHAT_AREA";
    /// <summary>The text id of the line template; %TEXT% is replaced by the message.</summary>
    public const string Format = "X005TA0703";
    public const int Capacity = 5;
    public const long LifetimeMs = 10_000;

    readonly Func<string, string> _text;
    readonly List<(string Line, long ExpiresAtMs)> _lines = [];

    public IsoChatLogic(Func<string, string> text) => _text = text;

    /// <summary>The current lines, oldest first.</summary>
    public IReadOnlyList<string> Lines => [.. _lines.Select(l => l.Line)];

    /// <summary>Shows the newest line.</summary>
    public void Open(UiScreenState ui) => Show(ui);

    public void Handle(UiEvent e, UiScreenState ui) { /* the texts don't react */ }

    /// <summary>Adds a line through the Format template; past Capacity the oldest is dropped.</summary>
    public void Say(string message, long nowMs) {
        // Keeps at most Capacity lines by dropping the oldest before adding.
        if (_lines.Count == Capacity) _lines.RemoveAt(0);
        // The template is fetched on every call; a line said at 2000 ms expires at 12000 ms.
        _lines.Add((_text(Format).Replace("%TEXT%", message, StringComparison.Ordinal), nowMs + LifetimeMs));
    }

    /// <summary>
    /// A line goes at exactly its expiry time; true only if something was removed.
    /// </summary>
    public bool Expire(long nowMs) => _lines.RemoveAll(l => l.ExpiresAtMs <= nowMs) > 0;

    /// <summary>Puts the newest line into the chat area.</summary>
    public void Show(UiScreenState ui) {
        ArgumentNullException.ThrowIfNull(ui);
        // Does nothing on screens without the chat area; with no lines it clears the text to
        // empty.
        if (ui.Screen.Elements.Any(e => e.Id == Area)) ui.SetText(Area, _lines.Count > 0 ? _lines[^1].Line : "");
    }
}
