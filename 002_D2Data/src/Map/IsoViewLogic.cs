using D2.Data.Menu;
using D2.Data.Ui;

namespace D2.Data.Map;

/// <summary>
/// DLG_ISO_VIEW — the iso view screen; sets the ISO_OUTLINE background.
/// </summary>
public sealed class IsoViewLogic : IScreenLogic {
    /// <summary>The screen id.</summary>
    public const string Screen = "DLG_ISO_VIEW";
    public const string Outline = "ISO_OUTLINE";

    /// <summary>Sets the outline background.</summary>
    public void Open(UiScreenState ui) {
        ArgumentNullException.ThrowIfNull(ui);
        // Set on every Open; Handle ignores events, so nothing changes it here afterwards.
        ui.SetBackground(Outline);
    }
    public void Handle(UiEvent e, UiScreenState ui) { }
}
