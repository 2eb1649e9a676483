namespace D2.Rules.Map;

using D2.Rules.Rng;

/// <summary>
/// The events firing loop. Event order is DEFINITION order — the
/// event-list position, i.e. the parse index — and order matters because
/// an event's own effects run before the next event's conditions are
/// checked, so one firing can light a name another event's flag condition
/// then sees.
///
/// The function is idempotent: an event already in <c>executed</c> is
/// passed over whether it fired then or fired now.
/// </summary>
public static class ScenarioEvents
{
    /// <summary>
    /// Every event's chance is drawn on the SAME die: an event is eligible
    /// when the roll is at or under its <c>Chance</c>.
    /// </summary>
    public const int ChanceDie = 100;

    /// <summary>
    /// PopupUnknown maps to no recipients, so a popup with an unrecognised token shows to nobody.
    /// </summary>
    private const int PopupTri = 0;
    private const int PopupAll = 1;
    private const int PopupAff = 2;
    private const int PopupUnknown = 3;

    /// <summary>
    /// The events in firing order: the file's order (the parse fixes it),
    /// with an equal parse index falling back to the event name, a total
    /// and culture-free order the listing sorts by too.
    /// </summary>
    public static IReadOnlyList<ScenarioEvent> InOrder(ScenarioEventSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        // The ThenBy on id with an ordinal comparer keeps the order total and culture-free when
        // two events share an Order value.
        return [.. set.Events.OrderBy(e => e.Order).ThenBy(e => e.Id,
            StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// One event's firings on the current map, for the player <paramref name="turnPlayer"/>,
    /// triggered by the stack <paramref name="triggererId"/> (empty on the
    /// start-of-turn and map-setup passes). Events not yet <c>executed</c>
    /// are checked in order; the first to fire is returned — one per call,
    /// so the caller runs its effects and calls again to honour the
    /// post-effect re-check.
    /// </summary>
    public static IReadOnlyList<EventFiring> Next(
        ScenarioEventSet set,
        EventProgress progress,
        MapState map,
        EventRules rules,
        string turnPlayer,
        string triggererId,
        IRng rng,
        ISet<string> executed)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(progress);
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(rng);
        ArgumentNullException.ThrowIfNull(executed);

        IReadOnlyList<EventFiring> none = Array.Empty<EventFiring>();
        // Returning here leaves executed untouched and draws no roll, so setup passes never shift
        // the seeded sequence.
        if (map.Turn == 0)
        {
            // No event fires during map setup.
            return none;
        }

        // A triggerer id that names no stack on the map leaves triggerer null, and then candidates
        // are not narrowed to any owner.
        MapStack triggerer = triggererId.Length > 0
            && map.Stacks.TryGetValue(triggererId, out var t) ? t : null;

        // One condition host for the whole pass: the world is a view of the
        // map and event set, so each event's own parameters answer the
        // question.
        EventWorld world = new EventWorld(map, rules, set);
        foreach (ScenarioEvent ev in InOrder(set))
        {
            // Executed or disabled events are skipped before any candidate is examined, so they
            // draw no roll.
            if (executed.Contains(ev.Id) || !progress.IsEnabled(ev.Id))
                continue;

            // Every candidate that passes is collected, so one event can yield several firings in
            // a single call, one per player.
            List<EventFiring> drawn = new();
            foreach (MapPlayer player in Candidates(ev, map, rules, triggerer))
            {
                // With an empty turnPlayer no candidate counts as the turn's player.
                bool samePlayer = turnPlayer.Length > 0
                    && player.Id.Equals(turnPlayer, StringComparison.OrdinalIgnoreCase);
                // All stops at the first failing condition, and a candidate that fails draws no
                // roll at all.
                if (!ev.Conditions.All(c => EventConditions.Holds(
                        c, ev, world, progress, player.Id, samePlayer, triggerer)))
                    continue;
                // The roll is drawn for every event, a 100-chance one too, so
                // later seeded draws stay in step.
                if (rng.Next(ChanceDie) > ev.Chance)
                    continue;
                drawn.Add(new EventFiring(ev, player.Id, triggerer?.Id ?? ""));
            }
            // With no firing, the event stays out of executed and is checked again on the next
            // call, although any rolls it drew are already spent.
            if (drawn.Count == 0)
                continue;

            // Only an event that produced firings is marked, so it fires at most once across calls
            // that share this executed set.
            executed.Add(ev.Id);
            return drawn;
        }

        return none;
    }

    /// <summary>
    /// The players whose race the event's trigger flags (else its race
    /// flags) name, restricted further to the triggering stack's owner
    /// when a specific stack set the event off.
    /// </summary>
    public static IEnumerable<MapPlayer> Candidates(
        ScenarioEvent e, MapState map, EventRules rules, MapStack triggerer)
    {
        ArgumentNullException.ThrowIfNull(e);
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(rules);
        // A null or empty TriggerRaces list falls back to Races.
        var flags = e.TriggerRaces is { Count: > 0 } ? e.TriggerRaces : e.Races;
        // Players are visited in id order, so the firings list comes out the same whatever the
        // dictionary order.
        foreach (MapPlayer p in map.Players.Values.OrderBy(
            p => p.Id, StringComparer.OrdinalIgnoreCase))
        {
            // With a triggering stack, only its owner can be a candidate.
            if (triggerer is not null
                && !p.Id.Equals(triggerer.Owner, StringComparison.OrdinalIgnoreCase))
                continue;
            // A player whose race id is missing from the rules is never a candidate.
            if (rules.Races.TryGetValue(p.RaceId, out RaceInfo race) && RaceFlag(flags, race.RaceType))
                yield return p;
        }
    }

    /// <summary>
    /// Whether the event's race flags name the race type. The flags come in
    /// the event file's order, which differs from the race type numbering;
    /// race types past the six flagged ones are never named.
    /// </summary>
    public static bool RaceFlag(IReadOnlyList<bool> flags, int raceType)
    {
        ArgumentNullException.ThrowIfNull(flags);
        // Maps the race type to the flag position, e.g. race type 1 reads flags[2] and race type 3
        // reads flags[1].
        int index = raceType switch
        {
            0 => 0,
            1 => 2,
            2 => 3,
            3 => 1,
            4 => 4,
            5 => 5,
            _ => -1,
        };
        // A flag list shorter than the mapped index reads as not named, so there is no
        // out-of-range access.
        return index >= 0 && index < flags.Count && flags[index];
    }

    /// <summary>
    /// A life-losing event's flag set: a race it does not name CANNOT
    /// suffer it.
    /// </summary>
    public static bool RaceAllowed(ScenarioEvent e, int raceType)
    {
        ArgumentNullException.ThrowIfNull(e);
        return RaceFlag(e.Races, raceType);
    }

    /// <summary>
    /// Whom a popup shows: TRI the candidate alone, ALL every player of a
    /// playable race, AFF the players of a playable race the event's race
    /// flags name. Captured players are left out. The ids come back ordered
    /// so the push is reproducible.
    /// </summary>
    public static IReadOnlyList<string> PopupRecipients(
        PopupEffect popup, ScenarioEvent e, string candidate, MapState map, EventRules rules)
    {
        ArgumentNullException.ThrowIfNull(popup);
        ArgumentNullException.ThrowIfNull(e);
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(rules);

        // A race missing from the rules counts as not playable.
        bool Playable(MapPlayer p) =>
            rules.Races.TryGetValue(p.RaceId, out RaceInfo r) && r.Playable;

        // The indexer is reached only after Playable found the race, so the key is present.
        bool Affected(MapPlayer p) =>
            Playable(p) && RaceFlag(e.Races, rules.Races[p.RaceId].RaceType);

        bool IsCandidate(MapPlayer p) =>
            p.Id.Equals(candidate, StringComparison.OrdinalIgnoreCase);

        // PopupMode trims, upper-cases and treats null as empty, so a missing token means TRI.
        IEnumerable<MapPlayer> chosen = PopupMode(popup.ShowTo) switch
        {
            PopupAll => map.Players.Values.Where(Playable),
            PopupAff => map.Players.Values.Where(Affected),
            PopupTri => map.Players.Values.Where(IsCandidate),
            _ => Array.Empty<MapPlayer>(),
        };

        // The captured filter applies in every mode, so a captured candidate gets no TRI popup
        // either.
        return [.. chosen
            .Where(p => p.CapturedBy.Length == 0)
            .OrderBy(p => p.Id, StringComparer.OrdinalIgnoreCase)
            .Select(p => p.Id)];
    }

    /// <summary>
    /// The popup's recipient token: TRI (or none), ALL or AFF.
    /// Unrecognised tokens never match.
    /// </summary>
    public static int PopupMode(string showTo) =>
        (showTo ?? "").Trim().ToUpperInvariant() switch
        {
            "" or "TRI" => PopupTri,
            "ALL" => PopupAll,
            "AFF" => PopupAff,
            _ => PopupUnknown,
        };

    // --- host labels ------------------

    /// <summary>Condition category ids as the map file names them.</summary>
    public static readonly IReadOnlyDictionary<int, string> ConditionNames =
        new Dictionary<int, string>
        {
            [0] = "L_FREQUENCY",
            [1] = "L_STACK",
            [2] = "L_LOCATION",
            [3] = "L_ENTER_CITY",
            [4] = "L_OWN_CITY",
            [5] = "L_KILL_STACK",
            [6] = "L_OWN_ITEM",
            [7] = "L_LEADER_OWN_ITEM",
            [8] = "L_DIPLOMACY",
            [9] = "L_ALLIANCE",
            [10] = "L_LOOT_RUIN",
            [11] = "L_TRANSFORM_LAND",
            [12] = "L_VISIT_SITE",
            [14] = "L_LEADER_TO_ZONE",
            [15] = "L_LEADER_TO_CITY",
            [16] = "L_ITEM_TO_LOCATION",
            [17] = "L_STACK_EXISTS",
            [18] = "L_VAR_IN_RANGE",
        };

    /// <summary>Effect category ids as the map file names them.</summary>
    public static readonly IReadOnlyDictionary<int, string> EffectNames =
        new Dictionary<int, string>
        {
            [0] = "L_WIN",
            [1] = "L_CREATE_STACK",
            [2] = "L_CAST_SPELL",
            [3] = "L_CAST_SPELL_MAP",
            [4] = "L_CHANGE_OWNER",
            [5] = "L_MOVE_BESIDE",
            [6] = "L_BATTLE",
            [7] = "L_ENABLE_EVENT",
            [8] = "L_GIVE_SPELL",
            [9] = "L_GIVE_ITEM",
            [10] = "L_MOVE_STACK",
            [11] = "L_ALLY",
            [12] = "L_DIPLOMACY",
            [13] = "L_UNFOG",
            [14] = "L_REMOVE_MOUNTAIN",
            [15] = "L_REMOVE_LMARK",
            [16] = "L_CHANGE_OBJECTIVE",
            [17] = "L_POPUP",
            [18] = "L_CHANGE_ORDER",
            [19] = "L_DESTROY_ITEM",
            [20] = "L_REMOVE_STACK",
            [21] = "L_CHANGE_LANDMARK",
            [22] = "L_CHANGE_TERRAIN",
            [23] = "L_MODIFY_VARIABLE",
        };

    /// <summary>
    /// Ids with no entry, 13 among them, get a generic label that carries the number.
    /// </summary>
    public static string ConditionName(int category) =>
        ConditionNames.TryGetValue(category, out var s) ? s : $"условие {category}";

    public static string EffectName(int category) =>
        EffectNames.TryGetValue(category, out var s) ? s : $"эффект {category}";
}
