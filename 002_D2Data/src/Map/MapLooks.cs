/*
 * Bundles everything the play map draws: the map state, two byte grids for trees, a list of looks
 * for each kind of map object, and a string-to-int banner table. Collections an initializer leaves
 * out default to empty, so readers can loop over them without null checks.
 */
namespace D2.Data.Map;
using System.Collections.Generic;
using D2.Rules.Map;

/// <summary>
/// What the play map has to look at.
/// </summary>
public sealed record MapLooks() {
	/// <summary>
	/// These three properties are required, so an object initializer that omits any of them fails
	/// to compile.
	/// </summary>
	public required MapState              Map            { get; init; }
	/// <summary>
	/// Nothing in this record checks that the two tree grids have the same dimensions.
	/// </summary>
	public required byte[,]               TreeImage      { get; init; }
	public required byte[,]               TreeGroup      { get; init; }
	public IReadOnlyList<FortLook>     Forts     { get; init; } = System.Array.Empty<FortLook>();
	public IReadOnlyList<RuinLook>     Ruins     { get; init; } = System.Array.Empty<RuinLook>();
	public IReadOnlyList<SiteLook>     Sites     { get; init; } = System.Array.Empty<SiteLook>();
	public IReadOnlyList<CrystalLook>  Crystals    { get; init; } = System.Array.Empty<CrystalLook>();
	public IReadOnlyList<BagLook>     Bags     { get; init; } = System.Array.Empty<BagLook>();
	public IReadOnlyList<TombLook>     Tombs     { get; init; } = System.Array.Empty<TombLook>();
	public IReadOnlyList<RodLook>      Rods      { get; init; } = System.Array.Empty<RodLook>();
	public IReadOnlyList<LandmarkLook>    Landmarks    { get; init; } = System.Array.Empty<LandmarkLook>();
	public IReadOnlyList<MountainLook> Mountains { get; init; } = System.Array.Empty<MountainLook>();
	public IReadOnlyList<RoadLook>        Roads        { get; init; } = System.Array.Empty<RoadLook>();
	public IReadOnlyList<StackLook>    Stacks    { get; init; } = System.Array.Empty<StackLook>();
	/// <summary>
	/// Each instance gets its own new empty dictionary by default, while the list defaults share
	/// the cached empty array.
	/// </summary>
	public IReadOnlyDictionary<string, int> Banners { get; init; } = new Dictionary<string, int>();
}
