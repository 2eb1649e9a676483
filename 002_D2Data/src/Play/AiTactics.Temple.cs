using D2.Rules.Battle;
using D2.Rules.Magic;
using D2.Rules.Map;

namespace D2.Data.Play;

/// <summary>
/// Tactical-plan enumeration, scoring, and execution.
/// </summary>
public static partial class AiTactics
{
	/// <returns>scored temple-visit candidates</returns>
	private static IEnumerable<(AiTacticOption Option, double Score)> VisitTemples(GameSession session, AiTacticTurn turn, MapStack stack)
	{
		MapState map = session.Map;
		// A player with any entry in CapturedBy gets no temple candidates at all.
		if (map.Players.TryGetValue(stack.Owner, out MapPlayer? owner) && owner.CapturedBy.Length > 0)
		{
			yield break;
		}
		(int X, int Y) self = Position(map, stack);
		foreach (MapSite site in PlaceTargets(session, turn, stack))
		{
			if (site.Kind != SiteKind.Merchant || !site.Mission)
			{
				continue;
			}
			// only a stack hurt at least TempleDamage heads for the healer
			double damage = AiTactics.Damage(session, stack);
			if (damage < AiTactics.TempleDamage)
			{
				continue;
			}
			(int X, int Y) at = SiteEntrance(site);
			// The revive flag is code 6 alone: the leader is dead, and the rate and funds allow a
			// revive, but the owner has no temple built.
			double score = AiTacticEval.VisitTemple(turn.Weights, damage, Cheb(self, at),
				AiTactics.TempleHelps(session, turn.Purse, stack, site), AiTactics.LeaderReviveCode(session, stack) == NoTempleCode,
				turn.Memo.Status(stack.Id, site.Id, at.X, at.Y, turn.Day));
			// This exact score is the rejection value and is skipped. The test is exact equality,
			// so a score that differs even slightly is still yielded.
			if (score == -2.000666666e6)
			{
				continue;
			}
			// The last flag is set when the entrance is at most one Cheb step away, including
			// standing on it.
			yield return (new AiTacticOption(AiActionType.VisitTemple, stack.Id, site.Id, at.X, at.Y, null, Cheb(self, at) <= 1), score);
		}
	}
	/// <returns>Whether the site stocks an affordable item that revives a dead unit or heals an injured one.</returns>
	public static bool TempleHelps(GameSession session, Bank purse, MapStack stack, MapSite site)
	{
		ArgumentNullException.ThrowIfNull(session); ArgumentNullException.ThrowIfNull(purse); ArgumentNullException.ThrowIfNull(stack); ArgumentNullException.ThrowIfNull(site);
		MapState map = session.Map;
		// Unit ids missing from map.Units are dropped rather than failing.
		List<MapUnit> units = stack.UnitIds.Select(u => map.Units.GetValueOrDefault(u)).OfType<MapUnit>().ToList();
		// Hp at or below zero counts as dead. Injured means strictly between zero and HpMax.
		bool dead = units.Any(u => u.Hp <= 0), injured = units.Any(u => u.Hp > 0 && u.Hp < session.HpMax(u));
		IReadOnlyDictionary<string, Item> items = session.Book.Items;
		return site.Stock.Any(r =>
		{
			if (r.Count <= 0 || !items.TryGetValue(r.Item, out Item? item) || Economy.NotEnough(purse, session.ItemPrice(stack, item)))
			{
				return false;
			}
			// && binds tighter than ||, so a Restore item counts only when a unit is dead, and a
			// Heal item only when one is injured.
			return item.Category == ItemCategory.PotionRevive && dead || item.Category == ItemCategory.PotionHeal && injured;
		});
	}
	/// <returns>0 able / 2 no player, no revive rate or not enough funds / 5 leader missing or alive / 6 no temple built / 7 stack not inside a site</returns>
	public static int LeaderReviveCode(GameSession session, MapStack stack)
	{
		ArgumentNullException.ThrowIfNull(session); ArgumentNullException.ThrowIfNull(stack);
		MapState map = session.Map;
		// The checks run in this order, and the first failure sets the code. For example, a living
		// leader yields 5 even when no temple exists.
		if (!map.Units.TryGetValue(stack.LeaderId, out MapUnit? leader) || leader.Hp > 0)
		{
			return 5;
		}
		// A null ReviveRate is reported as 2, the same as a shortfall in funds.
		if (!map.Players.TryGetValue(stack.Owner, out MapPlayer? player) || session.ReviveRate(leader.Id) is not { } rate || Economy.NotEnough(player.Bank, rate))
		{
			return 2;
		}
		if (!Healing.HasTemple(player.Buildings, session.Book.Economy.Buildings))
		{
			return NoTempleCode;
		}
		return stack.Inside.Length == 0 ? 7 : 0;
	}
	/// <returns>The stock items bought.</returns>
	public static IReadOnlyList<string> BuyAtTemple(GameSession session, AiTacticTurn? turn, string stackId, string siteId)
	{
		ArgumentNullException.ThrowIfNull(session);
		MapState map = session.Map;
		if (!map.Stacks.TryGetValue(stackId, out MapStack? stack)
			|| map.Sites.FirstOrDefault(s => Same(s.Id, siteId)) is not { Kind: SiteKind.Merchant })
		{
			return [];
		}
		// The turn's purse is used when there is one, so purchases draw on the planned budget.
		// Without a turn, the owner must be in map.Players or the indexer throws.
		Bank purse = turn?.Purse ?? map.Players[stack.Owner].Bank;
		List<string> bought = [];
		// Dead units are served before injured ones so revives get the money first. Each Temple()
		// call buys at most one item, and the first unit that gets nothing ends the pass.
		foreach (string id in stack.UnitIds)
		{
			if (map.Units.TryGetValue(id, out MapUnit? body) && body.Hp <= 0 && !Temple(ItemCategory.PotionRevive)) // the dead first
			{
				break;
			}
		}
		foreach (string id in stack.UnitIds)
		{
			if (map.Units.TryGetValue(id, out MapUnit? body) && body.Hp > 0 && body.Hp < session.HpMax(body) && !Temple(ItemCategory.PotionHeal))
			{
				break;
			}
		}
		return bought;
		bool Temple(ItemCategory kind)
		{
			IReadOnlyDictionary<string, Item> items = session.Book.Items;
			// The site is looked up again on each call. First cannot miss here because the same id
			// was found above.
			foreach (MerchantStock r in map.Sites.First(s => Same(s.Id, siteId)).Stock)
			{
				if (r.Count > 0 && items.TryGetValue(r.Item, out Item? item) && item.Category == kind && session.ItemPrice(stack, item) is { } price && !Economy.NotEnough(purse, price))
				{
					purse = Treasury.Pay(purse, price);
					bought.Add(r.Item);
					return true;
				}
			}
			return false;
		}
	}
	private static readonly int[] FrontCells = [0, 2, 4];

	// the kick-out neighbour fan, in scan order
	public static readonly IReadOnlyList<(int, int)> KickOutOffsets = [(-1, 1), (0, 1), (1, 1), (1, 0), (1, -1)];

	// blocker scan cells: the centre first, then the neighbours
	private static readonly (int, int)[] BlockerCells = [(0, 0), (1, 1), (0, 1), (1, 0), (-1, 1), (1, -1), (0, -1), (-1, -1), (-1, 0)];
	// support-magic attack classes of a duel side
	private static readonly HashSet<AttackClass> DuelSupportClasses = [.. Enum.GetValues<AttackClass>().Where(Attacks.TargetsAllies)];

	private sealed record AttackSide(double P, bool Passed, bool Human, bool RaceNeutral, IReadOnlyList<string> Units, bool StackOutside, bool SpellBank);

	// within one picker call every stack cell is from the same snapshot, so
	// caching the full multi-leg Route costs one search per distinct stack/target cell.
	private sealed class RouteCache
	{
		/// <summary>
		/// The key holds the move mode and recruit flag, so one cell reached under different modes
		/// keeps separate paths.
		/// </summary>
		private readonly Dictionary<(string Stack, int X, int Y, int Mode, int Recruit), StackPath> _paths = [];
		public StackPath Get(GameSession session, MapStack stack, AiTacticOption a)
		{
			(int Mode, int Recruit) mode = MoveMode(session, a);
			var key = (stack.Id, a.X, a.Y, mode.Mode, mode.Recruit);
			return _paths.TryGetValue(key, out StackPath? path) ? path : _paths[key] = Route(session, stack, a);
		}
	}

	private readonly record struct Blocking(string Id, int X, int Y, bool IsBag);
}
