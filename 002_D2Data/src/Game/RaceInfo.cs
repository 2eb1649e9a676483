/*
 * Immutable race entry listing its lords; unset optional texts default to empty strings and an
 * unset lord list to an empty list.
 */
using System.Collections.Generic;

namespace D2.Data.Game;

public sealed record RaceInfo
{
    /// <summary>
    /// Object initializers must set Type, Id, Code and NameText, or the code won't compile.
    /// </summary>
    public required int            Type       { get; init; }
    public required string         Id         { get; init; }
    public required string         Code       { get; init; }
    public required string         NameText   { get; init; }
    public          bool           Playable   { get; init; }
    public          string         Art        { get; init; } = "";
    public          string         BriefingVideo { get; init; } = "";
    public          string         TitleText  { get; init; } = "";
    /// <summary>This race's lords.</summary>
    public IReadOnlyList<LordInfo> Lords      { get; init; } = [];
}
