/*
 * Immutable record of one unit in a stack: its type, level, hit points, experience and modifier
 * list, serialized with System.Text.Json, with Level defaulting to 1 when unset.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace D2.Rules.Map;

/// <summary>
/// A single map stack member.
/// </summary>
public sealed record MapUnit
{
    public required string Id { get; init; }
    public required string TypeId { get; init; }
    public int Level { get; init; } = 1;
    public int Hp { get; init; }
    public int Xp { get; init; }
    // Written only when nonzero.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Creation { get; init; }
    public IReadOnlyList<string> Modifiers { get; init; } = [];
    public bool DynLevel { get; init; }
}
