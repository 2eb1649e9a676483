namespace D2.Rules.Units;

/// Один элемент модификатора — одна запись из ХабаСкиллов/ХабаСкиллов(Е). Это не абилка и не иммунитет: модификатор на них только ссылается.
public sealed record ModifierElement(
	ModifierElementType Type,
	int? Percent = null, //процент
	int? Number = null, // число
	int? Ability = null, //абилка по индексу в PHP-массиве @D2_game_skills
	int? Immunity = null, //иммунитет по индексу в PHP-массиве @D2_immunities
	int? ImmuneCat = null, //категория иммунитета из Gtmartyp.dbf
	int? Move = null //-1 = ходов до конца хода, 0 = ходов в запас
		);
