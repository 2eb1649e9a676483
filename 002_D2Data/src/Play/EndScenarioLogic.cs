using D2.Data.Game;
using D2.Data.Menu;
using D2.Data.Ui;
using D2.Data.Ui.Windows;

namespace D2.Data.Play;

/// <summary>
/// The epilogue screen after a scenario battle. The scroller holds the
/// epilogue text for the outcome, the picture plays the win or lose video,
/// and the end track is requested with a 750 ms fade. Replay stays greyed
/// out until the track has finished, then plays it again.
/// </summary>
public sealed class EndScenarioLogic : IWindowLogic, IScreenLogic, ITuneListener
{
    private const string Text = "TXT_TEXT_SCROLL";
    private const string Picture = "IMG_END_LOSE";
    private const string Replay = "BTN_REPLAY";
    public const int MusicFadeMs = 750;
    private readonly UiRequests _requests = new();
    private readonly bool _won;
    private readonly ScenarioInfo? _scenario;
    private readonly Func<string, string> _text;

    public EndScenarioLogic(bool won, ScenarioInfo? scenario, Func<string, string> text)
    {
        _won = won;
        _scenario = scenario;
        _text = text;
        // This is worked out once here, so the track stays fixed for the life of the screen.
        Sound = GameEnd.EpilogueSound(_won, _scenario);
    }

    /// <summary>The track to play (null: no ending, no music).</summary>
    public string? Sound { get; }

    public UiRequest? TakeRequest() => _requests.Take();
    public string Summary => "эпилог звук=" + (Sound ?? "-");

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // Without an ending the scroller is cleared rather than filled with the template around
        // empty text.
        var raw = _scenario is { HasEnding: true }
            ? (_won ? _scenario.WinText : _scenario.LoseText)
            : "";
        ui.SetText(Text, raw.Length == 0
            ? "" : GameEnd.Epilogue(_text(GameEnd.EpilogueTemplate), raw));
        // When the scenario is null or names no video, the picture is left as it is.
        var video = _won ? _scenario?.WinVideo ?? "" : _scenario?.LoseVideo ?? "";
        if (video.Length > 0)
            ui.SetVideo(Picture, video, false);
        ui.SetEnabled(Replay, false); // until the track has played once
        if (Sound != null)
            _requests.Add(new UiTune(Sound, MusicFadeMs));
    }

    public void Handle(UiEvent e, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        switch (e)
        {
            case UiClicked { Element: "BTN_SCROLL_UP" }:
                ui.SetScroll(Text, ui.ScrollOf(Text) - 1);
                break;
            case UiClicked { Element: "BTN_SCROLL_DOWN" }:
                ui.SetScroll(Text, ui.ScrollOf(Text) + 1);
                break;
            case UiClicked { Element: Replay }:
                // Checking the enabled state and then disabling it means a second click cannot
                // queue another track before TuneEnded.
                if (Sound == null || !ui.IsEnabled(Replay))
                    break;
                ui.SetEnabled(Replay, false);
                _requests.Add(new UiTune(Sound, 0));
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// One full pass finished: let Replay back in.
    /// </summary>
    public void TuneEnded(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // With no track, Replay stays greyed out for good.
        if (Sound != null)
            ui.SetEnabled(Replay, true);
    }
}
