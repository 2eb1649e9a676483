// Rule-side types and helpers for the world map and city economy.
//   CityInfo    - per-race city base values.
//   BuildingType- one buildable building, with its unlock/cost data.
//   UnitHire    - a hireable unit at a given upgrade level.
//   EconomyRules- everything the economy needs: races, cities,
//                 buildings, hire costs and the economy settings.

namespace D2.Rules.Map;

/// <summary>Base economy values of one race's cities.</summary>
/// <param name="RaceId">Owning race ID.</param>
/// <param name="Size">City size.</param>
/// <param name="Scout">Scout range.</param>
/// <param name="RegenFort">Fort regeneration.</param>
/// <param name="ProtectionId">Unit that protects the city.</param>
/// <param name="Growth">Growth rates.</param>
/// <param name="ResourceMoney">Money of the city.</param>
public sealed record CityInfo(
	string RaceId,
	int Size,
	int Scout,
	int RegenFort,
	string ProtectionId,
	Bank Growth,
	int ResourceMoney);

/// <summary>A buildable building.</summary>
/// <param name="Id">Building ID.</param>
/// <param name="RequiredId">Prerequisite building.</param>
/// <param name="Cost">Build cost.</param>
/// <param name="Level">Upgrade level.</param>
/// <param name="Category">Building category.</param>
/// <param name="Branch">Building branch.</param>
public sealed record BuildingType(
	string Id,
	string RequiredId,
	Bank Cost,
	int Level,
	int Category,
	int Branch);

/// <summary>A unit that can be hired.</summary>
/// <param name="UnitId">Unit ID.</param>
/// <param name="RaceId">Race.</param>
/// <param name="Cost">Hire cost.</param>
/// <param name="BuildingId">Hireable at this building.</param>
/// <param name="Level">Hireable only at this upgrade level.</param>
public sealed record UnitHire(
	string UnitId,
	string RaceId,
	Bank Cost,
	string BuildingId,
	int Level);

/// <summary>All rule data the economy needs.</summary>
/// <param name="Races">Races by ID.</param>
/// <param name="Cities">Per-race city base values.</param>
/// <param name="Buildings">Buildings by ID.</param>
/// <param name="Hire">Hire costs by unit ID.</param>
/// <param name="IncomeBonusPercent">Per-difficulty income bonus.</param>
/// <param name="CrystalProfit">Crystal profit ratio.</param>
/// <param name="SellRatio">Building sell ratio.</param>
/// <param name="ConstructionUrgency">Construction urgency.</param>
public sealed record EconomyRules(
	IReadOnlyDictionary<string, RaceInfo> Races,
	IReadOnlyList<CityInfo> Cities,
	IReadOnlyDictionary<string, BuildingType> Buildings,
	IReadOnlyDictionary<string, UnitHire> Hire,
	IReadOnlyList<int> IncomeBonusPercent,
	int CrystalProfit,
	int SellRatio,
	int ConstructionUrgency)
{
	/// <summary>Per-difficulty income bonus in percent (0, if out of range).</summary>
	/// <returns>Percent.</returns>
	public int BonusPercent(Difficulty difficulty) =>
		(int)difficulty >= 0 && (int)difficulty < IncomeBonusPercent.Count
			? IncomeBonusPercent[(int)difficulty]
			: 0;
}
