using System.Text.RegularExpressions;
using D2.Data.Game;
using D2.Data.Menu;
namespace D2.Data.Ui.Windows;

/// <summary>DLG_SCENARIO_BRIEFING: after a short delay the long mission briefing
///  scrolls up like credits, and a click or key jumps to its end. A scenario
///  without a long briefing shows its description instead, and nothing scrolls.</summary>
public sealed partial class GameBriefingLogic : IWindowLogic, IScreenLogic, IUiTicking
{
    public const string Screen = "DLG_SCENARIO_BRIEFING";
    public const int StartDelayMs = 1500;
    public const int TickMs = 66;
    public const int ButtonStep = 10;
    public const int StartOffset = 45;
    public const int StopBottom = 76;
    private const string Scroll = "TXT_TEXT_SCROLL";
    // Virtual-key codes: space, enter, escape, up, down, page down, page up.
    private static readonly int[] ButtonKeys = [32, 13, 27, 38, 40, 34, 33];
    private readonly Func<string, string> _text;
    private readonly ScenarioInfo _scenario;
    private readonly string _objective;
    private readonly Action<UiScreenState>? _replay;
    private int _waited, _ticks, _pixels, _lastY, _spare;
    private bool _started, _dragging;
    private readonly UiRequests _requests = new();

    /// <summary>Whether the screen was opened from the menu with a replay action.</summary>
    public bool InMenu => _replay != null;
    public GameBriefingLogic(Func<string, string> text, ScenarioInfo scenario, string objective,
        Action<UiScreenState>? replay = null)
    {
        _text = text; _scenario = scenario; _objective = objective; _replay = replay;
    }

    /// <summary>A leading %N% on the long briefing sets how many ticks each pixel
    ///  of scrolling takes; 2 otherwise.</summary>
    public int TicksPerPixel
    {
        get
        {
            // Only a mark at the very start counts, after leading whitespace; a zero mark or none
            // gives 2. With %5% each pixel takes 5 ticks, about 330 ms.
            Match m = Prefix().Match(_scenario.BriefingLong.TrimStart());
            return m.Success && int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) is > 0 and var n
                ? n : 2;
        }
    }
    public int Pixels => _pixels;
    public bool Dragging => _dragging;
    [System.Text.RegularExpressions.GeneratedRegex("^%(\\d{1,2})%")]
    private static partial System.Text.RegularExpressions.Regex Prefix();
    private bool Long => _scenario.BriefingLong.Trim().Length > 0;
    public void Tick(int elapsedMs, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // A scenario without a long briefing never scrolls, so the start delay is not even
        // counted.
        if (!Long) return;
        if (!_started)
        {
            _waited += elapsedMs;
            if (_waited < StartDelayMs) return;
            _started = true;
            // Time past the delay carries into scrolling: 1400 ms waited and then a 200 ms tick
            // leaves 100 ms.
            elapsedMs = _waited - StartDelayMs;
        }
        // At the end, leftover ticks and milliseconds are dropped. While the text height is
        // unknown, scrolling goes on unbounded.
        if (End(ui) is int over && _pixels >= over) { _ticks = 0; _spare = 0; return; }
        _spare += Math.Max(0, elapsedMs);
        // Milliseconds become whole 66 ms ticks and the rest is kept: 150 ms gives 2 ticks and 18
        // ms spare.
        _ticks += _spare / TickMs;
        _spare %= TickMs;
        if (_ticks < TicksPerPixel) return;
        // Only whole pixels move and leftover ticks are kept: 5 ticks at 2 per pixel move 2 pixels
        // and keep 1.
        Move(ui, _ticks / TicksPerPixel);
        _ticks %= TicksPerPixel;
    }
    private void Move(UiScreenState ui, int pixels)
    {
        // Scrolled pixels stay between 0 and the end; the offset falls as they grow, so 100 pixels
        // give -55.
        _pixels = Math.Max(0, _pixels + pixels);
        if (End(ui) is int over) _pixels = Math.Min(_pixels, over);
        ui.SetTextOffset(Scroll, StartOffset - _pixels);
    }
    /// <summary>
    /// A 300-pixel text ends at 45 + 300 - 76 = 269 pixels. The result is null while the height is
    /// not yet known.
    /// </summary>
    private static int? End(UiScreenState ui) => ui.TextHeight(Scroll) is > 0 and var h
        ? Math.Max(0, StartOffset + h - StopBottom) : null;
    public void Press(int x, int y, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        if (ui.Hovered != null) return;
        // First throws when the screen has no scroll element.
        UiRect rect = ui.Screen.Elements.First(e => e.Id == Scroll).Rect;
        if (x >= rect.X && y >= rect.Y && x < rect.X + rect.Width && y < rect.Y + rect.Height)
            (_dragging, _lastY) = (true, y);
        else ToEnd(ui);
    }
    public void Motion(int x, int y, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        if (!_dragging) return;
        // Dragging upward (y falling) gives a positive delta and moves the text further on.
        int delta = _lastY - y;
        _lastY = y;
        if (!Long) return;
        // A drag ends the start delay; automatic scrolling resumes from the dragged position.
        _started = true;
        Move(ui, delta);
    }
    public void Release(int x, int y, UiScreenState ui) => _dragging = false;
    public void DoubleClick(int x, int y, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        if (ui.Hovered == null) ToEnd(ui);
    }
    public void RightPress(int x, int y, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        if (ui.Hovered == null) ToEnd(ui);
    }
    /// <summary>Navigation and confirm keys are left to the screen's buttons; any
    ///  other key jumps to the end of the scroll.</summary>
    public bool Key(int vk, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // Returning false leaves these keys to the screen.
        if (ButtonKeys.Contains(vk)) return false;
        ToEnd(ui);
        return true;
    }
    private void ToEnd(UiScreenState ui)
    {
        if (!Long || End(ui) is not int over) return;
        _started = true;
        Move(ui, over - _pixels);
    }

    public UiRequest? TakeRequest() => _requests.Take();
    public string Summary => $"задание={_scenario.Id.Replace(' ', '_')} длинное={(Long ? 1 : 0)} прокручено={_pixels}";

    /// <summary>The objective given, or the scenario's short briefing when there is none.</summary>
    public string Objective => _objective.Length > 0 ? _objective : _scenario.Briefing;

    /// <summary>The scroll buttons are always handled here; continue only outside the menu.</summary>
    public bool Allows(string element, UiScreenState ui) => element is not ("BTN_SCROLL_UP" or "BTN_SCROLL_DOWN")
        && (InMenu || element != "BTN_CONTINUE");

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // A replay action runs as soon as the screen opens.
        if (_replay == null) ui.SetHidden("BTN_REPLAY", true); else _replay(ui);
        string longText = BriefingLogic.Clean(_scenario.BriefingLong).Trim();
        if (longText.Length > 0)
        {
            string battle = _text("X005TA0832");
            // Marks are replaced after filling, so marks inside the name or objective also become
            // breaks.
            ui.SetText(Scroll, Breaks(UiTemplate.Fill(battle, ("NAME", _scenario.Name), ("BRIEFING", longText),
                ("OBJECTIVE", Objective))));
            ui.SetTextOffset(Scroll, StartOffset);
            ui.SetText("TXT_DESC", "");
        }
        else
        {
            ui.SetText(Scroll, "");
            ui.SetText("TXT_DESC", UiTemplate.Fill(_text("X005TA0517"),
                ("NAME", _scenario.Name), ("DESC", _scenario.Description), ("OBJECTIVE", Objective)));
        }
    }
    /// <summary>Replaces each %N% mark: N from 3 to 7 becomes that many line
    ///  breaks, any other mark is dropped.</summary>
    public static string Breaks(string s) => Marks().Replace(s, m =>
    {
        int n = int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        // "\\n" is a backslash followed by n, not a newline character; %4% gives four such pairs.
        return n is >= 3 and <= 7 ? string.Concat(Enumerable.Repeat("\\n", n)) : "";
    });
    [System.Text.RegularExpressions.GeneratedRegex("%(\\d{1,2})%")]
    private static partial System.Text.RegularExpressions.Regex Marks();

    public void Handle(UiEvent e, UiScreenState ui)
    {
        if (e is UiClicked c) switch (c.Element)
        {
            case "BTN_SCROLL_UP" or "BTN_SCROLL_DOWN":
                _started = true;
                // Up adds 10 scrolled pixels and down takes 10 away; Move keeps the result in
                // range.
                Move(ui, c.Element == "BTN_SCROLL_UP" ? ButtonStep : -ButtonStep);
                break;
            case "BTN_CONTINUE":
                if (!InMenu) _requests.Add(new UiClose());
                break;
            case "BTN_REPLAY" when _replay != null:
                _replay(ui);
                break;
        }
    }
}
