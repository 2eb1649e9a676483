namespace D2.Rules.Map;

/// <summary>
/// The scenario goals read by the host for its own panels and by the AI:
/// the ids a player is fighting FOR. Both are READS of the event set;
/// neither event behaviour nor the win table changes.
/// </summary>
public static class ScenarioObjectives
{
    /// <summary>
    /// The goal ids to draw for <paramref name="viewerId"/>: the ids named
    /// by the conditions of the viewer's race's enabled win events (or, when
    /// there are none, its lose events), a stack standing in a fort shown as
    /// that fort, an item type shown as whatever holds it. Only ids still on
    /// the map are kept, each once, in first-seen order.
    /// </summary>
    public static IReadOnlyList<string> For(MapState map, ScenarioEventSet set,
        EventProgress progress, EventRules rules, string viewerId)
    {
        // World null-checks every argument except viewerId; an empty viewer is handled in RawIds.
        EventWorld world = World(map, set, progress, rules);
        List<string> list = new();
        // Duplicates are dropped case-insensitively, and the first occurrence keeps its position.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        // Passing true makes a named stack inside a fort draw as that fort.
        foreach (string id in RawIds(world, set, progress, viewerId, true))
            if (IsDrawn(id, world) && seen.Add(id)) list.Add(id);
        return list;
    }

    /// <summary>
    /// The ids an AI is fighting FOR — the same goals, with a named stack
    /// kept as itself even inside a fort, and NO drawability gate.
    /// </summary>
    public static IReadOnlySet<string> AiTargets(MapState map, ScenarioEventSet set,
        EventProgress progress, EventRules rules, string playerId) =>
        RawIds(World(map, set, progress, rules), set, progress, playerId, false).ToHashSet(
            StringComparer.OrdinalIgnoreCase);

    private static EventWorld World(MapState map, ScenarioEventSet set,
        EventProgress progress, EventRules rules)
    {
        System.ArgumentNullException.ThrowIfNull(map);
        System.ArgumentNullException.ThrowIfNull(set);
        System.ArgumentNullException.ThrowIfNull(progress);
        System.ArgumentNullException.ThrowIfNull(rules);
        return new EventWorld(map, rules, set);
    }

    // stackInFortIsFort: a named stack standing in a fort yields the fort
    // instead of the stack
    private static IEnumerable<string> RawIds(EventWorld world, ScenarioEventSet set,
        EventProgress progress, string viewerId, bool stackInFortIsFort)
    {
        // An empty viewer, or one with no race type, has no goals.
        if (string.IsNullOrEmpty(viewerId)
            || world.RaceType(viewerId) is not { } race)
            return Array.Empty<string>();
        // the race's win events; failing those, its lose events
        var recent = set.Events.Where(e => IsGoal(e, progress, world, race, win: true)).ToList();
        // Lose events are read only when the race has no enabled win event. IsGoal looks only at
        // the last effect, and a win must go to a player of this same race.
        if (recent.Count == 0)
            recent = set.Events.Where(e => IsGoal(e, progress, world, race, win: false)).ToList();
        // The list is built at this point and can repeat ids; For removes the repeats and
        // AiTargets folds them into a set.
        return recent.SelectMany(e => e.Conditions).SelectMany(ReferencedIds)
            .SelectMany(id => Expand(id, world, stackInFortIsFort)).ToList();
    }

    /// <summary>An enabled event for the race ending in a win for a player
    /// of that race, or — when <paramref name="win"/> is false — in a loss.</summary>
    private static bool IsGoal(ScenarioEvent e, EventProgress progress, EventWorld world,
        int race, bool win) => progress.IsEnabled(e.Id)
        && ScenarioEvents.RaceFlag(e.Races, race)
        && e.Effects.Count > 0
        && e.Effects[^1] is WinEffect w && w.Win == win
        && (!win || world.RaceType(w.PlayerId) == race);

    /// <summary>The ids a goal condition names, condition by condition.
    /// Conditions naming no map object contribute nothing.</summary>
    private static IEnumerable<string> ReferencedIds(EventCondition c) => c switch
    {
        ZoneCondition z => new[] { z.LocationId },
        EnterCityCondition e => new[] { e.CityId },
        OwnCityCondition o => new[] { o.CityId },
        KillStackCondition k => new[] { k.StackId },
        OwnItemCondition i => new[] { i.ItemType },
        LootRuinCondition r => new[] { r.RuinId },
        VisitSiteCondition v => new[] { v.SiteId },
        StackExistsCondition s => new[] { s.StackId },
        LeaderOwnItemCondition l => new[] { l.ItemType, l.StackId },
        LeaderToZoneCondition l => new[] { l.StackId, l.LocationId },
        LeaderToCityCondition l => new[] { l.StackId, l.CityId },
        ItemToZoneCondition i => new[] { i.ItemType, i.LocationId },
        DiplomacyCondition d => new[] { d.Player1, d.Player2 },
        AllianceCondition d => new[] { d.Player1, d.Player2 },
        _ => Array.Empty<string>(),
    };

    /// <summary>
    /// One named id on the MAP: a stack marks itself, or the fort it stands
    /// in when <paramref name="stackInFortIsFort"/> is set; an item type
    /// marks whatever holds it; anything else marks itself.
    /// </summary>
    private static IEnumerable<string> Expand(string id, EventWorld world,
        bool stackInFortIsFort)
    {
        // An empty id, such as an unset second player, contributes nothing.
        if (string.IsNullOrEmpty(id)) return Array.Empty<string>();
        // A stack no longer on the map, or not being folded into its fort, is named as itself.
        if (EventWorld.IsStack(id))
        {
            return stackInFortIsFort && world.Map.Stacks.TryGetValue(id, out MapStack stack)
                ? new[] { FortOf(stack, world) ?? id }
                // a stack no longer on the map is still named as itself
                : new[] { id };
        }
        // An item type expands to its holders, which may be empty, so a type nobody holds adds no
        // id.
        return IsItemType(id) ? Holders(id, world) : new[] { id };
    }

    private static IEnumerable<string> Holders(string type, EventWorld world)
    {
        // Gone sites are excluded; stacks are not filtered this way.
        var sites = world.Map.Sites.Where(s => !s.Gone).ToList();
        // forts holding the item, merchants stocking it, ruins guarding it,
        // stacks carrying it (shown as their fort when inside one), and
        // bags lying on the map
        foreach (MapSite fort in sites.Where(s => s.Kind <= SiteKind.Village && world.Holds(s.Items, type)))
            yield return fort.Id;
        foreach (MapSite merchant in sites.Where(s => s.Kind == SiteKind.Merchant
            && s.Stock.Any(i => i.Item.Equals(type, StringComparison.OrdinalIgnoreCase))))
            yield return merchant.Id;
        foreach (MapSite ruin in sites.Where(s => s.Kind == SiteKind.Ruin && s.ItemId.Equals(type, StringComparison.OrdinalIgnoreCase)))
            yield return ruin.Id;
        // Both carried items and equipment count, and a carrier inside a fort is shown as the fort
        // even when stackInFortIsFort is false.
        foreach (MapStack stack in world.Map.Stacks.Values.Where(s => world.Holds(s.Items.Concat(s.Equipment), type)))
            yield return FortOf(stack, world) ?? stack.Id;
        foreach (MapSite bag in sites.Where(s => s.Kind == SiteKind.Bag && world.Holds(s.Items, type)))
            yield return bag.Id;
    }

    /// <summary>
    /// Returns null when the stack is inside nothing, when the site is unknown, or when its kind is
    /// above Village.
    /// </summary>
    private static string FortOf(MapStack stack, EventWorld world)
        => stack.Inside.Length > 0 && world.Site(stack.Inside) is { Kind: <= SiteKind.Village } fort
            ? fort.Id : null;

    /// <summary>A stack is drawable while it stands inside no site; a
    /// named site, while not gone and of a known kind; a named zone while
    /// it exists.</summary>
    private static bool IsDrawn(string id, EventWorld world)
    {
        // Stack ids are checked first. A stack is drawable only while it stands outside every
        // site.
        if (world.Map.Stacks.TryGetValue(id, out MapStack stack)) return stack.Inside.Length == 0;
        MapSite site = world.Site(id);
        // Without a matching site, only an existing zone counts, so an id matching nothing is
        // dropped.
        bool persists = site is not null ? !site.Gone && site.Kind != SiteKind.Other
            : world.Zone(id) is not null;
        return persists;
    }

    /// <summary>
    /// Any id of at least six characters whose fifth and sixth characters are IG, in any case, is
    /// taken as an item type. Shorter ids never are.
    /// </summary>
    private static bool IsItemType(string id) =>
        id.Length >= 6 && id.AsSpan(4, 2).Equals("IG", StringComparison.OrdinalIgnoreCase);
}
