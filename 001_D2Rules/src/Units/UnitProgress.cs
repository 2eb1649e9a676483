namespace D2.Rules.Units;

/// <summary>
/// Состояние роста юнита: тип, уровень, опыт и признак динамического уровня.
/// </summary>
public sealed record UnitProgress(string TypeId, int Level, int Xp, bool DynLevel);
