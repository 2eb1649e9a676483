namespace D2.Rules.Units;

/// <summary>
/// Улучшение ровно одного юнита.
///
/// <see cref="MissingBuildings"/> — здания, которых не хватает этому юниту.
/// </summary>
public sealed record UpgradeOutcome(
    UnitProgress Unit,
    IReadOnlyList<string> MissingBuildings);
