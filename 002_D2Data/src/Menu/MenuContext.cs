using D2.Data.Game;
using D2.Data.Map;
using D2.Data.Play;
using D2.Data.Ui;
using D2.Data.Ui.Windows;

namespace D2.Data.Menu;

/// <summary>Everything a menu panel dialog's logic needs.</summary>
/// <param name="Catalog">The loaded game files.</param>
/// <param name="Strings">Interface texts by localisation id.</param>
/// <param name="Setup">The new-game choices.</param>
/// <param name="SystemName"><c>INFO:SYSTEM_NAME</c> — indexes the obligatory saga for the new-game setup.</param>
public sealed record MenuContext(GameCatalog Catalog, IReadOnlyDictionary<string, string> Strings, NewGameSetup Setup, string SystemName)
{
    /// <summary>The saves folder; empty from tests, so the load screens get no logic.</summary>
    public string SavesDir { get; init; } = "";

    /// <summary>The propositions book, for the custom-campaign map propositions.</summary>
    public GameBook? Book { get; init; }

    /// <summary>The decoded rules stack—read-only text resolution for the Customize Stack buttons.</summary>
    public RulesTexts Rules { get; init; }

    /// <summary>Stack texts, for blessing and pledge icons.</summary>
    public StackTexts ItemTexts { get; init; }

    /// <summary>The folder holding <c>LEADxx.LBM</c>, for the lord portraits.</summary>
    public string LeadersDir { get; init; } = "";

    /// <summary>Every screen in XDT order — decides whether the Lair goes through the race pick.</summary>
    public IReadOnlyList<UiScreen> Screens { get; init; } = [];

    /// <summary>Options dialog settings; mutable so changes persist between op.</summary>
    public MapSettings Settings { get; set; } = new(1, 1, true,
        83, 80, 66, 3, false, false,
        true, true, true, 2, true, false,
        "sharp", true, true, true, true,
        false, true, true, false, 0, true);

    /// <summary>Called after the player confirms the options — the app layer applies the speeds.</summary>
    public Action<MapSettings>? SettingsChanged { get; init; }

    /// <summary>The clips the next cinematic screen plays; the menu's own when none.</summary>
    public IReadOnlyList<CinematicClip>? Cinematic { get; set; }

    /// <summary>One interface text, by localisation id — the id itself when missing.</summary>
    public string Text(string id) => Strings.TryGetValue(id, out string? text) ? text : id;
}
