/*
 * Fills the building dialog and closes it on any click. Open writes the building's name,
 * description and icon, then asks To for the unit the building enables and From for that unit's
 * previous stage. Both are recomputed on every read from the session's book and rules. Releases
 * queue a close request that the caller collects through TakeRequest.
 */
using System.Collections.Generic;
using System.Linq;
using D2.Data.Ui;
namespace D2.Data.Ui.Windows;

/// <summary>The building card (video dialog): what the building enables.</summary>
public sealed class BuildingCardLogic(
    WindowContext context, string buildingId, IReadOnlyDictionary<string, BuildingText> texts) : IWindowLogic, D2.Data.Menu.IScreenLogic
{
    public const string Screen = "DLG_R_C_BUILDING";
    private readonly UiRequests _requests = new();
    public UiRequest TakeRequest() => _requests.Take();
    public string Summary => $"постройка={buildingId} даёт={To ?? "-"} из={From ?? "-"}";


    /// <summary>The unit the building enables (its recruitment or upgrade).</summary>
    public string? To
    {
        get
        {
            var book = context.Session.RequireBook();
            var race = context.Player.RaceId;
            // A recruitment entry for the player's race wins; with no rules or no match, the
            // upgrade map is searched. An empty match yields a default pair whose Key is null, so
            // the ?? fallback runs.
            return context.Rules?.EnrollBuildings.FirstOrDefault(p =>
                    p.Value.Equals(buildingId, System.StringComparison.OrdinalIgnoreCase)
                    && context.Rules.UnitRaces.GetValueOrDefault(p.Key, "").Equals(race, System.StringComparison.OrdinalIgnoreCase)).Key
                ?? book.UpgradeBuilding.FirstOrDefault(p => p.Value.Equals(buildingId, System.StringComparison.OrdinalIgnoreCase)).Key;
        }
    }

    /// <summary>The unit upgraded from: the previous stage of the enabled one.</summary>
    public string? From => To is { } to && context.Session.RequireBook().Rules.Units.TryGetValue(to, out var unit)
        && unit.PrevId.Length > 0 ? unit.PrevId : null;

    public void Open(UiScreenState ui)
    {
        System.ArgumentNullException.ThrowIfNull(ui);
        // With no text entry, the id stands in for the name and the description stays empty.
        texts.TryGetValue(buildingId, out var info);
        ui.SetText("TXT_BUILDING_NAME", UiTemplate.Fill(context.Text("X005TA0657"),
            ("NAME", info is null ? buildingId : context.Text(info.NameTxt))));
        ui.SetText("TXT_BUILDING_INFO", info is null ? "" : context.Text(info.DescTxt));
        ui.SetImage("IMG_BUILDING", "IconBld:" + buildingId.ToUpperInvariant(), UiImageAlign.Fit);
        var to = To;
        var from = From;
        var hasUpgrade = from is not null;
        ui.SetHidden("IMG_ARROW", !hasUpgrade);
        ui.SetHidden("IMG_TO", !hasUpgrade);
        // Without an upgrade, the enabled unit, if any, shows alone in IMG_FROM while the arrow
        // and IMG_TO stay hidden.
        ui.SetImage("IMG_FROM", hasUpgrade ? context.Faces.Small(from!) : to is null ? null : context.Faces.Small(to), UiImageAlign.Fit);
        ui.SetImage("IMG_TO", hasUpgrade && to is not null ? context.Faces.Small(to) : null, UiImageAlign.Fit);
    }

    public void Handle(UiEvent e, UiScreenState ui) { }
    public void RightRelease(int x, int y, UiScreenState ui) => Close();
    public void Release(int x, int y, UiScreenState ui) => Close();

    /// <summary>
    /// The count check keeps a single close queued when several releases arrive before the request
    /// is taken.
    /// </summary>
    private void Close() { if (_requests.Count == 0) _requests.Add(new UiClose()); }
}
