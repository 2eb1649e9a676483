/*
 * Reads the game's DBF tables from a globals directory and builds two results: GameRules for
 * battle logic, and RulesExtras with raw attack and unit fields that the rules do not carry. Load
 * builds attack types, per-unit immunity grants, unit types with their growth links, battle
 * constants from the first GVars row, attack-to-summon lists and modifiers, then gives units,
 * growth links and dynamic upgrades to a UnitGenerator. LoadExtras reads the attack, unit,
 * immunity, upgrade and transformation tables again on its own, so the two methods share no state.
 * Ref turns empty references into "", and every id dictionary compares keys case-insensitively.
 */
using D2.Data.Dbf;
using D2.Rules.Battle;
using D2.Rules.Map;
using D2.Rules.Units;

namespace D2.Data.Battle;

// Боевые правила и дополнительные данные читаются из DBF-таблиц каталога Globals.
public static class RulesLoader
{
	// ID-пустышка движка ("ссылка не указана"): Rules.Units обозначает «нет ссылки» пустой строкой.
	internal const string EmptyId = "g000000000";

	public static GameRules Load(string globalsDir)
	{
		// 1) Атаки (GATTACKS.DBF): инициатива, класс, точность, дальность, кол-во ударов/лечения.
		var attacks = new Dictionary<string, AttackType>(StringComparer.OrdinalIgnoreCase);
		var gAttacks = GameTables.Read(globalsDir, "Gattacks.dbf");
		foreach (var r in gAttacks.Rows)
		{
			var att = r.GetString("ATT_ID");
			// A later row with the same ATT_ID overwrites an earlier one, unlike GDynUpgr, where a
			// repeat throws. CLASS is cast to AttackClass without a range check.
			attacks[att] = new AttackType(att,
				r.GetInt("INITIATIVE"),
				(AttackClass)r.GetInt("CLASS"),
				r.GetInt("POWER"),
				r.GetInt("REACH"),
				r.GetInt("QTY_DAM"),
				r.GetInt("QTY_HEAL"),
				r.GetBool("CRIT_HIT"),
				r.GetInt("LEVEL"),
				r.GetBool("INFINITE"),
				r.GetInt("SOURCE"),
				Wards(r),
				Ref(r.GetString("ALT_ATTACK")));
		}

		// 2) Иммунитеты (GIMMU/GIMMUC): (UNIT_ID, IMMUNITY, IMMUNECAT).
		var immune = ImmunityGrants(globalsDir, "Gimmu.dbf");
		// Both tables are grouped the same way, and the results become each unit's immunities by
		// source and by class.
		var immuneCat = ImmunityGrants(globalsDir, "GimmuC.dbf");

		// 3) Юниты (GUNITS.DBF).
		var units = new Dictionary<string, UnitType>(StringComparer.OrdinalIgnoreCase);
		// Holds each unit's two dynamic upgrade references and its DYN_UPG_LV value, keyed like
		// units.
		var growth = new Dictionary<string, GrowthRef>(StringComparer.OrdinalIgnoreCase);
		var gUnits = GameTables.Read(globalsDir, "Gunits.dbf");
		foreach (var r in gUnits.Rows)
		{
			var unitId = r.GetString("UNIT_ID");
			// growth and units are filled in the same loop, so they end with the same key set, and
			// a repeated UNIT_ID overwrites both entries.
			growth[unitId] = new GrowthRef(Ref(r.GetString("DYN_UPG1")), r.GetInt("DYN_UPG_LV"), Ref(r.GetString("DYN_UPG2")));
			// AttackId is not passed through Ref, while Attack2Id and PrevId are, so a placeholder
			// primary attack stays as literal text. A unit with no immunity rows gets an empty
			// array, not null.
			units[unitId] = new UnitType(Id: unitId,
				Level: r.GetInt("LEVEL"),
				HitPoints: r.GetInt("HIT_POINT"),
				Armor: r.GetInt("ARMOR"),
				AttackId: r.GetString("ATTACK_ID"),
				Attack2Id: Ref(r.GetString("ATTACK2_ID")),
				AttackTwice: r.GetBool("ATCK_TWICE"),
				SizeSmall: r.GetBool("SIZE_SMALL"),
				XpKilled: r.GetInt("XP_KILLED"),
				XpNext: r.GetInt("XP_NEXT"),
				ImmunitiesBySource: immune.TryGetValue(unitId, out var im) ? im : Array.Empty<ImmunityGrant>(),
				ImmunitiesByClass: immuneCat.TryGetValue(unitId, out var ic) ? ic : Array.Empty<ImmunityGrant>(),
				PrevId: Ref(r.GetString("PREV_ID")))
			{
				// IsLeader depends only on LEADER_CAT text being non-empty, while LoadExtras reads
				// the same column as a number.
				Category = r.GetInt("UNIT_CAT"),
				Branch = r.GetInt("BRANCH"),
				IsLeader = r.GetString("LEADER_CAT").Length > 0,
			};
		}

		// 4) Постоянные боя (GVARS.DBF, одна запись).
		var v = GameTables.Read(globalsDir, "GVars.dbf").Rows[0];
		// Only the first GVars row is read, and an empty table fails there. The damage, armour and
		// leader-bonus caps are fixed numbers, not read from the table.
		var constants = new RulesConstants(
			BatInit: v.GetInt("BAT_INIT"),
			BatDamage: v.GetInt("BAT_DAMAGE"),
			MaxDamage: 300, MaxArmor: 90, LeaderBonusMaxDamage: 100,
			DefendBonus: v.GetInt("DFENDBONUS"),
			BatBreak: v.GetInt("BAT_BREAK"),
			BatBmodif: v.GetInt("BAT_BMODIF"),
			BatBoostDamage: [v.GetInt("BATBOOSTD1"), v.GetInt("BATBOOSTD2"), v.GetInt("BATBOOSTD3"), v.GetInt("BATBOOSTD4")],
			BatLowerDamage: [v.GetInt("BATLOWERD1"), v.GetInt("BATLOWERD2")],
			BatLowerIni: v.GetInt("BATLOWERI1"),
			BatRound: v.GetInt("BAT_ROUND"));

		var summons = Summons(globalsDir);
		// 5) Модификаторы.
		var modifiers = ModifierLoader.Load(globalsDir);
		// The generator gets every loaded unit id together with the growth links and the GDynUpgr
		// entries.
		var generator = new UnitGenerator(units.Keys, growth, DynUpgrades(globalsDir));
		// The last argument is the set of modifier ids referenced by leader upgrades, compared
		// case-insensitively.
		return new GameRules(units, attacks, constants, summons, modifiers.Modifiers, generator,
			modifiers.LeaderUpgrades.Select(u => u.ModifId).ToHashSet(StringComparer.OrdinalIgnoreCase));
	}

	// GTRANSF.DBF: атака → юниты, которых она вызывает; строки с пустой ссылкой пропускаются.
	private static IReadOnlyDictionary<string, IReadOnlyList<string>> Summons(string globalsDir)
	{
		var byAttack = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
		foreach (var r in GameTables.Read(globalsDir, "Gtransf.dbf").Rows)
		{
			var attackId = Ref(r.GetString("ATTACK_ID"));
			var unitId = Ref(r.GetString("TRANSF_ID"));
			// Example: a row with ATTACK_ID "g000000000" becomes "" through Ref, so the row is
			// skipped.
			if (attackId.Length == 0 || unitId.Length == 0)
				continue;
			// Units summoned by the same attack are kept in table order, and duplicates are not
			// removed.
			if (!byAttack.TryGetValue(attackId, out var list))
				byAttack[attackId] = list = new List<string>();
			list.Add(unitId);
		}

		// The copy exposes the lists as read-only and keeps case-insensitive lookup by attack id.
		return byAttack.ToDictionary(p => p.Key, p => (IReadOnlyList<string>)p.Value, StringComparer.OrdinalIgnoreCase);
	}

	// Поля атак и юнитов, не входящие в правила, — напрямую из DBF.
	public static RulesExtras LoadExtras(string globalsDir)
	{
		var attacks = new Dictionary<string, AttackExtra>(StringComparer.OrdinalIgnoreCase);
		var gAttacks = GameTables.Read(globalsDir, "Gattacks.dbf");
		foreach (var r in gAttacks.Rows)
		{
			var att = r.GetString("ATT_ID");
			// QTY_WARDS is stored as read and is not checked against the number of non-empty wards
			// that Wards returns.
			attacks[att] = new AttackExtra(att, r.GetInt("SOURCE"), Ref(r.GetString("ALT_ATTACK")),
				r.GetInt("QTY_WARDS"), Wards(r), r.GetString("NAME_TXT"));
		}

		var units = new Dictionary<string, UnitExtra>(StringComparer.OrdinalIgnoreCase);
		var gUnits = GameTables.Read(globalsDir, "Gunits.dbf");
		foreach (var r in gUnits.Rows)
		{
			var unitId = r.GetString("UNIT_ID");
			// RACE_ID is upper-cased here, while the other id columns keep their original case.
			units[unitId] = new UnitExtra(unitId,
				Ref(r.GetString("UPGRADE_B")), Ref(r.GetString("DYN_UPG1")), r.GetInt("DYN_UPG_LV"),
				Ref(r.GetString("DYN_UPG2")),
				r.GetInt("LEADERSHIP"), r.GetInt("SCOUT"), r.GetInt("MOVE"), r.GetInt("REGEN"),
				r.GetInt("UNIT_CAT"), r.GetInt("LEADER_CAT"), r.GetInt("NEGOTIATE"),
				r.GetInt("SUBRACE"), r.GetString("RACE_ID").ToUpperInvariant(), r.GetBool("WATER_ONLY"),
				r.GetInt("LIFE_TIME"));
		}

		var dynUpgrades = DynUpgrades(globalsDir);

		// Unlike Summons, this list keeps one entry per row with raw ids, including empty or
		// placeholder references.
		var transformations = GameTables.Read(globalsDir, "Gtransf.dbf").Rows
			.Select(r => new Transformation(r.GetString("ATTACK_ID"), r.GetString("TRANSF_ID"))).ToList();

		// Immunity rows are returned ungrouped and unchecked, so an IMMUNECAT value that
		// ImmunityGrants rejects still passes here.
		return new RulesExtras(attacks, units,
			Immunities(globalsDir, "Gimmu.dbf"), Immunities(globalsDir, "GimmuC.dbf"), dynUpgrades,
			transformations);
	}

	// Иммунитеты, сгруппированные по юниту; IMMUNECAT вне ImmunityLevel — ошибка данных.
	private static IReadOnlyDictionary<string, IReadOnlyList<ImmunityGrant>> ImmunityGrants(string globalsDir, string file)
	{
		var byUnit = new Dictionary<string, List<ImmunityGrant>>(StringComparer.OrdinalIgnoreCase);
		foreach (var row in Immunities(globalsDir, file))
		{
			// Any value that has no ImmunityLevel member stops the whole load with an error naming
			// the file and the unit.
			if (!Enum.IsDefined(typeof(ImmunityLevel), row.ImmuneCat))
				throw new InvalidDataException(
					$"{file}: у юнита \"{row.UnitId}\" IMMUNECAT {row.ImmuneCat}, которого нет в Globals/LImmune.dbf");
			if (!byUnit.TryGetValue(row.UnitId, out var list))
				byUnit[row.UnitId] = list = new List<ImmunityGrant>();
			// A unit's grants keep the order of its rows in the table.
			list.Add(new ImmunityGrant(row.Immunity, (ImmunityLevel)row.ImmuneCat));
		}

		return byUnit.ToDictionary(p => p.Key, p => (IReadOnlyList<ImmunityGrant>)p.Value, StringComparer.OrdinalIgnoreCase);
	}

	// Строки таблицы иммунитетов (GIMMU/GIMMUC).
	private static IReadOnlyList<ImmunityRow> Immunities(string globalsDir, string file)
		=> GameTables.Read(globalsDir, file).Rows
			.Select(r => new ImmunityRow(r.GetString("UNIT_ID"), r.GetInt("IMMUNITY"), r.GetInt("IMMUNECAT"))).ToList();

	// GDYNUPGR.DBF → DynUpgrade по UPGRADE_ID; повтор ID — ошибка данных.
	private static IReadOnlyDictionary<string, DynUpgrade> DynUpgrades(string globalsDir)
	{
		var result = new Dictionary<string, DynUpgrade>(StringComparer.OrdinalIgnoreCase);
		foreach (var r in GameTables.Read(globalsDir, "GDynUpgr.dbf").Rows)
		{
			var id = r.GetString("UPGRADE_ID");
			// TryAdd fails on a repeated id and the loop then throws. Because the comparer ignores
			// case, ids that differ only in case also count as repeats.
			if (!result.TryAdd(id, new DynUpgrade(id, Bank.Parse(r.GetString("ENROLL_C")),
				    HitPoints: r.GetInt("HIT_POINT"), Armor: r.GetInt("ARMOR"), Regen: r.GetInt("REGEN"),
				    XpKilled: r.GetInt("XP_KILLED"), XpNext: r.GetInt("XP_NEXT"),
				    Move: r.GetInt("MOVE"), Negotiate: r.GetInt("NEGOTIATE"),
				    Damage: r.GetInt("DAMAGE"), Heal: r.GetInt("HEAL"),
				    Initiative: r.GetInt("INITIATIVE"), Power: r.GetInt("POWER"))))
				throw new InvalidDataException($"GDynUpgr.DBF: UPGRADE_ID \"{id}\" встречается дважды");
		}

		return result;
	}

	// Пустая ссылка в DBF — пустая строка или g000000000; Rules.Units обозначает её пустой строкой.
	internal static string Ref(string id) => id.Length == 0 || id.Equals(EmptyId, StringComparison.OrdinalIgnoreCase) ? "" : id;

	// Непустые ссылки WARD1–WARD4 атаки.
	internal static IReadOnlyList<string> Wards(D2.Data.Dbf.DbfRow r)
		=> new[] { "WARD1", "WARD2", "WARD3", "WARD4" }
			.Select(c => Ref(r.GetString(c))).Where(w => w.Length > 0).ToList();

	// Поиск файла в каталоге без учёта регистра имени.
	internal static string FindFile(string dir, string name) =>
		Directory.EnumerateFiles(dir).FirstOrDefault(f =>
			string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase))
		?? throw new FileNotFoundException(name + " не найден в " + dir);

	public sealed record AttackExtra(
		string Id,
		int Source,
		string AltAttackId,
		int QtyWards,
		IReadOnlyList<string> Wards,
		string NameTxt);

	/// <summary>
	/// The trailing parameters have defaults so callers can omit them, while LoadExtras always
	/// passes all of them.
	/// </summary>
	public sealed record UnitExtra(
		string Id,
		string UpgradeBuildingId,
		string DynUpg1Id,
		int DynUpgLevel,
		string DynUpg2Id,
		int Leadership,
		int Scout,
		int Move,
		int Regen,
		int Category,
		int LeaderCategory,
		int Negotiate,
		int Subrace = 0,
		string Race = "",
		bool WaterOnly = false,
		int LifeTime = 0);

	/// <summary>
	/// One raw row of an immunity table. ImmuneCat is not checked against ImmunityLevel.
	/// </summary>
	public sealed record ImmunityRow(string UnitId, int Immunity, int ImmuneCat);

	/// <summary>
	/// Both ids are kept exactly as read, without Ref, so either one can be empty or the
	/// placeholder.
	/// </summary>
	public sealed record Transformation(string AttackId, string TransformUnitId);

	/// <summary>
	/// Holds everything LoadExtras reads. The two immunity lists correspond to Gimmu and GimmuC
	/// respectively.
	/// </summary>
	public sealed record RulesExtras(
		IReadOnlyDictionary<string, AttackExtra> Attacks,
		IReadOnlyDictionary<string, UnitExtra> Units,
		IReadOnlyList<ImmunityRow> ImmunityBySource,
		IReadOnlyList<ImmunityRow> ImmunityByClass,
		IReadOnlyDictionary<string, DynUpgrade> DynUpgrades,
		IReadOnlyList<Transformation> Transformations);
}
