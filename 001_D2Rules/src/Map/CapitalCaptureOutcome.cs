namespace D2.Rules.Map;

/// <summary>
/// The result of an attempt to capture a capital.
/// </summary>
/// <param name="Victory">True when the capital was taken.</param>
/// <param name="Refused">The reason the attempt was refused, if it was.</param>
/// <param name="Captor">The side that ended up holding the capital.</param>
/// <param name="Loser">The side that lost.</param>
/// <param name="CapturedBy">Which color the capture was recorded for.</param>
/// <param name="Capital">The capital's site.</param>
/// <param name="RodsRazed">The rods that were razed.</param>
/// <param name="Berserk">The berserk effects that were cleared.</param>
public sealed record CapitalCaptureOutcome(bool Victory, string? Refused, Bank Captor, Bank Loser,
    string? CapturedBy, MapSite Capital, IReadOnlyList<string> RodsRazed, IReadOnlyList<string> Berserk);
