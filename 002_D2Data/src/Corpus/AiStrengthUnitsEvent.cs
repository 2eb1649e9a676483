/*
 * Declares immutable positional records for one corpus event: AiStrengthUnitsEvent passes Seq and
 * Tid up to CorpusEvent and holds a list of AiStrengthUnit entries, each with its own Mods list.
 */
namespace D2.Data.Corpus;

public sealed record AiStrengthUnit(
    System.String Id,
    System.String Type,
    System.Int64 Hp,
    System.Int64 Max,
    System.Nullable<System.Double> S,
    System.Collections.Generic.IReadOnlyList<System.String> Mods);

/// <summary>
/// Record equality compares Units by list reference, not by element contents, so two events with
/// matching units are equal only when they share one list instance.
/// </summary>
public sealed record AiStrengthUnitsEvent(
    System.Int64 Seq,
    System.Int64 Tid,
    System.Int64 T,
    System.String Player,
    System.String Stack,
    System.Int64 A3,
    System.Int64 Enemies,
    System.Int64 A6,
    System.Boolean City,
    System.Boolean Full,
    System.Nullable<System.Int64> Armor,
    System.Collections.Generic.IReadOnlyList<AiStrengthUnit> Units,
    System.Nullable<System.Double> Total,
    System.String RetAddr) : CorpusEvent(Seq, Tid);
