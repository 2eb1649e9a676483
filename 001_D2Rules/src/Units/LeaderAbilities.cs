using D2.Rules.Magic;

namespace D2.Rules.Units;

/// <summary>Умения лидера.</summary>
public static class LeaderAbilities
{
	/// <summary>Безусловные умения юнита.</summary>
	/// <param name="unitTypeId">ID юнита-лидера.</param>
	/// <param name="innate">Безусловные умения по ID юнита.</param>
	public static IReadOnlySet<int> Innate(string unitTypeId, IReadOnlyDictionary<string, IReadOnlyList<int>> innate)
		=> innate.TryGetValue(unitTypeId, out var abilities) ? abilities.ToHashSet() : new HashSet<int>();

	/// <summary>Умения лидера из элементов модификаторов цепочки.</summary>
	/// <param name="chain">Модификаторы цепочки.</param>
	/// <exception cref="InvalidDataException">Элемент умения лидера без колонки ABILITY.</exception>
	public static IReadOnlySet<int> FromChain(IEnumerable<Modifier> chain)
		=> chain.SelectMany(m => m.Elements)
			.Where(e => e.Type == ModifierElementType.LeaderAbility)
			.Select(e => e.Ability ?? throw new InvalidDataException("GmodifL.dbf: TYPE 11 без колонки ABILITY"))
			.ToHashSet();

	/// <summary>Умения от вещей по их модификаторам.</summary>
	/// <param name="items">Вещи; пустой Modifier_ID пропускается.</param>
	/// <param name="catalogue">Все модификаторы по ID.</param>
	/// <exception cref="InvalidDataException">Modifier_ID не найден в каталоге.</exception>
	public static IReadOnlySet<int> FromItems(IEnumerable<Item> items, IReadOnlyDictionary<string, Modifier> catalogue)
		=> FromChain(items.Select(i => i.EquipModifierId).Where(id => id.Length > 0).Select(id => catalogue.TryGetValue(id, out var m) ? m : throw new InvalidDataException($"MOD_EQUIP \"{id}\" в Gmodif не найден")));

	/// <summary>Умения лидера по источникам.</summary>
	/// <param name="unitTypeId">ID юнита-лидера.</param>
	/// <param name="innate">Безусловные умения по ID юнита.</param>
	/// <param name="chain">Цепочка модификаторов лидера; модификаторы надетых вещей из неё исключаются.</param>
	/// <param name="equipped">Надетые вещи лидера.</param>
	/// <param name="granting">Вещи, дающие умения.</param>
	/// <param name="catalogue">Все модификаторы по ID.</param>
	/// <exception cref="InvalidDataException">Модификатор цепочки или вещи не найден в каталоге.</exception>
	public static AbilitySources Split(
		string unitTypeId,
		IReadOnlyDictionary<string, IReadOnlyList<int>> innate,
		IReadOnlyList<string> chain,
		IReadOnlyList<Item> equipped,
		IReadOnlyList<Item> granting,
		IReadOnlyDictionary<string, Modifier> catalogue)
	{
		// Modifier IDs of equipped items, with empty IDs skipped. Matching ignores case, so chain
		// entries for these items are removed whatever their case.
		var fromEquipment = equipped.Select(i => i.EquipModifierId).Where(id => id.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
		// This is lazy. An unknown chain ID throws only when FromChain enumerates it in the return
		// below.
		var fromLevels = chain.Where(id => !fromEquipment.Contains(id))
			.Select(id => catalogue.TryGetValue(id, out var m)
				? m
				: throw new InvalidDataException($"MODIF_ID \"{id}\" в Gmodif не найден"));
		// Item abilities come from granting, not equipped. Equipped items only subtract their
		// modifiers from the chain, so one ability can show under several sources.
		return new(Innate(unitTypeId, innate), FromChain(fromLevels), FromItems(granting, catalogue));
	}
}
