/*
 * Holds the music fade durations, in milliseconds, for each transition, each with a default.
 * System.Text.Json maps the camelCase names set on the properties, and a property absent from the
 * JSON keeps its initializer value.
 */
using System.Text.Json.Serialization;

namespace D2.Data.Sound;

/// Music fade times per transition, in milliseconds.
public sealed record MusicFades
{
    [JsonPropertyName("menuOut")]
    public int MenuOut { get; init; } = 500;

    [JsonPropertyName("menuIn")]
    public int MenuIn { get; init; } = 1000;

    [JsonPropertyName("briefingOut")]
    public int BriefingOut { get; init; } = 700;

    [JsonPropertyName("tempIn")]
    public int TempIn { get; init; } = 1000;

    [JsonPropertyName("battleOut")]
    public int BattleOut { get; init; } = 1000;

    [JsonPropertyName("battleEnd")]
    public int BattleEnd { get; init; } = 700;

    [JsonPropertyName("capitalOut")]
    public int CapitalOut { get; init; } = 1500;

    [JsonPropertyName("capitalEnd")]
    public int CapitalEnd { get; init; } = 700;

    [JsonPropertyName("resumeIn")]
    public int ResumeIn { get; init; } = 1000;
}
