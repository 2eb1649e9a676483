using D2.Rules.Map;

namespace D2.Data.Play;

/// <summary>
/// One day's report.
/// </summary>
/// <param name="Day">The day number.</param>
/// <param name="Events">Message keys, in the order they fired.</param>
public sealed record DayReport(int Day, IReadOnlyList<string> Events);

/// <summary>
/// What visiting a station came to.
/// </summary>
/// <param name="SiteId">The station's id.</param>
/// <param name="Refused">The refusal message key, if the player was turned away.</param>
/// <param name="Entered">True: the player got into the station.</param>
/// <param name="Captured">True: it changed hands.</param>
/// <param name="Gained">What the stock added.</param>
/// <param name="Items">Artefacts found in the station's store.</param>
/// <param name="Victory">True: the master fell after an attack.</param>
public sealed record VisitReport(string SiteId, string? Refused,
    bool Entered = false, bool Captured = false, Bank? Gained = null,
    IReadOnlyList<string>? Items = null, bool Victory = false);
