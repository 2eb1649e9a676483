using System.Globalization;
using System.Text.RegularExpressions;
using D2.Data.Game;
using D2.Rules.Map;

namespace D2.Data.Play;

/// <summary>
/// The one-line result after the match, and the epilogue text and track
/// after a scenario battle.
/// </summary>
public static partial class GameEnd
{
    public const string WinText = "X005TA0611";
    public const string NoWinnerText = "X005TA0761";
    /// <summary>Carries <c>%PLAYER%</c> and <c>%RACE%</c>.</summary>
    public const string OtherWonText = "X150TA0509";
    /// <summary>Carries <c>%TEXT%</c>.</summary>
    public const string EpilogueTemplate = "X005TA0932";

    /// <summary>
    /// The result line. A winner who is also the viewer wins; anyone else
    /// is named with their race.
    /// <para>
    /// Returns null when no winner is set.
    /// </para>
    /// </summary>
    public static string? Message(GameInfo info, string viewer, MapState map,
        GameCatalog catalog, Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(info);
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(text);
        // An empty winner means the match has no result yet. It returns before the viewer check,
        // so an empty viewer can never count as the winner.
        if (info.Winner.Length == 0)
            return null;
        // Case is ignored here, and this check comes before the "-" check, so a viewer whose name
        // matches the winner always gets the win line.
        if (info.Winner.Equals(viewer, StringComparison.OrdinalIgnoreCase))
            return text(WinText);
        // A "-" winner and a winner missing from the map's players both fall back to the no-winner
        // line.
        if (info.Winner == "-" || !map.Players.TryGetValue(info.Winner, out var winner))
            return text(NoWinnerText);
        // If the race id matches no catalog race, %RACE% is replaced with an empty string and no
        // error is raised.
        var race = catalog.Races.FirstOrDefault(r => r.Id.Equals(winner.RaceId, StringComparison.OrdinalIgnoreCase));
        var raceName = race != null ? text(race.NameText) : "";
        return text(OtherWonText)
            .Replace("%PLAYER%", winner.Name.Trim())
            .Replace("%RACE%", raceName);
    }

    /// <summary>
    /// The epilogue page. A leading <c>%n%</c> becomes n spaces of indent,
    /// and each <c>%n%</c> break (n from 3 to 7) becomes n line breaks.
    /// </summary>
    public static string Epilogue(string template, string text)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(text);
        // This runs before the break pass. A leading "%4%Once" becomes four spaces then "Once",
        // even when n is 3 to 7.
        var lead = Lead().Match(text);
        if (lead.Success)
            text = new string(' ', int.Parse(lead.Groups[1].Value, CultureInfo.InvariantCulture))
                + text[lead.Length..];
        // The regex allows only one digit from 3 to 7, so "%5%" becomes five line breaks. Any
        // other %n% is left as it is.
        text = Breaks().Replace(text, m => new string('\n', m.Groups[1].Value[0] - '0'));
        return template.Replace("%TEXT%", text);
    }

    /// <summary>
    /// The end-of-scenario track: the winning track when the player won the
    /// battle and the scenario names one, the shared default track otherwise.
    /// Null means the scenario has no ending at all.
    /// </summary>
    public static string? EpilogueSound(bool won, ScenarioInfo? scenario)
    {
        // This pattern also treats a null scenario as having no ending.
        if (scenario is not { HasEnding: true })
            return null;
        // A lost battle, or a scenario with an empty win track, uses the default track.
        return won && scenario.WinSound.Length > 0 ? scenario.WinSound
            : DefaultEpilogueSound;
    }

    public const string DefaultEpilogueSound = "GENBRIEF";

    [GeneratedRegex(@"^%(\d+)%")]
    private static partial Regex Lead();
    [GeneratedRegex(@"%([3-7])%")]
    private static partial Regex Breaks();
}
