using D2.Data.Play;
using D2.Data.Ui;
using D2.Data.Ui.Windows;

namespace D2.Data.Menu;

/// <summary>Builds each screen's logic, by its Id.</summary>
public static class MenuLogic
{
    /// <summary>The logic driving <paramref name="screenId"/>'s elements, or none.</summary>
    public static IScreenLogic? For(string screenId, MenuContext context) => screenId switch
    {
        "DLG_CHOOSE_SKIRMISH"    => new ChooseSkirmishLogic(context),
        "DLG_CHOOSE_RACE"        => new ChooseRaceLogic(context),
        "DLG_CHOOSE_LORD"        => new ChooseLordLogic(context),
        "DLG_SCENARIO_BRIEFING"  => BriefingLogic.Create(context),
        "DLG_HOTSEAT_NEW"        => new ChooseSkirmishLogic(context),
        // The lobby gets its logic only when the hotseat race pick screen exists.
        "DLG_HOTSEAT_LOBBY"      when context.Screens.Any(s => s.Id == "DLG_HOTSEAT_LOBBY_RACE")
                                 => new HotseatLobbyLogic(context),
        // Each load screen lists one kind of save.
        "DLG_LOAD" when context.SavesDir.Length > 0
            => new LoadGameLogic(context.SavesDir, path => context.Setup.LoadPath = path,
                context.Setup.HotseatMenu, SaveKind.Quest),
        "DLG_LOAD_TOURNEMENT" when context.SavesDir.Length > 0
            => new LoadGameLogic(context.SavesDir, path => context.Setup.LoadPath = path,
                false, SaveKind.Saga),
        "DLG_LOAD_CUSTOM_TOURNEMENT" when context.SavesDir.Length > 0
            => new LoadGameLogic(context.SavesDir, path => context.Setup.LoadPath = path,
                false, SaveKind.Custom),
        // The mode menus mark whether the hotseat menu is the current one.
        "DLG_HOTSEAT" => new MenuModeLogic(() => context.Setup.HotseatMenu = true),
        "DLG_SINGLE_PLAYER" => new MenuModeLogic(() => {
            // Leaving for the single-player menu clears the hotseat flag and every saga, campaign
            // and start choice, so a new game starts with none of a previous setup's picks.
            context.Setup.HotseatMenu = false;
            // Saga is set again on click: true only for BTN_NEW_TOURNEMENT, false for any other
            // element.
            context.Setup.Saga = false;
            context.Setup.Campaign = null;
            context.Setup.Carry = null;
            context.Setup.RaceLimit = [];
            context.Setup.Hotseat = [];
            context.Setup.StartGold = 0;
            context.Setup.StartMana = 0;
        }, element => {
            // The menu stays open under its screens, so a campaign or race limit picked there and
            // backed out of is dropped on the next click too.
            context.Setup.Saga = element == "BTN_NEW_TOURNEMENT";
            context.Setup.Campaign = null;
            context.Setup.RaceLimit = [];
        }),
        "DLG_NEW_CUSTOM_TOURNEMENT" => new CustomCampaignLogic(context),
        "DLG_OPTIONS" => new Data.Map.MapOptionsLogic(context.Settings,
            settings => { context.Settings = settings; context.SettingsChanged?.Invoke(settings); }, context.Text, inGame: false),
        "DLG_CREDITS" => new CreditsLogic(),
        "DLG_CINEMATIC" => new CinematicLogic(TakeCinematic(context)),
        _ => null,
    };

    /// <summary>
    /// Takes the queued clips and clears them, so a later cinematic screen plays the menu's clips
    /// unless new ones are queued.
    /// </summary>
    private static IReadOnlyList<CinematicClip> TakeCinematic(MenuContext context)
    {
        IReadOnlyList<CinematicClip> clips = context.Cinematic ?? Cinematic.Menu;
        context.Cinematic = null;   // Each scene plays its own once.
        return clips;
    }
}
