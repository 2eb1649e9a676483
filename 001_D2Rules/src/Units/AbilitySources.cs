namespace D2.Rules.Units;

/// <summary>Умения лорда по источникам: безусловные, от уровня и от надетых вещей.</summary>
/// <param name="Innate">Безусловные умения.</param>
/// <param name="FromLevels">Умения от уровней.</param>
/// <param name="FromItems">Умения от надетых вещей.</param>
public sealed record AbilitySources(
	IReadOnlySet<int> Innate,
	IReadOnlySet<int> FromLevels,
	IReadOnlySet<int> FromItems)
{
	/// <summary>Все три источника вместе.</summary>
	public IReadOnlySet<int> All => Innate.Concat(FromLevels).Concat(FromItems).ToHashSet();

	/// <summary>Метки всех источников, дающих умение, через «+».</summary>
	public string Where(int ability)
		=> string.Join("+", new[] { (Innate, "GLabi"), (FromLevels, "уровень"), (FromItems, "предмет") }
			.Where(s => s.Item1.Contains(ability))
			.Select(s => s.Item2));
}
