/*
 * Holds read-only string ids plus event zones looked up by string key.
 */
using System.Collections.Generic;
using D2.Rules.Map;

namespace D2.Data.Gfx;

public sealed record MapObjectives(IReadOnlyCollection<string> Ids, IReadOnlyDictionary<string, EventZone> Zones);
