/*
 * Value record for a zone: an id, X and Y coordinates, and a radius.
 */
namespace D2.Rules.Map;

public sealed record EventZone(
    string Id,
    int X,
    int Y,
    int Radius
);
