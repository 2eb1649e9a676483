using D2.Data.Play;
using D2.Rules.Magic;
using D2.Rules.Map;

namespace D2.Data.Ui.Windows;

/// <summary>
/// Установка жезла отрядом: отказы начала и цели, пояснения отказа, вопрос с
/// ценой и форма курсора.
/// </summary>
public static class DropRodLogic
{
	public const string PanelText = "X005TA0284";

	public const string Ask = "X005TA0265";

	public const string NeedLeader = "X005TA0506";

	public const string DeadLeader = "X005TA0543";

	public const string NoMoves = "X005TA0542";

	public const string InFort = "X005TA0544";

	public const string NoGold = "X005TA0507";

	public const string RodNear = "X005TA0356";

	public const string AllyLand = "X005TA0647";

	public const string CursorValid = "DROPRODVAL";

	public const string CursorInvalid = "DROPRODINV";

	/// <summary>
	/// Отказ начала установки или null: нужен живой лидер со способностью ставить
	/// жезл, очки хода, отряд вне крепости и золото на жезл.
	/// </summary>
	public static string? StartRefusal(WindowContext c, string stackId)
	{
		ArgumentNullException.ThrowIfNull(c);
		GameSession session = c.Session;
		MapState map = session.Map;
		GameBook book = session.RequireBook();
		if (!map.Stacks.TryGetValue(stackId, out MapStack? stack))
		{
			// An unknown stack yields no refusal here; the target check reports it.
			return null;
		}

		MapPlayer player = map.Players[stack.Owner];
		// The ability code 13 is the same one RodLeaders filters on, so the names listed are the
		// leaders that would pass this check.
		if (!map.Units.TryGetValue(stack.LeaderId, out MapUnit? leader)
			|| !session.LeaderAbilitiesOf(stack).Contains(13))
		{
			return UiTemplate.Fill(c.Text(NeedLeader),
				("LEADER", string.Join(", ", RodLeaders(c, player.RaceId))));
		}

		// The checks run in a fixed order and only the first failure is reported: leader, life,
		// moves, fort, gold.
		if (leader.Hp <= 0)
		{
			return c.Text(DeadLeader);
		}

		if (stack.Move <= 0)
		{
			return c.Text(NoMoves);
		}

		if (stack.Inside.Length > 0)
		{
			return c.Text(InFort);
		}

		Bank cost = Treasury.RodPrice(book.Treasury);
		// The bank must cover at least one whole rod price.
		return Treasury.Affordable(player.Bank, cost) < 1
			? UiTemplate.Fill(c.Text(NoGold), ("COST", cost.Gold))
			: null;
	}

	/// <summary>Имена лидеров расы, умеющих ставить жезл.</summary>
	private static IEnumerable<string> RodLeaders(WindowContext c, string raceId)
	{
		GameBook book = c.Session.RequireBook();
		// A race with no leader list gives an empty list, so LEADER is filled with an empty
		// string.
		return (book.RaceLeaders.GetValueOrDefault(raceId) ?? Array.Empty<string>())
			.Where(t => book.InnateAbilities.GetValueOrDefault(t)?.Contains(13) == true)
			.Select(c.UnitName);
	}

	/// <summary>Отказ цели или null, когда жезл можно поставить.</summary>
	public static string? Refusal(WindowContext c, string stackId, int x, int y)
	{
		ArgumentNullException.ThrowIfNull(c);
		GameSession session = c.Session;
		MapState map = session.Map;
		GameBook book = session.RequireBook();
		if (!map.Stacks.TryGetValue(stackId, out MapStack? stack))
		{
			// A missing stack gives a non-null refusal, so Cursor shows the invalid shape.
			return "нет отряда";
		}

		MapPlayer player = map.Players[stack.Owner];
		return Rods.PlaceRefusal(map, x, y, player.Bank, book.Treasury,
			[.. session.LeaderAbilitiesOf(stack)], AllyTerrain(c, player.RaceId));
	}

	/// <summary>Форма курсора по цели.</summary>
	public static string Cursor(WindowContext c, string stackId, int x, int y) =>
		Refusal(c, stackId, x, y) is null ? CursorValid : CursorInvalid;

	/// <summary>
	/// Пояснение отказа цели: рядом уже стоит жезл или земля принадлежит союзнику;
	/// null, когда цель годна или причина иная.
	/// </summary>
	public static string? ClickMessage(WindowContext c, string stackId, int x, int y)
	{
		ArgumentNullException.ThrowIfNull(c);
		if (Refusal(c, stackId, x, y) is null)
		{
			return null;
		}

		MapState map = c.Session.Map;
		// "Near" means within 2 cells on both axes, a 5x5 square: a rod at (10,10) marks (12,8) as
		// near but not (13,10).
		if (map.Rods.Values.Any(r => Math.Abs(r.X - x) <= 2 && Math.Abs(r.Y - y) <= 2))
		{
			return RodNear;
		}

		MapPlayer player = map.Players[map.Stacks[stackId].Owner];
		// Contains guards At; a null ally test or a coordinate off the map gives no explanation.
		return map.Contains(x, y) && AllyTerrain(c, player.RaceId) is { } ally
			&& ally(map.At(x, y).Terrain) ? AllyLand : null;
	}

	/// <summary>Вопрос об установке с ценой жезла.</summary>
	public static string Question(WindowContext c)
	{
		ArgumentNullException.ThrowIfNull(c);
		GameBook book = c.Session.RequireBook();
		return UiTemplate.Fill(c.Text(Ask),
			("COST", Treasury.RodPrice(book.Treasury).Gold));
	}

	/// <summary>Нужно ли отряду подойти к цели.</summary>
	public static bool NeedsWalk(MapStack stack, int x, int y)
	{
		ArgumentNullException.ThrowIfNull(stack);
		// This is the larger of the two axis distances, so diagonal neighbours count as adjacent:
		// from (5,5), (6,6) needs no walk but (7,5) does.
		return Math.Max(Math.Abs(stack.X - x), Math.Abs(stack.Y - y)) > 1;
	}

	/// <summary>
	/// Спрашивать ли об установке сегодня: отряд уже у цели либо путь ведёт к
	/// цели и достижим до предпоследней точки.
	/// </summary>
	public static bool AsksToday(StackPath? path, int x, int y, bool near)
	{
		// The path must have more than two points and end exactly on the target; for example, with
		// 5 points Reachable must be at least 3.
		return near || path is { Points.Count: > 2 } p && p.Points[p.Points.Count - 1].X == x
			&& p.Points[p.Points.Count - 1].Y == y && p.Reachable >= p.Points.Count - 2;
	}

	/// <summary>
	/// Признак земли союзников для расы владетеля; null, когда расы нет в книге.
	/// </summary>
	private static Func<int, bool>? AllyTerrain(WindowContext c, string raceId)
	{
		GameBook book = c.Session.RequireBook();
		MapState map = c.Session.Map;
		// A race missing from the book gives null, so the ally test is skipped and ClickMessage
		// never returns AllyLand.
		return book.Economy.Races.TryGetValue(raceId, out RaceInfo? race)
			? Diplomacy.AllyTerrain(map.Relations, Diplomacy.PlayerRaces(map, book.Economy), race.RaceType)
			: null;
	}
}
