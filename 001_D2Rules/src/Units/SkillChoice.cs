namespace D2.Rules.Units;

//результат запроса героя взять улучшение
public sealed record SkillChosen(
	SkillRefusal Refusal,
	LeaderUpgrade? Upgrade,
	int Pending,
	IReadOnlyList<string> Taken
);

//Проверяет возможность и результат выбора юнитом улучшения
public static class SkillChoice {
	public const int DefaultLimit = 15; //Лимит взятых навыков

	//выбор игрока: проверяется, ждёт ли что-то выбора, не достигнут ли лимит
	//и есть ли выбранное улучшение среди доступных.
	public static SkillChosen ByPlayer(
		IEnumerable<LeaderUpgrade> all, string lordId, int level, int pending, IReadOnlyList<string> taken, string modifId,
		int limit = DefaultLimit, IReadOnlySet<int>? innate = null, IReadOnlyDictionary<string, Modifier>? modifiers = null
	) {
		SkillRefusal refused;
		LeaderUpgrade? upgrade;
		// The checks run in this order, so NothingPending is reported even when the limit is also
		// reached.
		if (pending <= 0) refused = SkillRefusal.NothingPending;
		else if (taken.Count >= limit) refused = SkillRefusal.LimitReached;
		else {
			// The id match ignores case, so the ModifId appended on success is the upgrade's own
			// spelling.
			upgrade = LeaderUpgrades.Available(all, lordId, level, taken, innate, modifiers)
				.FirstOrDefault(u => string.Equals(u.ModifId, modifId, StringComparison.OrdinalIgnoreCase));
			if (upgrade is null) refused = SkillRefusal.NotAvailable;
			else {
				return new SkillChosen(
					SkillRefusal.None, upgrade, pending - 1,
					[.. taken, upgrade.ModifId]
				);
			}
		}
		// A refusal returns pending and taken unchanged.
		return Refused(refused, pending, taken);
	}

	/// <summary>
	/// On a tie in Priority, the first upgrade in list order is chosen.
	/// </summary>
	public static LeaderUpgrade ByAi(IReadOnlyList<LeaderUpgrade> available) => available.MaxBy(u => u.Priority)!; //пустоту сюда не подавать: просчитывать нечего

	private static SkillChosen Refused(SkillRefusal why, int pending, IReadOnlyList<string> taken) => new(why, null, pending, taken);
}
