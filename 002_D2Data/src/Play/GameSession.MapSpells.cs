using D2.Data.Map;
using D2.Rules.Magic;
using D2.Rules.Map;
using D2.Rules.Units;
using System;
using System.Collections.Generic;
using System.Linq;

namespace D2.Data.Play;

/// <summary>Торговля у объекта, не центра: наём и переподготовка на карте. Заклинания на карте вне боя:
/// смена ландшафта, снятие жезлов, модификаторы, обереги и восполнение движения.</summary>
public sealed partial class GameSession
{
	/// <summary>Нанять наёмника у объекта-наёмника в отряд. Цена берётся из <see cref="MercenaryPrice"/>,
	/// для ИИ — с надбавкой.</summary>
	public string HireMercenary(string stackId, string siteId, string unitType, int? cell = null, bool ai = false)
	{
		var rules = RequireBook();
		var map = Map;
		if (!map.Stacks.TryGetValue(stackId, out var stack)) return $"нет отряда {stackId}";
		var site = map.Sites.FirstOrDefault(s => Same(s.Id, siteId));
		if (site is not { Kind: SiteKind.Mercenaries }) return $"{siteId} — не наёмник";
		var offer = site.Roster.FirstOrDefault(o => Same(o.UnitType, unitType));
		if (offer is null) return $"у наёмника нет {unitType}";
		if (!rules.TryGlobal(offer.UnitType, out var globalId, out _) || !rules.Rules.Units.TryGetValue(globalId, out var type))
			return $"{unitType} нет в правилах";
		var paid = MercenaryPrice(stack, offer);
		var grown = rules.Grown(offer.UnitType, offer.Level);
		if (paid is null || grown is null) return $"{unitType} нет в правилах";
		// The AI surcharge is applied on top of the price that already has the leadership
		// discount.
		if (ai) paid = SiteTrade.AiPrice(paid, State.Info.SuggestedLevel >= AiStackUnits.HighSuggestedLevel, State.Info.Difficulty); //—ИИ дороже
		var player = map.Players[stack.Owner];
		var cells = UnitCells.Of(stack.UnitIds, stack.Slots);
		var large = !type.SizeSmall;
		var trade = SiteTrade.HireUnit(site.Roster, unitType, type.SizeSmall, SiteTrade.FreeCells(Leadership(stack), cells.Occupied), paid, player.Bank);
		if (trade.Refused is { } refused) return refused;

		var chosenCell = cell ?? FirstFit(cells.Slots(), large);
		// Every refusal returns before any copy is built, so a refused hire leaves the map
		// unchanged.
		if (PlaceRefusal(stackId, globalId, chosenCell) is { } place) return place;
		var ids = map.IdNext;
		// NewId advances the copied counter, and the copy is stored through With(ids:).
		var unitId = NewId(ref ids, map.Units.Keys, stackId, "UN");
		var units = map.Units.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
		units[unitId] = new MapUnit { Id = unitId, TypeId = type.Id.ToUpperInvariant(), Level = grown.Level, Hp = grown.Type.HitPoints };
		var slots = cells.Slots();
		// Slots hold the index of the new unit in UnitIds, which is the count before the append.
		slots[chosenCell] = stack.UnitIds.Count;
		// A large unit takes two neighbouring cells, chosenCell and chosenCell+1.
		if (large) slots[chosenCell + 1] = stack.UnitIds.Count;
		var stacks = map.Stacks.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
		stacks[stackId] = stack with { UnitIds = [.. stack.UnitIds, unitId], Slots = slots };
		//---------------------- артефакт, нацеленный на отряд, учитывает нового участника
		units = EquipOnMembership(units, stack, stacks[stackId].UnitIds) ?? units;
		var players = map.Players.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
		players[player.Id] = player with { Bank = trade.Purse }; //— ресурсы синхронно с банком
		var sites = map.Sites.Select(s =>
		{
			// Comparing by reference replaces only the exact site record found above.
			if (!ReferenceEquals(s, site)) return s;
			return s with { Roster = trade.State };
		}).ToList();
		State = State with { Looks = Retold(Looks, With(map, stacks: stacks, units: units, players: players, sites: sites, idNext: ids), Looks.Stacks) };
		Observer?.Happened(new TurnSight(TurnSightKind.Bought, player.Id, 0, 0, unitId));
		return null;
	}

	/// <summary>Цена найма со скидкой по лидерству отряда; нет цены в правилах — <c>null</c>.</summary>
	public Bank MercenaryPrice(MapStack stack, MercenaryOffer offer)
	{
		ArgumentNullException.ThrowIfNull(stack); ArgumentNullException.ThrowIfNull(offer);
		return RequireBook().HirePrice(offer.UnitType, offer.Level) is { } price ? SiteTrade.LeaderDiscount(price, LowerCostPercent(stack)) : null;
	}

	/// <summary>Переподготовка юнита отряда у тренера: юнит получает опыт за плату, цена зависит от опыта,
	/// недостающего до следующего уровня.</summary>
	public string Train(string stackId, string siteId, string unitId, out Bank paid, bool ai = false)
	{
		// paid stays zero on every refusal path.
		paid = Bank.Zero;
		var rules = RequireBook();
		var map = Map;
		if (!map.Stacks.TryGetValue(stackId, out var stack)) return $"нет отряда {stackId}";
		if (!stack.UnitIds.Contains(unitId, StringComparer.OrdinalIgnoreCase)) return $"{unitId} не в {stackId}";
		var site = map.Sites.FirstOrDefault(s => Same(s.Id, siteId));
		if (site is not { Kind: SiteKind.Trainer }) return $"{siteId} — не тренер";
		var refusal = TrainRefusal(stack.Owner, unitId);
		if (refusal is not null) return refusal;
		if (TrainingRate(unitId) is not { } rate) return $"нет цены обучения {unitId}";
		var player = map.Players[stack.Owner];
		var unit = map.Units[unitId];
		var next = rules.XpNextOf(unit.TypeId, unit.Level);
		var trade = ai
			? SiteTrade.TrainAi(unit.Xp, next, rate, player.Bank, State.Info.SuggestedLevel >= AiStackUnits.HighSuggestedLevel, State.Info.Difficulty) //—ИИ платит дороже
			: SiteTrade.Train(unit.Xp, next, rate, player.Bank);
		if (trade.Refused is { } refused) return refused;
		// Taking the difference of the two purses means the AI surcharge is included in paid.
		paid = player.Bank - trade.Purse;
		var units = map.Units.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
		units[unitId] = unit with { Xp = trade.State };
		var players = map.Players.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
		players[player.Id] = player with { Bank = trade.Purse };
		State = State with { Looks = Retold(Looks, With(map, units: units, players: players), Looks.Stacks) };
		Observer?.Happened(new TurnSight(TurnSightKind.Trained, player.Id, 0, 0, unitId));
		return null;
	}

	/// <summary>Клетки в квадрате заклинания, которые оно перекрасит: не заняты, подходящей земли, не рядом
	/// с «CR» и ещё не того ландшафта, что у заклинания.</summary>
	private List<(int X, int Y)> TerrainCells(Spell spell, int cx, int cy)
	{
		var map = Map;
		var reach = spell.Area / 2;
		var cells = new List<(int X, int Y)>();
		// The square starts reach = Area/2 cells before the centre. With Area 3 and cx 10, x runs
		// from 9 to 11. With Area 4, x runs from 8 to 11, so the extra column is on the high side.
		// Near the edges the square is cut off rather than shifted.
		for (var y = Math.Max(0, cy - reach); y < Math.Min(map.Size, cy - reach + spell.Area); y++)
		for (var x = Math.Max(0, cx - reach); x < Math.Min(map.Size, cx - reach + spell.Area); x++)
		{
			if (Blocked(x, y, TerrainBlockers) || map.Tiles[x, y].Ground is not (Ground.Plain or Ground.Forest)) continue;
			var adjacent = false;
			// This scan also includes the cell itself, and Contains skips neighbours that lie off
			// the map.
			for (var nx = x - 1; nx <= x + 1 && !adjacent; nx++)
			for (var ny = y - 1; ny <= y + 1 && !adjacent; ny++)
				adjacent = map.Contains(nx, ny) && Blocked(nx, ny, ["CR"]);
			if (adjacent || (int)map.Tiles[x, y].Ground == spell.Ground) continue;
			cells.Add((x, y));
		}
		return cells;
	}

	/// <summary>Whether something on plan cell (x,y) matches one of the codes: an object by its type id (a landmark),
	/// or any id by its kind, the fifth and sixth characters ("CR").</summary>
	private bool Blocked(int x, int y, IReadOnlyList<string> codes)
		=> Map.Plan.TryGetValue((x, y), out var ids) && ids.Any(id =>
			(Map.Objects.TryGetValue(id, out var o) && codes.Contains(o.TypeId, StringComparer.OrdinalIgnoreCase))
			|| (id.Length >= 6 && codes.Contains(id.Substring(4, 2), StringComparer.OrdinalIgnoreCase)));

	/// <summary>Перекрасить собранные клетки в ландшафт заклинания.</summary>
	private void TerrainSpell(Spell spell, int x, int y)
	{
		var cells = TerrainCells(spell, x, y);
		if (cells.Count == 0) return;
		// Edits go to a copy, so the current tiles stay unchanged until State is replaced.
		var tiles = (Tile[,])Map.Tiles.Clone();
		foreach (var (px, py) in cells)
			tiles[px, py] = new Tile((byte)((tiles[px, py].Raw & ~0b11_1111) | ((spell.Ground & 0b111) << 3) | 5));
		State = State with { Looks = Retold(Looks, WithTiles(Map, tiles), Looks.Stacks) };
	}

	/// <summary>Прибор на клетке, если он есть.</summary>
	private MapRod RodAt(int x, int y)
		=> Map.Rods.Values.FirstOrDefault(r => r.X == x && r.Y == y);

	/// <summary>Убрать прибор с клетки: из карты, из плана клетки и из облика.</summary>
	private void RodSpell(int x, int y)
	{
		var rod = RodAt(x, y);
		if (rod is null) return;
		var map = Map;
		var rods = map.Rods.Where(p => !Same(p.Key, rod.Id)).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
		var plan = map.Plan.ToDictionary(p => p.Key, p => p.Value);
		// The rod id is also removed from the plan list for its cell.
		if (plan.TryGetValue((rod.X, rod.Y), out var ids))
			plan[(rod.X, rod.Y)] = [.. ids.Where(id => !Same(id, rod.Id))];
		var state = WithRods(With(map, plan: plan), rods);
		State = State with
		{
			Looks = Retold(Looks, state, Looks.Stacks) with
			{
				Rods = [.. Looks.Rods.Where(r => !Same(r.Id, rod.Id))]
			}
		};
	}

	/// <summary>Модификатор заклинания: каждому юниту отрядов-целей добавить модификатор до конца срока.</summary>
	private void ModifySpell(string playerId, Spell spell, int x, int y)
	{
		if (spell.ModifierId.Length == 0) return;
		var map = Map;
		var units = map.Units.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
		var records = map.SpellEffects.ToList();
		var stop = SpellCast.TurnStop(map.Turn);
		var touched = Targets(playerId, spell, x, y, false).Select(t => t.Stack.Id).ToList();
		foreach (var stackId in touched)
		foreach (var unitId in map.Stacks[stackId].UnitIds)
			AddEffect(units, records, unitId, spell.Id, spell.ModifierId, playerId, stop);
		State = State with { Looks = Retold(Looks, With(map, units: units, spellEffects: records), Looks.Stacks) };
		// This runs after State is replaced, so ClampMove reads the stacks of the new map.
		ClampMove(touched);
	}

	/// <summary>Срезать движение отрядов до их дневного запаса.</summary>
	private void ClampMove(IEnumerable<string> stackIds)
	{
		// Distinct means a stack listed more than once is clamped only once.
		foreach (var id in stackIds.Distinct(StringComparer.OrdinalIgnoreCase).ToList())
		{
			if (!Map.Stacks.TryGetValue(id, out var stack)) continue;
			// A negative allowance is treated as 0.
			var max = Math.Max(DayAllowance(stack), 0);
			if (stack.Move > max) SetMove(id, max);
		}
	}

	/// <summary>Наложить обереги заклинания на каждого юнита отряда в точке.</summary>
	private void WardSpell(string playerId, Spell spell, int x, int y)
	{
		// Wards reach only the stack standing at the point, not the spell's target set.
		if (spell.Wards.Count == 0 || StackAt(x, y) is not { } stack) return;
		var map = Map;
		var units = map.Units.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
		var records = map.SpellEffects.ToList();
		var stop = SpellCast.TurnStop(map.Turn);
		foreach (var unitId in stack.UnitIds)
		foreach (var modifierId in spell.Wards)
			AddEffect(units, records, unitId, spell.Id, modifierId, playerId, stop);
		State = State with { Looks = Retold(Looks, With(map, units: units, spellEffects: records), Looks.Stacks) };
		ClampMove([stack.Id]);
	}

	/// <summary>Добавить юниту модификатор и запись о нём с ходом окончания. Если юнита нет в карте,
	/// ничего не добавляется.</summary>
	private static void AddEffect(Dictionary<string, MapUnit> units, List<SpellEffectRecord> records,
		string unitId, string origin, string modifierId, string casterId, int turnStop)
	{
		// A missing unit gets neither a modifier nor a record.
		if (!units.TryGetValue(unitId, out var unit)) return;
		// The same uppercased id goes to both the unit and the record. A repeated cast appends the
		// modifier again.
		var modifier = modifierId.ToUpperInvariant();
		units[unitId] = unit with { Modifiers = [.. unit.Modifiers, modifier] };
		records.Add(new SpellEffectRecord(unitId, origin.ToUpperInvariant(), modifier, casterId, turnStop));
	}

	/// <summary>Восполнить отрядам-целям долю дневного запаса движения. Потолок — дневной запас отряда,
	/// но уже накопленное сверх него не срезается.</summary>
	private void RestoreMoveSpell(string playerId, Spell spell, int x, int y)
	{
		if (spell.RestoreMovePercent == 0) return;
		var map = Map;
		var stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
		foreach (var (stack, _) in Targets(playerId, spell, x, y, false).ToList())
		{
			var day = DayAllowance(stack);
			// Integer division rounds the bonus down, so a small allowance can give 0.
			var bonus = day * spell.RestoreMovePercent / Percent;
			// The ceiling is max(day, Move), so surplus the stack already has is kept. With day 20
			// and bonus 10, Move 15 becomes 20, while Move 30 stays 30.
			stacks[stack.Id] = stack with { Move = Math.Clamp(stack.Move + bonus, 0, Math.Max(day, stack.Move)) };
		}
		State = State with { Looks = Retold(Looks, With(map, stacks: stacks), Looks.Stacks) };
	}
}
