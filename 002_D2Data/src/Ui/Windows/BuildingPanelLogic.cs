namespace D2.Data.Ui.Windows;

using D2.Data.Menu;

/// <summary>SCREENS:DLG_BUILDING — the building's own little dialog
/// (MenuPurch.DlgOpenBuildPanel): the building's picture and its name (the type id when the
/// rules name none), with Отчет / Опции / Журнал квестов disabled.
/// </summary>
public sealed class BuildingPanelLogic(WindowContext context, string buildingId) : IScreenLogic
{
    public const string Screen = "DLG_BUILDING";

    /// <summary>The building (upper-case type id, e.g. Leader, WitchHut).</summary>
    public string BuildingId { get; } = buildingId;

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // Only the picture key is upper-cased. The name lookup below uses BuildingId exactly as
        // given.
        ui.SetImage("IMG_BUILDING", "IconBld:" + BuildingId.ToUpperInvariant(), UiImageAlign.Fit);
        // The raw id is shown when there are no rules or the rules name no text for it.
        ui.SetText("TXT_BUILDING", context.Rules?.BuildingNames.TryGetValue(BuildingId, out string? key) == true
            ? context.Text(key)
            : BuildingId);
        foreach (string disabled in new[] { "BTN_REPORT", "BTN_OPTIONS", "BTN_QUESTLOG" })
            ui.SetEnabled(disabled, false);
    }

    public void Handle(UiEvent e, UiScreenState ui)
    {
    }

    /// <summary>
    /// Every element is refused on this dialog.
    /// </summary>
    public bool Allows(string element, UiScreenState ui) => false;
}
