/*
 * Event effect holding a location id, lookup and value, always tagged category 22.
 */
namespace D2.Rules.Map
{
    public sealed record ChangeTerrainEffect(string LocationId, int Lookup, int Value)
        : EventEffect(22, "L_CHANGE_TERRAIN");
}
