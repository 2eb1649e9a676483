/*
 * Builds the logic for two pre-game menu screens from a shared MenuContext. The briefing is
 * created only when the setup has a scenario, and it plays the chapter's or the race's briefing
 * film. The lord window writes the name, face, lord category, difficulty and imported leader
 * straight into context.Setup as the player acts. Dialog opens and click sounds are queued in
 * _requests for the host to collect through TakeRequest. Face clicks are locked from the click
 * until the face element's film ends.
 */
using D2.Data.Leaders;
using D2.Data.Sound;
using D2.Data.Ui;
using D2.Data.Ui.Windows;
namespace D2.Data.Menu;

/// <summary>The briefing: the briefing picture and the mission's text, then one press to go.</summary>
internal static class BriefingLogic
{
    /// <summary>The element the briefing film plays in.</summary>
    private const string Video = "IMG_BRIEFING";

    public static IScreenLogic Create(MenuContext context)
    {
        var info = context.Setup.Scenario;
        // Gives no screen when there is no scenario; a text key with no string is shown as the key
        // itself.
        return info == null ? null : new GameBriefingLogic(key => context.Strings.TryGetValue(key, out var text) ? text : key, info, "",
            ui => PlayVideo(context, ui));
    }

    /// <summary>The chapter's own opening film, else the race's.</summary>
    private static void PlayVideo(MenuContext context, UiScreenState ui)
    {
        // The chapter film is used only if the scenario belongs to a chapter and that chapter's
        // film name is non-empty; otherwise the race's film is used.
        var film = context.Setup.Scenario is { } scenario && context.Catalog.ChapterOf(scenario.Id) is { } chapter && chapter.Chapter.BriefingVideo.Length > 0
            ? chapter.Chapter.BriefingVideo
            : context.Catalog.Race(context.Setup.Race).BriefingVideo;
        // When both names are empty, no film is set.
        if (film.Length > 0) ui.SetVideo(Video, film);
    }

    /// <summary>The text with carriage returns and underscores removed.</summary>
    internal static string Clean(string text) => text.Replace("\r", "").Replace("_", "");
}

/// <summary>The lord: name, face, lord type, difficulty and an imported leader.</summary>
internal sealed class ChooseLordLogic(MenuContext context) : IWindowLogic
{
    /// <summary>The number of faces to cycle through.</summary>
    private const int Faces = 4;

    private const string Face = "BTN_FACE";
    private const string Title = "X005TA0830";
    private readonly UiRequests _requests = new();

    /// <summary>The file the last leader was read from, remembered between openings.</summary>
    private string _importFile = "";

    public void Open(UiScreenState ui)
    {
        var setup = context.Setup;
        var race = context.Catalog.Race(setup.Race);
        ui.SetUnderlay($"DLG_CHOOSE_LORD_{race.Art}_BG");
        ui.SetText("TXT_TITLE", context.Text(Title));
        // Defaults only an unset name, so a name typed earlier survives reopening.
        setup.LordName ??= context.SystemName;
        ui.SetText("EDIT_LORD_NAME", setup.LordName);
        ShowFace(ui);
        ReadGroups(ui);
        var importable = context.LeadersDir.Length > 0 && LeaderStore.List(context.LeadersDir).Count > 0;
        // An imported leader is dropped if the race no longer matches or no leader files are
        // listed.
        if (setup.ImportedLeader is { } leader && (leader.Race != setup.Race || !importable)) setup.ImportedLeader = null;
        ui.SetEnabled("BTN_IMPORT_LEADER", importable);
        ui.SetText("TXT_IMPORT_NAME", setup.ImportedLeader?.Name ?? "");
    }

    public UiRequest? TakeRequest() => _requests.Take();

    /// <summary>
    /// The import button is the one element reported as not allowed, though its click is still
    /// handled below.
    /// </summary>
    public bool Allows(string element, UiScreenState ui) => element != "BTN_IMPORT_LEADER";

    public void Handle(UiEvent e, UiScreenState ui)
    {
        switch (e)
        {
            case UiClicked c when c.Element == Face:
                ChangeFace(ui); break;
            case UiVideoEnded v when v.Element == Face:
                _changing = false; ui.SetVideo(Face, null); break; // back to the still
            case UiGroupChanged:
                ReadGroups(ui); break;
            case UiEdited edited when edited.Element == "EDIT_LORD_NAME":
                context.Setup.LordName = edited.Text; break;
            case UiClicked c when c.Element == "BTN_IMPORT_LEADER":
                ShowImportPicker(ui); break;
        }
    }

    private void ShowImportPicker(UiScreenState ui)
    {
        var setup = context.Setup;
        _requests.Add(new UiOpen("DLG_IMPORT_LEADER", new ImportLeaderLogic(context,
            new LeaderPick(setup.Race, setup.Scenario?.SuggestedLevel ?? 1, _importFile, chosen =>
            {
                // A null choice clears the remembered file, the leader and the label together.
                _importFile = chosen?.FileName ?? "";
                setup.ImportedLeader = chosen?.Leader;
                ui.SetText("TXT_IMPORT_NAME", chosen?.Leader.Name ?? "");
            }))));
    }

    /// <summary>
    /// Set in ChangeFace and cleared only when the face film ends, so clicks during the film are
    /// ignored.
    /// </summary>
    private bool _changing; // one face change at a time

    private void ChangeFace(UiScreenState ui)
    {
        if (_changing) return;
        var setup = context.Setup;
        var previous = setup.Face;
        // Wraps around: face 3 becomes (3 + 1) % 4 = 0.
        setup.Face = (previous + 1) % Faces;
        _changing = true;
        if (WindowSounds.OfClick("DLG_CHOOSE_LORD", Face) is { } click) _requests.Add(new UiSound(click));
        ShowFace(ui);
        // The new face is shown as sprites at once, while the film is named after the face being
        // left.
        ui.SetVideo(Face, FaceName(previous)); // the previous face's film
    }

    private void ShowFace(UiScreenState ui)
    {
        var name = FaceName(context.Setup.Face);
        ui.SetSprites(Face, new UiSprites(name, name, name, name));
    }

    private string FaceName(int face) => $"FACE_{context.Catalog.Race(context.Setup.Race).Code}_{face}";

    /// <summary>The lord and difficulty groups back.</summary>
    private void ReadGroups(UiScreenState ui)
    {
        var setup = context.Setup;
        // A negative group index is clamped to the first member in Checked, and Single throws
        // unless the race has exactly one lord of the category.
        var category = LordOf[Checked(ui, "RAD_LORD")];
        setup.LordCategory = category;
        var lord = context.Catalog.Race(setup.Race).Lords.Single(l => l.Category == category);
        ui.SetText("TXT_LORD_TYPE", context.Text(lord.DescText));

        setup.Difficulty = ui.GroupIndex("RAD_DIFF");
        var diffToggle = Checked(ui, "RAD_DIFF");
        // The difficulty label comes from the checked toggle's own TextId, or an empty key when it
        // has none.
        ui.SetText("TXT_DIFF", context.Text(ui.Screen.Elements.First(x => x.Id == diffToggle).TextId ?? ""));
    }

    private static string Checked(UiScreenState ui, string group) =>
        ui.Screen.Elements.First(e => e.Id == group).Members[Math.Max(0, ui.GroupIndex(group))];

    /// <summary>
    /// Maps toggle ids to lord categories, e.g. TOG_LORD_MAGE to 0; an id not listed here throws on
    /// lookup.
    /// </summary>
    private static readonly Dictionary<string, int> LordOf = new() { ["TOG_LORD_WARRIOR"] = 1, ["TOG_LORD_MAGE"] = 0, ["TOG_LORD_DIPLOMAT"] = 2 };
}
