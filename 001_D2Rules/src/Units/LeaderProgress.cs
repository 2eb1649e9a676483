namespace D2.Rules.Units;

/// <summary>Уровень, опыт и ещё не выбранные навыки лидера</summary>
public sealed record LeaderProgress(int Level, int Xp, int PendingSkills);
