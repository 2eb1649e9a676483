namespace D2.Rules.Units;

/// <summary>Улучшение лидера с минимальным уровнем и Modifier_ID.</summary>
public sealed record LeaderUpgrade(string LordId, string ModifId, int MinLevel, int Priority);

/// <summary>Доступные лидеру улучшения.</summary>
public static class LeaderUpgrades
{
	/// <summary>Доступные улучшения: свои лидеру, уровень достаточен, ещё не взятые и не дающие уже имеющихся безусловных умений.</summary>
	/// <param name="lordId">ID юнита-лидера.</param>
	/// <param name="level">Уровень лидера.</param>
	/// <param name="taken">Modifier_ID уже взятых улучшений.</param>
	/// <param name="innate">Безусловные умения лидера.</param>
	/// <param name="modifiers">Модификаторы по ID.</param>
	public static IReadOnlyList<LeaderUpgrade> Available(
		IEnumerable<LeaderUpgrade> all, string lordId, int level,
		IEnumerable<string>? taken = null, IReadOnlySet<int>? innate = null,
		IReadOnlyDictionary<string, Modifier>? modifiers = null)
	{
		// A null taken list excludes nothing. Matching taken IDs ignores case.
		var takenSet = taken?.ToHashSet(StringComparer.OrdinalIgnoreCase);
		return all.Where(u => u.MinLevel <= level
			&& string.Equals(u.LordId, lordId, StringComparison.OrdinalIgnoreCase)
			&& (takenSet is null || !takenSet.Contains(u.ModifId))
			&& !GrantsInnate(u, innate, modifiers)).ToList();
	}

	private static bool GrantsInnate(LeaderUpgrade u, IReadOnlySet<int>? innate, IReadOnlyDictionary<string, Modifier>? modifiers)
	{
		// Without modifiers or a non-empty innate set there is no filtering and no lookup, so
		// unknown IDs do not throw.
		if (modifiers is null || innate is not { Count: > 0 }) return false;
		if (!modifiers.TryGetValue(u.ModifId, out var mod))
			throw new InvalidDataException($"GleaUpg: MODIF_ID \"{u.ModifId}\" в Gmodif не найден");
		// Any overlap drops the upgrade, even if it also grants abilities the leader lacks.
		return LeaderAbilities.FromChain([mod]).Overlaps(innate);
	}
}
