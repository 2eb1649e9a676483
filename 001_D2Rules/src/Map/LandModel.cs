/*
 * Simulates, day by day, how a player's own land grows across the map. Day 1 is every tile of the
 * player's terrain. Each later day copies the previous set and lets each active source grow by its
 * quota through LandWalk.Walk. Sources that start that day are then recoloured and grown with
 * their acquisition quota. Growth skips impassable tiles, blocked cells the source does not
 * occupy, other owners' rods, and cells LandWalk.NearForeignRodCrystal rejects. Days are computed
 * lazily into _days, and growth freezes once no more change is possible.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
namespace D2.Rules.Map;

/// <summary>
/// Рост своей земли по дням: стартовые клетки, столица, деревни и жезлы игрока,
/// с учётом непроходимых клеток, чужих жезлов и кристаллов.
/// </summary>
public sealed class LandModel
{
	public const int CellsPerDay = 10;
	/// <summary>
	/// A radius of 1 gives the 3×3 square around each crystal that NodeCells returns.
	/// </summary>
	public const int NodeBlockRadius = 1;
	/// <summary>
	/// Added to both coordinates of a site's anchor: a site at (10,4) gets the centre (12,6).
	/// </summary>
	public const int FortCentreOffset = 2;
	const string CrystalKind = "CR";
	/// <summary>
	/// Players with this RaceId, compared case-insensitively, count as neutral in Neutral.
	/// </summary>
	private const string NeutralRace = "G000RR0004";
	readonly MapState _map;
	readonly HashSet<(int X, int Y)> _start;
	/// <summary>
	/// Kept in the given order, so index 0 is the main source and supplies Centre.
	/// </summary>
	readonly IReadOnlyList<LandSource> _sources;
	/// <summary>
	/// An ordinal-sorted copy, so Advance grows sources in a stable order; sources earlier in this
	/// order claim contested cells first.
	/// </summary>
	readonly IReadOnlyList<LandSource> _byId;
	/// <summary>
	/// Union of Own cells per Id, keyed case-insensitively; Rejected uses it so a source may grow
	/// onto blocked cells it already occupies.
	/// </summary>
	readonly Dictionary<string, HashSet<(int, int)>> _ownOf;
	readonly IReadOnlySet<(int, int)> _blocked;
	readonly HashSet<(int, int)> _crystals;
	/// <summary>
	/// Foreign rods carry a null source and are always present; the player's own rods carry their
	/// source so RodsOn can time them.
	/// </summary>
	readonly List<(LandSource? Source, (int, int) Cell, string Id)> _rods;
	readonly LandQuotas _quotas;
	/// <summary>
	/// The latest day any source starts, ends or changes quota step, and at least 1. An open-ended
	/// Until counts as 1: Since 3, Until open and steps on days 5 and 7 give 7.
	/// </summary>
	readonly int _lastEvent;
	bool _frozen;

	public (int X, int Y) Centre => _sources[0].Centre;
	public int StartCells => _start.Count;
	public int Reachable { get; }


	/// <summary>
	/// _days[i] is the land at the end of day i+1; these sets are never changed after being cached.
	/// </summary>
	readonly List<HashSet<(int, int)>> _days = [];
	/// <summary>
	/// Filled by Grow for each day, in the order sources grew.
	/// </summary>
	readonly Dictionary<int, List<(LandSource, IReadOnlyList<(int, int)>)>> _walks = [];

	LandModel(MapState map, HashSet<(int, int)> start, IReadOnlyList<LandSource> sources,
		LandQuotas quotas, IReadOnlySet<(int, int)> blocked)
	{
		_map = map;
		_start = start;
		_sources = sources;
		_byId = [.. sources.OrderBy(s => s.Id, StringComparer.Ordinal)];
		_ownOf = sources.GroupBy(s => s.Id, StringComparer.OrdinalIgnoreCase)
			.ToDictionary(g => g.Key, g => g.SelectMany(s => s.Own).ToHashSet(),
			StringComparer.OrdinalIgnoreCase);
		_quotas = quotas;
		_blocked = blocked;
		_crystals = CrystalsOf(map);
		_rods = RodsOf(map, sources);
		_lastEvent = sources.Select(s => Math.Max(Math.Max(s.Since,
			s.Until == int.MaxValue ? 1 : s.Until), (s.Steps ?? []).Select(t => t.Day)
			.DefaultIfEmpty(1).Max())).Append(1).Max();
		// Must come after _start and _blocked are assigned, because CountReachable reads both.
		Reachable = CountReachable();
	}

	public static (int X, int Y) FortCentre(int x, int y) =>
		(x + FortCentreOffset, y + FortCentreOffset);

	/// <summary>
	/// Turns the player's capital, villages and rods into sources; Build throws if the player or
	/// their race is unknown.
	/// </summary>
	public static LandModel Build(MapState map, string playerId, EconomyRules rules,
		LandQuotas? quotas = null, IReadOnlySet<string>? mountainLandmarks = null)
	{
		ArgumentNullException.ThrowIfNull(map);
		ArgumentNullException.ThrowIfNull(rules);
		if (!map.Players.TryGetValue(playerId, out var player))
			throw new ArgumentException($"игрока {playerId} нет на карте", nameof(playerId));
		if (!rules.Races.TryGetValue(player.RaceId, out var race))
			throw new ArgumentException($"расы {player.RaceId} нет в Grace.dbf", nameof(playerId));
		int own = Economy.TerrainOfRace(race.RaceType);
		var q = quotas ?? LandQuotas.Vanilla;
		static bool Owns(string owner, string playerId) => owner.Equals(playerId, StringComparison.OrdinalIgnoreCase);
		// The capital sorts first and villages follow by ordinal Id, so the main source leads the
		// list.
		var sites = map.Sites.Where(s => s.Kind is SiteKind.Capital or SiteKind.Village &&
			Owns(s.Owner, playerId))
			.OrderBy(s => s.Kind == SiteKind.Capital ? 0 : 1).ThenBy(s => s.Id,
			StringComparer.Ordinal).Select(s =>
		{
			var (fx, fy) = FortCentre(s.X, s.Y);
			// A site with no plan cells falls back to owning only its fort centre.
			var plan = PlanCells(map, s.Id);
			return (Capital: s.Kind == SiteKind.Capital, new LandSource(s.Id,
				(fx, fy), s.Kind == SiteKind.Capital ? q.Capital : q.Village(s.Size ?? 1),
				plan.Count > 0 ? plan : [(fx, fy)]));
		}).ToList();
		// Each owned rod becomes a source that owns just its own cell and grows by RodRange.
		var rods = map.Rods.Values.Where(r => Owns(r.Owner, playerId))
			.OrderBy(r => r.Id, StringComparer.Ordinal).Select(r =>
			new LandSource(r.Id, (r.X, r.Y), q.RodRange, [(r.X, r.Y)])).ToList();

		var extra = new List<LandSource>();
		extra.AddRange(sites.Where(f => !f.Capital).Select(f => f.Item2));
		extra.AddRange(rods);
		// With no capital, FirstOrDefault yields the default tuple, whose source is null.
		var main = sites.FirstOrDefault(f => f.Capital).Item2;
		var blocked = BlockedCells(map, map.Sites, mountainLandmarks);
		// Without a capital, the whole own-terrain area becomes the main source instead.
		if (main is null)
			return Build(map, own, extra, q, playerId, blocked);
		return BuildSources(map, own, [main, .. extra], q, playerId, blocked);
	}

	public static LandModel Build(MapState map, int ownTerrain, string who = "игрока") =>
		Build(map, ownTerrain, [], null, who);

	/// <summary>
	/// Основной источник — вся стартовая земля, extra идут после него.
	/// </summary>
	public static LandModel Build(MapState map, int ownTerrain,
		IReadOnlyList<LandSource> extra, LandQuotas? quotas = null, string who = "игрока",
		IReadOnlySet<(int, int)>? blocked = null)
	{
		ArgumentNullException.ThrowIfNull(extra);
		var start = StartSpot(map, ownTerrain, who);
		var q = quotas ?? LandQuotas.Vanilla;
		// The centre is the integer mean of the start cells: (2,3), (4,3) and (5,6) give (11/3,
		// 12/3) = (3,4).
		var main = new LandSource("", (
			start.Sum(c => c.X) / start.Count,
			start.Sum(c => c.Y) / start.Count),
			q.Capital, [.. start]);
		return BuildSources(map, ownTerrain, [main, .. extra], q, who, blocked);
	}

	public static LandModel BuildSources(MapState map, int ownTerrain,
		IReadOnlyList<LandSource> sources, LandQuotas quotas, string who = "игрока",
		IReadOnlySet<(int, int)>? blocked = null)
	{
		ArgumentNullException.ThrowIfNull(sources);
		ArgumentNullException.ThrowIfNull(quotas);
		if (sources.Count == 0)
			throw new ArgumentException("список источников пуст", nameof(sources));
		// The start set always comes from the terrain scan, whatever the sources own.
		var start = StartSpot(map, ownTerrain, who);
		return new LandModel(map, start, sources, quotas,
			blocked ?? BlockedCells(map, map.Sites));
	}

	/// <summary>Все клетки карты с заданным типом земли.</summary>
	static HashSet<(int X, int Y)> StartSpot(MapState map, int ownTerrain, string who)
	{
		ArgumentNullException.ThrowIfNull(map);
		var cells = new HashSet<(int X, int Y)>();
		for (int x = 0; x < map.Size; x++)
			for (int y = 0; y < map.Size; y++)
				if (map.Tiles[x, y].Terrain == ownTerrain)
					cells.Add((x, y));
		if (cells.Count == 0)
			throw new ArgumentException($"у {who} (террейн {ownTerrain}) на карте нет своей земли",
				nameof(ownTerrain));
		return cells;
	}

	/// <summary>
	/// Клетки, которые источник добавляет в день захвата: его новые клетки и его обход.
	/// </summary>
	public static IReadOnlyList<(int X, int Y)> AcquisitionCells(MapState map,
		IReadOnlySet<(int X, int Y)> owned, LandSource source, LandQuotas quotas,
		IReadOnlySet<(int X, int Y)>? blocked = null)
	{
		// Builds a throwaway model that starts from owned and holds only this source, then returns
		// the recoloured cells not yet owned plus the cells the walk took.
		ArgumentNullException.ThrowIfNull(map);
		ArgumentNullException.ThrowIfNull(owned);
		ArgumentNullException.ThrowIfNull(source);
		ArgumentNullException.ThrowIfNull(quotas);
		blocked ??= BlockedCells(map, map.Sites);
		var model = new LandModel(map, [.. owned], [source], quotas, blocked);
		var acquired = new HashSet<(int, int)>(owned);
		var own = model.Recolor(source).ToList();
		var added = own.Where(c => !owned.Contains(c)).ToList();
		acquired.UnionWith(own);
		// RodsOn leaves out a rod on its own Since day, so the acquiring rod is placed by hand.
		var rods = model.RodsOn(source.Since);
		if (source.IsRod)
			rods[source.Own[0]] = source.Id;
		var walked = model.Walk(acquired, source,
			quotas.Acquisition(source.QuotaOn(source.Since)), rods);
		added.AddRange(walked);
		return added;
	}

	/// <summary>
	/// Новая земля при захвате источника вместе с квадратами кристаллов;
	/// то, что уже своё, не считается.
	/// </summary>
	public static IReadOnlyList<(int X, int Y)> AcquisitionLand(MapState map,
		IReadOnlySet<(int X, int Y)> owned, LandSource source, LandQuotas quotas,
		IReadOnlySet<(int X, int Y)>? blocked = null)
	{
		ArgumentNullException.ThrowIfNull(map);
		ArgumentNullException.ThrowIfNull(owned);
		ArgumentNullException.ThrowIfNull(source);
		ArgumentNullException.ThrowIfNull(quotas);
		blocked ??= BlockedCells(map, map.Sites);
		var model = new LandModel(map, [.. owned], [source], quotas, blocked);
		var acquired = new HashSet<(int, int)>(owned);
		var own = model.Recolor(source).ToList();
		acquired.UnionWith(own);
		var rods = model.RodsOn(source.Since);
		if (source.IsRod)
			rods[source.Own[0]] = source.Id;
		var walked = model.Walk(acquired, source,
			quotas.Acquisition(source.QuotaOn(source.Since)), rods);
		// Unlike AcquisitionCells, this also adds the passable cells of crystal squares; Distinct
		// then merges overlaps between recolouring and the walk.
		own.AddRange(model.Passable(LandWalk.WithCrystalSquares(walked, model._crystals,
			map.Size)));
		var added = new List<(int, int)>();
		added.AddRange(own.Distinct().Where(c => !owned.Contains(c)));
		IReadOnlyList<(int, int)> summary = [.. added];
		return summary;
	}

	/// <summary>Клетки, закрытые для роста земли: жезлы, CR-кристаллы, горы-ориентиры и замки не нейтральных владельцев.</summary>
	public static IReadOnlySet<(int X, int Y)> BlockedCells(MapState map,
		IReadOnlyList<MapSite> sites, IReadOnlySet<string>? mountainLandmarks = null)
	{
		ArgumentNullException.ThrowIfNull(map);
		ArgumentNullException.ThrowIfNull(sites);
		var blocked = new HashSet<(int, int)>();
		// Every rod blocks its cell, whoever owns it.
		foreach (var r in map.Rods.Values)
			blocked.Add((r.X, r.Y));
		foreach (var o in map.Objects.Values)
			if (o.Kind.Equals(CrystalKind, StringComparison.OrdinalIgnoreCase))
				blocked.Add((o.X, o.Y));
			else if (mountainLandmarks is not null && mountainLandmarks.Contains(o.TypeId))
				blocked.UnionWith(PlanCells(map, o.Id));
		foreach (var s in sites)
		{
			if (s.Kind is not (SiteKind.Capital or SiteKind.Village))
				continue;
			// Capitals and villages held by neutral owners stay open to growth.
			if (Neutral(map, s.Owner))
				continue;
			blocked.UnionWith(PlanCells(map, s.Id));
		}
		return blocked;
	}

	static bool Neutral(MapState map, string owner)
	{
		if (owner.Length == 0)
			return true;
		// Tries an exact key first, then a case-insensitive scan; an owner with no id, an unknown
		// player or NeutralRace counts as neutral.
		var player = map.Players.TryGetValue(owner, out var p) ? p
			: map.Players.Values.FirstOrDefault(x => x.Id.Equals(owner, StringComparison.OrdinalIgnoreCase));
		return player is null || player.RaceId.Equals(NeutralRace, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>Клетки, которые занимает объект на карте.</summary>
	public static IReadOnlyList<(int X, int Y)> PlanCells(MapState map, string objectId)
	{
		ArgumentNullException.ThrowIfNull(map);
		return [.. PlanIndex.CellsOf(map, objectId)];
	}

	/// <summary>
	/// Manhattan distance: (1,2) and (4,0) give 3 + 2 = 5.
	/// </summary>
	public static int Distance((int X, int Y) a, (int X, int Y) b) =>
		Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y);

	/// <summary>Клеток своей земли в конце дня (день первый — 1).</summary>
	public int OwnedCells(int day) => State(day).Count;

	public IReadOnlySet<(int X, int Y)> Certain(int day) => State(day);
	public IReadOnlySet<(int X, int Y)> Possible(int day) => State(day);

	/// <summary>День, когда кристалл вошёл в источник, или null, если не вошёл.</summary>
	public int? NodeCaptureDay((int x, int y) at)
	{
		// Non-crystal cells return null at once; otherwise this scans up to MaxDay, which forces
		// the whole simulation.
		if (!_crystals.Contains(at))
			return null;
		for (int d = 1; d <= MaxDay; d++)
			if (State(d).Contains(at))
				return d;
		return null;
	}

	/// <summary>Последний день, после которого земля больше не меняется.</summary>
	public int MaxDay
	{
		get
		{
			// Counts never shrink, so each unfrozen day after _lastEvent adds at least one cell.
			// The map holds Size² cells, so growth must freeze before this bound.
			State(_lastEvent + _map.Size * _map.Size + 1);
			// A freeze means the last computed day repeated the one before it: if days 1–6 are
			// computed and day 6 equals day 5, MaxDay is 5.
			return _frozen ? _days.Count - 1 : _days.Count;
		}
	}

	/// <summary>Проходимые клетки вокруг CR кристаллов.</summary>
	public IReadOnlySet<(int X, int Y)> NodeCells
	{
		get
		{
			var cells = new HashSet<(int, int)>();
			foreach (var (cx, cy) in _crystals)
				for (int dx = -NodeBlockRadius; dx <= NodeBlockRadius; dx++)
					for (int dy = -NodeBlockRadius; dy <= NodeBlockRadius; dy++)
						if (_map.Contains(cx + dx, cy + dy) && _map.Tiles[cx + dx, cy + dy].Passable)
							cells.Add((cx + dx, cy + dy));
			return cells;
		}
	}

	HashSet<(int, int)> State(int day)
	{
		if (day < 1)
			throw new ArgumentOutOfRangeException(nameof(day), day, "день начинается с 1");
		while (_days.Count < day && !_frozen)
		{
			_days.Add(Advance(_days.Count + 1));
			int d = _days.Count;
			// Comparing counts is enough because each day only adds to the previous one.
			_frozen = d > _lastEvent && d >= 2 && _days[d - 1].Count == _days[d - 2].Count;
		}
		// Days past the freeze return the final cached set.
		return _days[Math.Min(day, _days.Count) - 1];
	}

	HashSet<(int, int)> Advance(int day)
	{
		if (day == 1)
			return new HashSet<(int, int)>(_start);
		// Copies the previous day so the cached set stays unchanged.
		var owned = new HashSet<(int, int)>(_days[day - 2]);
		var rods = RodsOn(day);
		foreach (var s in _byId)
		{
			// Only sources that started before today and have not ended grow here; sources
			// starting today are handled in the second loop.
			if (s.Since >= day || s.Until < day)
				continue;
			Grow(owned, s, s.QuotaOn(day), rods, day);
		}
		foreach (var s in _byId)
		{
			if (s.Since != day)
				continue;
			// Places the new rod now so the rest of today's growth sees it.
			if (s.IsRod)
				rods[s.Own[0]] = s.Id;
			owned.UnionWith(Recolor(s));
			// Sources are recoloured before they grow, so the walk starts from land that already
			// includes their own cells.
			Grow(owned, s, _quotas.Acquisition(s.QuotaOn(day)), rods, day);
		}
		return owned;
	}

	/// <summary>Обходы источников за день в том порядке, в каком они росли.</summary>
	public IReadOnlyList<(LandSource Source, IReadOnlyList<(int X, int Y)> Walk)> Walks(int day)
	{
		// Day 1 and days past the freeze have no recorded walks and return an empty list.
		State(day);
		return _walks.TryGetValue(day, out var list) ? list : [];
	}

	/// <summary>
	/// Rods also take the passable cells of crystal squares around their own cell; other sources
	/// take Own unfiltered.
	/// </summary>
	IEnumerable<(int, int)> Recolor(LandSource s) => s.IsRod
		? Passable(LandWalk.WithCrystalSquares(s.Own, _crystals, _map.Size))
		: s.Own;

	void Grow(HashSet<(int, int)> owned, LandSource s, int quota,
		IReadOnlyDictionary<(int, int), string> rods, int day)
	{
		var walked = Walk(owned, s, quota, rods);
		if (!_walks.TryGetValue(day, out var list))
			_walks[day] = list = [];
		list.Add((s, walked));
		// Walked cells are widened by crystal squares and filtered to passable tiles before being
		// added.
		owned.UnionWith(Passable(LandWalk.WithCrystalSquares(walked, _crystals, _map.Size)));
	}

	IReadOnlyList<(int, int)> Walk(HashSet<(int, int)> owned, LandSource s, int quota,
		IReadOnlyDictionary<(int, int), string> rods) => LandWalk.Walk(_map.Size, s.Centre,
		quota, owned.Contains, c => Rejected(c, s, rods));

	/// <summary>
	/// A cell is rejected if it is impassable, blocked and not owned by this source, holds another
	/// owner's rod, or is refused by LandWalk.NearForeignRodCrystal.
	/// </summary>
	bool Rejected((int X, int Y) c, LandSource s, IReadOnlyDictionary<(int X, int Y), string> rods) =>
		!_map.Tiles[c.X, c.Y].Passable
		|| (_blocked.Contains(c) && !_ownOf[s.Id].Contains(c))
		|| (rods.TryGetValue(c, out var owner) && !owner.Equals(s.Id, StringComparison.OrdinalIgnoreCase))
		|| LandWalk.NearForeignRodCrystal(c, _crystals, rods, s.Id);

	/// <summary>Жезлы, стоящие на карте в заданный день: чужие всегда, свои — пока их источник действует.</summary>
	Dictionary<(int, int), string> RodsOn(int day)
	{
		var rods = new Dictionary<(int, int), string>();
		// Own rods count from the day after Since through Until; a later entry on the same cell
		// overwrites an earlier one.
		foreach (var (owner, cell, id) in _rods)
			if (owner is null || (owner.Since < day && owner.Until >= day))
				rods[cell] = id;
		return rods;
	}

	IEnumerable<(int, int)> Passable(IEnumerable<(int, int)> cells) =>
		cells.Where(c => _map.Tiles[c.Item1, c.Item2].Passable);

	static HashSet<(int, int)> CrystalsOf(MapState map) =>
		map.Objects.Values.Where(o => o.Kind.Equals(CrystalKind, StringComparison.OrdinalIgnoreCase))
			.Select(o => (o.X, o.Y)).ToHashSet();

	static List<(LandSource? Source, (int, int) Cell, string Id)> RodsOf(MapState map,
		IReadOnlyList<LandSource> sources)
	{
		// Map rods that match an own rod source by Id are replaced by that source's entry, whose
		// cell is Own[0], so their timing follows the source.
		var own = sources.Where(s => s.IsRod).ToList();
		var ids = own.Select(s => s.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
		var list = new List<(LandSource?, (int, int), string)>();
		list.AddRange(map.Rods.Values.Where(r => !ids.Contains(r.Id))
			.Select(r => ((LandSource?)null, (r.X, r.Y), r.Id)));
		list.AddRange(own.Select(s => ((LandSource?)s, s.Own[0], s.Id)));
		return list;
	}

	/// <summary>
	/// A breadth-first search over four neighbours from the start cells; it counts reachable
	/// passable, unblocked cells that are not in the start set.
	/// </summary>
	int CountReachable()
	{
		int size = _map.Size;
		var seen = new bool[size * size];
		foreach (var (x, y) in _start)
			if (_map.Contains(x, y))
				seen[y * size + x] = true;
		var queue = new Queue<(int, int)>(_start);
		int reachable = 0;
		while (queue.Count > 0)
		{
			var (x, y) = queue.Dequeue();
			reachable += Step(x, y - 1) + Step(x, y + 1) + Step(x - 1, y) + Step(x + 1, y);
		}
		return reachable;

		int Step(int nx, int ny)
		{
			if (!_map.Contains(nx, ny) || seen[ny * size + nx])
				return 0;
			// A cell is marked seen before it is rejected, so a blocked or impassable cell is
			// checked only once.
			seen[ny * size + nx] = true;
			if (!_map.Tiles[nx, ny].Passable || _blocked.Contains((nx, ny)))
				return 0;
			queue.Enqueue((nx, ny));
			return 1;
		}
	}
}
