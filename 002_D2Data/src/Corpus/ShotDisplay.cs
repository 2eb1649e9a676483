/*
 * Holds one set of display settings: width, height and boolean flags.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace D2.Data.Corpus;

/// <summary>
/// As a record, two instances with equal values compare equal.
/// </summary>
public sealed record ShotDisplay(long Width, long Height, bool UseD3d, bool Fullscreen, bool AnimatedIso, bool IsoAnim, bool FlippedBattle, bool TurnSummary);
