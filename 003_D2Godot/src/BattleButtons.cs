using System;
using System.Linq;

using D2.Data.Battle;
using D2.Data.Gfx;
using D2.Data.Menu;
using D2.Data.Ui;
using D2.Data.Ui.Windows;

namespace D2.Godot;

/// <summary>
/// The battle command deck's turn buttons (BATTLE_N): defend, wait, retreat, and
/// resolve the turn, plus the autobattle and paperdoll toggles and the close button.
/// Each command is enabled only while the battle session allows it.
/// </summary>
public sealed class BattleButtons : IWindowLogic, IScreenLogic
{
    /// <param name="paperdoll">
    /// Whether the <c>BTN_PAPERDOLL</c> toggle is selected. Omitted, it follows
    /// <paramref name="closable"/>, or else the session's finished flag.
    /// (<code>
    /// paperdoll ?? closable ?? session().Finished
    /// </code>)
    /// </param>
    public BattleButtons(
        Func<BattleSession> session, Func<BattleScene>? scene = null,
        Func<bool>? closable = null, Func<bool>? paperdoll = null)
    {
        _session = session;
        _scene = scene;
        _closable = closable;
        _paperdoll = paperdoll;
    }

    // The screen's backdrop art boxes: the current unit's portrait backdrop, the
    // item-bar backdrops and the unit-group backdrops. They are moved to the front of
    // the element order.
    private static readonly string[] Statics =
    [
        "IMG_BIGFACESBG", "IMG_LITEMSBG", "IMG_RITEMSBG",
        "IMG_LUNITGROUPBG", "IMG_RUNITGROUPBG"
    ];

    public UiRequest? TakeRequest() => null;

    public UiScreen Shape(UiScreen screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // Without a scene delegate the default layout applies.
        var layout = _scene?.Invoke().Layout ?? BattleLayout.Default;
        // Only the two right-side group elements move when mirrored, and text elements lose their
        // TextId. OrderBy is stable, so the backdrops keep their relative order at the front and
        // all other elements keep theirs behind them.
        var elements = screen.Elements.Select(e => !layout.Mirrored ||
                e.Id is not ("TOG_RIGHTUNITS" or "IMG_PUNITGROUP_SPOT")
            ? e
            : e with { Rect = layout.Mirror(e.Rect) }
            ).Select(e => e.Kind != UiKind.Text ? e : e with { TextId = null })
            .OrderBy(e => Statics.Contains(e.Id) ? 0 : 1).ToList();
        return screen with { Elements = elements };
    }

    public void Open(UiScreenState ui)
    {
    }

    public void Handle(UiEvent e, UiScreenState ui)
    {
    }

    public bool Allows(string element, UiScreenState ui)
    {
        // The session is read on every check, so the result follows the live battle.
        var allowed = _session().Allowed;
        // Unlisted elements are always allowed. Close falls back to the session's finished flag
        // when no closable delegate is given. Paperdoll tries its own delegate, then closable,
        // then that flag.
        return element switch
        {
            "BTN_DEFEND" => allowed.Contains(BattleCommand.Defend),
            "BTN_WAIT" => allowed.Contains(BattleCommand.Wait),
            "BTN_RETREAT" => allowed.Contains(BattleCommand.Retreat),
            "BTN_RESOLVE" => allowed.Contains(BattleCommand.Resolve),
            "TOG_AUTOBATTLE" => allowed.Contains(BattleCommand.Auto),
            "BTN_CLOSE" => _closable?.Invoke() ?? _session().Finished,
            "BTN_PAPERDOLL" => _paperdoll?.Invoke() ?? _closable?.Invoke() ?? _session().Finished,
            _ => true
        };
    }

    private readonly Func<BattleSession> _session;
    private readonly Func<BattleScene>? _scene;
    private readonly Func<bool>? _closable;
    private readonly Func<bool>? _paperdoll;
}
