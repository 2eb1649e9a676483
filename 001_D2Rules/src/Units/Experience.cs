using D2.Rules.Battle;
using D2.Rules.Map;
using Difficulty = D2.Rules.Map.Difficulty;

namespace D2.Rules.Units;

/// <summary>Опыт юнитов: кому начисляется с боя, как делится и как начисляется.</summary>
public static class Experience
{
	/// <summary>Способность «Мастер оружия».</summary>
	public const int WeaponMasterAbility = 6;

	/// <summary>Категория лидера.</summary>
	public const int LeaderCategory = 2;

	/// <summary>Бит статуса юнита: скрытый.</summary>
	public const int HiddenStatusBit = 30;

	/// <summary>Бит статуса юнита: призванный.</summary>
	public const int SummonStatusBit = 27;

	/// <summary>Бит статуса юнита: опыт учтён.</summary>
	public const int XpCountedStatusBit = 0;

	/// <summary>Прибавка опыта человеку на лёгкой сложности, %.</summary>
	public const int HumanEasyXpPercent = 20;

	/// <summary>Рекомендуемый уровень, с которого ИИ получает бонус опыта.</summary>
	public const int AiXpBonusMinSuggestedLevel = 10;

	/// <summary>Юнит получает опыт с боя: он жив, не скрыт и не из категорий 1, 4 и 5.</summary>
	public static bool Receives(int category, bool alive, bool hidden = false)
		=> alive && !hidden && category is not (UnitCategory.Noble or UnitCategory.Summon or UnitCategory.Illusion);

	/// <summary>Категория растит опыт с боя: все, кроме категорий 1, 4, 5 и 8.</summary>
	public static bool GainsXp(int category)
		=> category is not (UnitCategory.Noble or UnitCategory.Summon or UnitCategory.Illusion or UnitCategory.Guardian);

	/// <summary>Опыт с убийств: опыт убитого делится поровну между получателями (без призванных), доли суммируются по юнитам.</summary>
	public static IReadOnlyDictionary<string, int> Accumulate(IEnumerable<Kill> kills)
	{
		// Keys ignore case, so unit IDs that differ only in case add into one total.
		var byUnit = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		// Kills with no receivers left after removing summoned units are skipped, which also keeps
		// the divisor below above zero.
		foreach (var kill in kills.Where(k => k.Receivers.Count - k.Summoned > 0))
		{
			// The divisor leaves out summoned units, but every listed receiver gets the share.
			// Integer division drops the remainder: 100 XP over 3 takes 33 each.
			var share = kill.XpKilled / (kill.Receivers.Count - kill.Summoned);
			foreach (var unitId in kill.Receivers)
				byUnit[unitId] = byUnit.GetValueOrDefault(unitId) + share;
		}
		return byUnit;
	}

	/// <summary>Повышает уровень лидера, пока опыта хватает до порога и не достигнут предел: уровень +1, опыт 0, очки умений +1.</summary>
	public static LeaderProgress LevelUpLeader(LeaderProgress leader, Func<int, int> xpNextOf, int maxLevel)
	{
		// Each step resets Xp to 0, so with a positive threshold at most one level is gained per
		// call. The 100-step limit only bounds the loop.
		for (var guard = 0; guard < 100; guard++)
		{
			// A maxLevel of zero or less means there is no level cap.
			if (maxLevel > 0 && leader.Level >= maxLevel)
				return leader;
			var need = xpNextOf(leader.Level);
			// A non-positive threshold stops levelling instead of looping.
			if (need <= 0 || leader.Xp < need)
				return leader;
			leader = new(leader.Level + 1, 0, leader.PendingSkills + 1);
		}
		throw new InvalidOperationException($"повышение лидера не сошлось за 100 шагов с уровня {leader.Level} — порог не растёт");
	}

	/// <summary>Путь повышения юнита: лидер, последняя ступень, следующая ступень открыта или закрыта.</summary>
	public static UpgradePath PathOf(int category, bool dynLevel, int successors, bool successorBuilt, bool neutralOwner = false)
		=> category == LeaderCategory ? UpgradePath.Leader
			: successors == 0 || neutralOwner ? UpgradePath.LastTier
			: dynLevel || successorBuilt ? UpgradePath.SuccessorOpen
			: UpgradePath.SuccessorBlocked;

	/// <summary>Сколько опыта получает юнит: общая пачка, затем обрезка по пути повышения.</summary>
	public static int Amount(int accumulated, int xp, int xpNext, UpgradePath path, int weaponMasterPercent = 0, XpBoost? boost = null, bool nextTierCreated = false, bool atMaxLevel = false)
	{
		if (path == UpgradePath.Leader && atMaxLevel) return 0; // Лидер на предельном уровне опыта не получает
		// A null boost counts as no bonus, with the AI percent at 100.
		var amount = GroupAmount(accumulated, weaponMasterPercent, boost ?? XpBoost.None);
		// The last tier keeps the full amount. Successor paths are capped at the remaining gap and
		// never go negative: xp 90, threshold 100, amount 25 gives 10.
		return path switch
		{
			UpgradePath.Leader => LeaderAmount(amount, xp, xpNext, nextTierCreated),
			UpgradePath.LastTier => amount,
			_ => Math.Clamp(xpNext - xp, 0, Math.Max(amount, 0)),
		};
	}

	/// <summary>Прирост опыта юнита за бой с учётом порога следующей ступени.</summary>
	public static int BattleXp(int accumulated, int xp, int xpNext, UpgradePath path, XpBoost? boost = null, bool nextTierCreated = false, bool atMaxLevel = false)
	{
		if (path == UpgradePath.Leader && atMaxLevel) return 0; // Лидер на предельном уровне опыта не получает
		var amount = GroupAmount(accumulated, 0, boost ?? XpBoost.None);
		// For a leader, the result is the gain, which is the new total minus the current xp.
		if (path == UpgradePath.Leader)
			return LeaderXpAfter(xp, LeaderAmount(amount, xp, xpNext, nextTierCreated), xpNext, nextTierCreated) - xp;
		// A blocked successor stops one point short of the threshold: xp 90, threshold 100 gives
		// at most 9.
		return Math.Clamp(xpNext - (path == UpgradePath.SuccessorBlocked ? 1 : 0) - xp, 0, Math.Max(amount, 0));
	}

	/// <summary>Общая пачка опыта: бонус Мастера оружия, прибавка человеку на лёгкой сложности, не меньше 1, затем процент ИИ.</summary>
	public static int GroupAmount(int accumulated, int weaponMasterPercent, XpBoost boost)
	{
		// Integer percent: 50 with 20% gives 60.
		var amount = accumulated + accumulated * weaponMasterPercent / 100;
		if (boost.HumanOnEasy) amount += amount * HumanEasyXpPercent / 100;
		// The floor of 1 comes before the AI percent, so a battle that earned nothing still grants
		// at least 1 at 100%.
		if (amount <= 0) amount = 1;
		return amount * boost.AiPercent / 100;
	}

	/// <summary>Процент опыта ИИ по сложности, начиная с рекомендуемого уровня <see cref="AiXpBonusMinSuggestedLevel"/>.</summary>
	public static int AiXpPercent(Difficulty difficulty, int suggestedLevel)
	{
		// Below suggested level 10 the AI always gets 100%, whatever the difficulty.
		if (suggestedLevel < AiXpBonusMinSuggestedLevel) return 100;
		return difficulty switch
		{
			Difficulty.Average => 125,
			Difficulty.Hard => 150,
			Difficulty.VeryHard => 200,
			_ => 100,
		};
	}

	/// <summary>Ежедневный опыт: доля порога в процентах, гарнизону вдвое.</summary>
	public static int AiDailyXp(int xpNext, int percent, bool fortGarrison)
		=> xpNext * (fortGarrison ? 2 * percent : percent) / 100;

	/// <summary>Опыт лидера, обрезанный до порога, если следующая ступень уже создана.</summary>
	public static int LeaderAmount(int amount, int xp, int xpNext, bool nextTierCreated)
		=> nextTierCreated && amount > 0 && xp + amount >= xpNext ? Math.Max(xpNext - xp, 0) : amount;

	/// <summary>Опыт лидера после начисления: без следующей ступени при достижении порога начисление меньше на единицу; итог в пределах от 0 до порога.</summary>
	public static int LeaderXpAfter(int xp, int amount, int xpNext, bool nextTierCreated)
	{
		// With no next tier, reaching the threshold grants one point less. The total is then
		// clamped to 0 through xpNext: xp 95, amount 5, threshold 100 gives 99.
		if (xp + amount >= xpNext && !nextTierCreated) amount--;
		return Math.Clamp(xp + amount, 0, Math.Max(xpNext, 0));
	}

	/// <summary>Путь повышения юнита.</summary>
	public enum UpgradePath { Leader, LastTier, SuccessorOpen, SuccessorBlocked }
}
