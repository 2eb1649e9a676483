using D2.Data.Menu;
using D2.Data.Ui;
using D2.Data.Ui.Windows;
using D2.Rules.Map;

namespace D2.Data.Map;

/// <summary>What the "Thinking of moves" dialog shows: the lord whose turn the AI takes,
/// or none so the dialog stands blank.</summary>
public sealed record AiWaitState(string? LordFace)
{
    /// <summary>A blank stand-in, for when progress is not under way.</summary>
    public static readonly AiWaitState Empty = new((string?)null);
}

/// <summary>The "Thinking of moves" dialog (DLG_STRAT_WAIT): shows the acting lord's portrait.</summary>
public sealed class AiWaitLogic(Func<AiWaitState> state) : IScreenLogic
{
    /// <summary>The wait dialog's screen id.</summary>
    public const string Screen = "DLG_STRAT_WAIT";
    /// <summary>LBM id of the default neutral lord (LORDNEL01.lbm), for an unresolvable player.</summary>
    public const string NeutralLord = "Lords:LORDNEL01";

    /// <inheritdoc />
    public void Open(UiScreenState ui) => Refresh(ui);

    /// <inheritdoc />
    public void Handle(UiEvent e, UiScreenState ui) { }

    /// <summary>Keeps the screen in step with the current state — the portrait shown, the leader
    /// card left without image or name.</summary>
    public void Refresh(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // The state is read on every refresh, so calling this again picks up the current lord. A
        // null face leaves the portrait blank, as AiWaitState.Empty does.
        ui.SetImage("IMG_LORD_FACE", state().LordFace, UiImageAlign.Fit);
        // The AI wait panel has no leader card—force-clear any state a previous visit left.
        ui.SetImage("IMG_LEADER", null, UiImageAlign.Fit);
        ui.SetText("TXT_LEADER_NAME", "");
    }

    /// <summary>The warlord's large portrait for a playable race; the neutral lord when unresolvable.</summary>
    public static string LordFace(MapPlayer player, Play.GameBook book)
    {
        ArgumentNullException.ThrowIfNull(player);
        ArgumentNullException.ThrowIfNull(book);
        // An unknown or unplayable race falls back to the neutral lord, so the dialog still shows
        // a face.
        return book.Economy.Races.TryGetValue(player.RaceId, out RaceInfo race) && race.Playable
            ? LordFaces.Large(race.RaceType, player.Face) : NeutralLord;
    }
}
