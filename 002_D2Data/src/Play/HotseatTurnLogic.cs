using D2.Data.Game;
using D2.Data.Menu;
using D2.Data.Ui;
using D2.Rules.Map;

namespace D2.Data.Play;

/// <summary>
/// The notice shown when play passes to another human on the same machine. There are three
/// texts: <c>X005TA0718</c> for a turn, <c>X005TA0724</c> for a message (%NAME% and %RACE% of
/// the sender), and <c>X005TA0893</c> for a defence (%TARGETNAME%, what was attacked). The
/// face shown is the race portrait of the player the notice is addressed to.
/// </summary>
public sealed class HotseatTurnLogic : IScreenLogic
{
    public const string TurnText = "X005TA0718";
    public const string MessageText = "X005TA0724";
    public const string DefendText = "X005TA0893";
    private readonly MapPlayer _player;
    private readonly GameCatalog _catalog;
    private readonly Func<string, string> _text;

    /// <param name="player">The player the notice is addressed to: the human whose turn comes.</param>
    /// <param name="sender">The player a message notice names; the other notices name <paramref name="player"/>.</param>
    public HotseatTurnLogic(MapPlayer player, GameCatalog catalog, Func<string, string> text,
        HotseatCall call = HotseatCall.Turn, MapPlayer? sender = null, string target = "")
    {
        _player = player;
        _catalog = catalog;
        _text = text;
        Call = call;
        _sender = sender;
        _target = target;
    }

    /// <summary>Which of the three this player is being shown.</summary>
    public HotseatCall Call { get; }

    private readonly MapPlayer? _sender;
    private readonly string _target;

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // Only a message notice names someone other than the addressee; a missing sender falls
        // back to the addressee.
        var sender = Call == HotseatCall.Message && _sender != null ? _sender : _player;
        var name = _text(Call switch { HotseatCall.Message => MessageText, HotseatCall.Defend => DefendText, _ => TurnText })
            .Replace("%NAME%", sender.Name.Trim())
            .Replace("%RACE%", RaceOf(sender) is { } race ? _text(race.NameText) : "")
            .Replace("%TARGETNAME%", Call == HotseatCall.Message ? _player.Name.Trim() : _target);
        ui.SetText("TXT_TEXT", name);
        // With no matching race the face image is left as it was.
        if (RaceOf(_player) is { } played)
            ui.SetImage("IMG_FACE",
                $"DLG_HOTSEAT_LOBBY_RACE_FACE{played.Code}{Math.Clamp(_player.Face, 0, 3) + 1}N",
                UiImageAlign.Fit);
    }

    public void Handle(UiEvent e, UiScreenState ui)
    {
    }

    private D2.Data.Game.RaceInfo? RaceOf(MapPlayer p)
        => _catalog.Races.FirstOrDefault(r => r.Id.Equals(p.RaceId, StringComparison.OrdinalIgnoreCase));
}
