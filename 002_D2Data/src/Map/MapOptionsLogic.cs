/*
 * Drives the map-options dialog by holding one clamped MapSettings value and replacing it with
 * record copies when a checkbox, spin or preset changes. Open fills the row captions, hides the
 * game-only buttons and then calls Show, which pushes the current settings into every control;
 * Resume repeats only Show. Handle routes each event through the Toggles and Spins tables into
 * Change, which calls the caller's callback only when the clamped result differs. Preset buttons
 * instead queue a confirmation that the host collects with TakeRequest, and Tick updates the help
 * line when the hover moves.
 */
namespace D2.Data.Map;

using D2.Data.Menu;
using D2.Data.Ui;
using D2.Data.Ui.Windows;

/// <summary>The map-options dialog: translated row labels, checkbox toggles and spin controls bound to
/// <see cref="MapSettings"/>, the Low End / High End presets behind a confirmation, and the row help
/// text shown for the hovered control.</summary>
public sealed class MapOptionsLogic : IWindowLogic, IScreenLogic, IUiTicking
{
    /// <summary>
    /// Element name of the dialog screen itself.
    /// </summary>
    public const string Screen = "DLG_OPTIONS";
    /// <summary>
    /// Open hides these buttons when the logic was created with inGame false.
    /// </summary>
    public static readonly string[] GameButtons = ["BTN_SAVE", "BTN_LOAD", "BTN_EXPORT", "BTN_QUIT"];

    private const string AiToggle = "TOG_PLAYAIISOANIM", SummaryToggle = "TOG_SHOWTURNSUMMARY", Help = "TXT_HELP";
    private const string FlipToggle = "TOG_FLIPBATTLE";
    private const string LowEnd = "BTN_LOWEND", HighEnd = "BTN_HIGHEND";

    /// <summary>
    /// Each row names a caption element, the text key written into it, an optional help key and the
    /// controls whose hover shows that help. Rows with a null help key are headings with no
    /// controls. Rows with an empty label only attach help to the preset buttons.
    /// </summary>
    public static readonly Row[] Rows =
    [
        new("TXT_FX_VOLUME", "X005TA0410", "X005TA0840", "BTN_FX_LEFT", "BTN_FX_RIGHT"),
        new("TXT_MUSIC_VOLUME", "X005TA0411", "X005TA0841", "BTN_MUSIC_LEFT", "BTN_MUSIC_RIGHT"),
        new("TXT_UNIT_MOVEMENT", "X005TA0412", "X005TA0842", "BTN_PLAYER_LEFT", "BTN_PLAYER_RIGHT"),
        new("TXT_OPPONENT_MOVEMENT", "X005TA0413", "X005TA0843", "BTN_OPPONENT_LEFT", "BTN_OPPONENT_RIGHT"),
        new("TXT_SCROLL_SPEED", "X005TA0414", "X005TA0844", "BTN_SCROLL_LEFT", "BTN_SCROLL_RIGHT"),
        new("TXT_BATTLE_SPEED", "X005TA0700", "X005TA0845", "BTN_BATSPEED_LEFT", "BTN_BATSPEED_RIGHT"),
        new("TXT_ACKNO", "X005TA0760", "X005TA0846", "BTN_ACKNOLEFT", "BTN_ACKNORIGHT"),
        new("TXT_AUDIORGN", "X005TA0759", "X005TA0847", "BTN_AUDIRGN_LEFT", "BTN_AUDIRGN_RIGHT"),
        new("TXT_CONFIRM_EOT", "X005TA0415", "X005TA0848", "TOG_CONFIRM_EOT"),
        new("TXT_AUTOSAVE", "X005TA0416", "X005TA0849", "TOG_AUTOSAVE"),
        new("TXT_BATTLEANIM", "X005TA0701", "X005TA0850", "TOG_BATTLEANIM"),
        new("TXT_ANIMISO", "X005TA0706", "X005TA0851", "TOG_ANIMISO"),
        new("TXT_LOWENDVIDCARD", "X005TA0741", "X005TA0852", "TOG_LOWENDVIDCARD"),
        new("TXT_SMOOTHSCROLL", "X005TA0771", "X005TA0853", "TOG_SMOOTHSCROLL"),
        new("TXT_STACKSMOOTHSCROLL", "X005TA0826", "X005TA0854", "TOG_STACKSMOOTHSCROLL"),
        new("TXT_ISOHIGHLIGHT", "X005TA0762", "X005TA0855", "TOG_ISOHIGHLIGHT"),
        new("TXT_PATHBATTLE", "X005TA0765", "X005TA0856", "TOG_PATHBATTLE"),
        new("TXT_ISOCLOUDS", "X005TA0817", "X005TA0857", "TOG_ISOCLOUDS"),
        new("TXT_TITLE", "X005TA0419", null),
        new("TXT_GAMESETTINGS", "X005TA0834", null),
        new("TXT_GRAPHICS", "X005TA0835", null),
        new("TXT_SOUNDMUSIC", "X005TA0836", null),
        new("TXT_PERFORMANCE", "X005TA0837", null),
        new("", "", "X005TA0861", LowEnd),
        new("", "", "X005TA0862", HighEnd),
        new("TXT_HIGHALPHA", "X005TA0865", "X005TA0866", "TOG_HIGHALPHA"),
        new("TXT_INVERSEDPALMAP", "X005TA0889", "X005TA0890", "TOG_INVERSEDPALMAP"),
        new("TXT_PLAYAIISOANIM", "X005TA0933", "X005TA0934", AiToggle),
        new("TXT_FLIPBATTLE", "X160TA0015", "X160TA0016", FlipToggle),
        new("TXT_SHOWTURNSUMMARY", "X160TA0024", "X160TA0025", SummaryToggle),
    ];
    public sealed record Row(string Label, string Text, string? HelpText, params string[] Controls);

    /// <summary>
    /// Each entry binds a checkbox element to one boolean of MapSettings; Set returns a changed
    /// copy made with a with-expression.
    /// </summary>
    private static readonly Toggle[] Toggles =
    [
        new(AiToggle, s => s.PlayAiMoves, (s, v) => s with { PlayAiMoves = v }),
        new(SummaryToggle, s => s.ShowTurnSummary, (s, v) => s with { ShowTurnSummary = v }),
        new(FlipToggle, s => s.FlippedBattle, (s, v) => s with { FlippedBattle = v }),
        new("TOG_ANIMISO", s => s.AnimatedIso, (s, v) => s with { AnimatedIso = v }),
        new("TOG_ISOHIGHLIGHT", s => s.IsoHighlight, (s, v) => s with { IsoHighlight = v }),
        new("TOG_ISOCLOUDS", s => s.IsoClouds, (s, v) => s with { IsoClouds = v }),
        new("TOG_BATTLEANIM", s => s.BattleAnim, (s, v) => s with { BattleAnim = v }),
        new("TOG_AUTOSAVE", s => s.AutoSave, (s, v) => s with { AutoSave = v }),
        new("TOG_CONFIRM_EOT", s => s.ConfirmEndOfTurn, (s, v) => s with { ConfirmEndOfTurn = v }),
        new("TOG_SMOOTHSCROLL", s => s.SmoothScroll, (s, v) => s with { SmoothScroll = v }),
        new("TOG_STACKSMOOTHSCROLL", s => s.StackSmoothScroll, (s, v) => s with { StackSmoothScroll = v }),
        new("TOG_LOWENDVIDCARD", s => s.LowEndVideoCard, (s, v) => s with { LowEndVideoCard = v }),
        new("TOG_HIGHALPHA", s => s.HighAlpha, (s, v) => s with { HighAlpha = v }),
        new("TOG_PATHBATTLE", s => s.PathBattle, (s, v) => s with { PathBattle = v }),
        new("TOG_INVERSEDPALMAP", s => s.InversedPalMap, (s, v) => s with { InversedPalMap = v }),
    ];

    private static readonly string[] VolumeLabels = ["X005TA0110", "X005TA0111", "X005TA0112", "X005TA0113"];
    private static readonly string[] SpeedLabels = ["X005TA0114", "X005TA0115", "X005TA0116"];
    private static readonly string[] SlowFastLabels = ["X005TA0117", "X005TA0118", "X005TA0119"];
    /// <summary>
    /// Steps holds the allowed setting values and Labels the caption keys, both reached by the same
    /// option index. SPIN_BATTLE_SPEED uses the three slow/fast keys plus one more, giving four
    /// captions.
    /// </summary>
    private static readonly Spin[] Spins =
    [
        new("SPIN_FX_VOLUME", MapSettings.FxSteps, VolumeLabels, s => s.FxVolume, (s, v) => s with { FxVolume = v }),
        new("SPIN_MUSIC_VOLUME", MapSettings.MusicSteps, VolumeLabels, s => s.MusicVolume, (s, v) => s with { MusicVolume = v }),
        new("SPIN_MOVEMENT_SPEED", MapSettings.SpeedSteps, SpeedLabels, s => s.PlayerSpeed, (s, v) => s with { PlayerSpeed = v }),
        new("SPIN_OPPONENT_SPEED", MapSettings.SpeedSteps, SpeedLabels, s => s.OpponentSpeed, (s, v) => s with { OpponentSpeed = v }),
        new("SPIN_SCROLL_SPEED", MapSettings.ScrollSteps, SlowFastLabels, s => s.ScrollSpeed, (s, v) => s with { ScrollSpeed = v }),
        new("SPIN_BATTLE_SPEED", MapSettings.BattleSteps, [.. SlowFastLabels, "X005TA0767"], s => s.BattleSpeed, (s, v) => s with { BattleSpeed = v }),
        new("SPIN_ACKNO", MapSettings.AckSteps, VolumeLabels, s => s.Acknowledgements, (s, v) => s with { Acknowledgements = v }),
        new("SPIN_AUDIORGN", MapSettings.RegionSteps, ["X005TA0812", "X005TA0813", "X005TA0814", "X005TA0815"], s => s.AudioRegions, (s, v) => s with { AudioRegions = v }),
    ];

    /// <summary>
    /// Receives the new settings after each change that survives clamping and differs from the old
    /// value.
    /// </summary>
    private readonly Action<MapSettings> changed;
    /// <summary>
    /// Turns a text key into the string shown; used for captions, help and the preset questions.
    /// </summary>
    private readonly Func<string, string> text;
    private readonly bool inGame;
    private readonly UiRequests _requests = new();

    /// <summary>
    /// The starting settings are clamped but not reported through changed.
    /// </summary>
    public MapOptionsLogic(MapSettings settings, Action<MapSettings> changed, Func<string, string> text, bool inGame = true)
    {
        this.changed = changed; this.text = text; this.inGame = inGame;
        Settings = settings.Clamped();
    }

    /// <summary>
    /// Only Change replaces this after construction.
    /// </summary>
    public MapSettings Settings { get; private set; }

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // Rows with an empty Label are skipped because they have no caption element.
        foreach (var row in Rows)
            if (row.Label.Length > 0) ui.SetText(row.Label, text(row.Text));
        foreach (var control in GameButtons) ui.SetHidden(control, !inGame);
        Show(ui);
    }

    public void Resume(UiScreenState ui) => Show(ui);

    /// <summary>
    /// Hands the host the next request from the internal queue.
    /// </summary>
    public UiRequest? TakeRequest() => _requests.Take();

    public void Handle(UiEvent e, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        switch (e)
        {
            // Preset buttons change nothing directly; they queue a question and the preset is
            // applied only from its callback.
            case UiClicked c when c.Element is LowEnd or HighEnd:
                var low = c.Element == LowEnd;
                _requests.Add(new UiAsk(text(low ? "X005TA0863" : "X005TA0864"),
                    () => Change(Settings.Preset(low))));
                break;
            case UiToggled t:
                var toggle = Toggles.FirstOrDefault(x => x.Element == t.Element);
                // Toggle events for elements not listed in Toggles are ignored.
                if (toggle is null) break;
                Change(toggle.Set(Settings, t.Checked));
                Labels(ui);
                break;
            case UiSpinChanged s:
                var spin = Spins.FirstOrDefault(x => x.Element == s.Element);
                // Option indexes Steps: on a spin with three steps, Option 2 stores Steps[2],
                // while Option 3 is dropped with no change.
                if (spin is null || s.Option >= spin.Steps.Length) break;
                Change(spin.Set(Settings, spin.Steps[s.Option]));
                Labels(ui);
                break;
        }
    }

    /// <summary>
    /// Last hovered element seen by Tick; null before any hover and while nothing is hovered.
    /// </summary>
    private string? _hovered;

    /// <summary>Shows the help text of the row owning the hovered control, or clears it.</summary>
    public void Tick(int elapsedMs, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // Returning early while the hover is unchanged keeps the help text from being rewritten
        // every tick.
        if (ui.Hovered == _hovered) return;
        _hovered = ui.Hovered;
        // The first row with help whose Controls contains the element wins; heading rows are
        // excluded, and an element listed by no row clears the help line.
        var row = _hovered is null ? null : Rows.FirstOrDefault(r => r.HelpText is not null && r.Controls.Contains(_hovered));
        ui.SetText(Help, row?.HelpText is { } t ? text(t) : "");
    }

    private void Change(MapSettings next)
    {
        // Settings changed with a with-expression compare by value here, so an event that leaves
        // the clamped settings as they were neither replaces Settings nor calls changed.
        next = next.Clamped();
        if (next == Settings) return;
        Settings = next; changed(next);
    }

    private void Show(UiScreenState ui)
    {
        foreach (var t in Toggles) ui.SetChecked(t.Element, t.Get(Settings));
        // MapSettings.Step turns the stored value back into an option index, used both for the
        // spin position and for the caption lookup in Labels.
        foreach (var s in Spins) ui.SetSpin(s.Element, s.Steps.Length, MapSettings.Step(s.Steps, s.Get(Settings)));
        Labels(ui);
    }

    private void Labels(UiScreenState ui)
    {
        // The caption index comes from the same Step call, so each Labels array needs an entry for
        // every index Step can return for its Steps.
        foreach (var s in Spins)
            ui.SetText(s.Element, text(s.Labels[MapSettings.Step(s.Steps, s.Get(Settings))]));
    }

    /// <summary>
    /// Getter and copy-returning setter for one checkbox-backed boolean.
    /// </summary>
    private sealed record Toggle(string Element, Func<MapSettings, bool> Get, Func<MapSettings, bool, MapSettings> Set);
    /// <summary>
    /// Steps are setting values; Labels are text keys matched to Steps by position.
    /// </summary>
    private sealed record Spin(string Element, int[] Steps, string[] Labels, Func<MapSettings, int> Get, Func<MapSettings, int, MapSettings> Set);
}
