/*
 * Turns a finished battle into experience on the campaign map. Kills walks the battle log one
 * attack at a time, merges in deaths from lasting damage by log index and tracks hit points, so
 * that each side that loses units in one attack yields one Kill with its experience and the units
 * eligible to share it. Award totals those kills per unit, works out each unit's upgrade path and
 * experience boost, advances the unit through Advance, and writes the results to both the map copy
 * and the battle units. Healed refills hit points only after a change of type or level.
 */
using D2.Rules.Battle;
using D2.Rules.Map;
using D2.Rules.Units;

namespace D2.Data.Play;

public static class BattleAftermath
{
    /// Turns the battle log into kills. The units that fall to one attack are one kill per side,
    /// together with the units that died of lasting damage before that attack. Units that retreated
    /// by then earn nothing. A unit that died of lasting damage still shares in the kill it starts.
    /// Units that died outside the log are counted at the end, from their final hit points.
    public static IReadOnlyList<Kill> Kills(
        BattleState state, IReadOnlyDictionary<string, int> hpBefore,
        IReadOnlyList<TurnRecord> log, GameBook book)
    {
        // A copy of the starting hit points, so log entries can overwrite values without touching
        // the caller's dictionary.
        var hp = new Dictionary<string, int>(hpBefore, StringComparer.OrdinalIgnoreCase);
        // Ids already counted in a kill. A unit is removed again if a later entry shows it above
        // zero, so it can be counted a second time.
        var killed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var kills = new List<Kill>();

        // The cursor d only moves forward, so the deaths are expected in ascending LogIndex order.
        var dots = state.DotDeaths;
        int d = 0;
        var t = 0;
        while (t < log.Count)
        {
            var starts = new List<BattleUnit>();
            // A death at LogIndex 3 joins the attack that starts at index 3 or later, whichever is
            // reached first.
            while (d < dots.Count && dots[d].LogIndex <= t)
            {
                var u = state.Unit(dots[d].UnitId);
                // Setting hit points to zero stops this unit from counting as a living killer.
                // Only the starters set lets it share the kill.
                if (u is not null && killed.Add(u.Id)) { hp[u.Id] = 0; starts.Add(u); }
                d++;
            }

            var head = log[t];
            // Retreats are taken as of the first entry of the attack, so a unit that leaves during
            // this attack still earns from it.
            var gone = Gone(state, t);
            var fallen = new List<BattleUnit>();
            // Consecutive entries with the same round, unit and attack form one attack, such as
            // one blow that hits three targets.
            while (t < log.Count && log[t].Round == head.Round && log[t].Unit == head.Unit
                && log[t].Attack == head.Attack)
            {
                var n = log[t];
                // A target missing from the hit point map is taken as alive, so its first drop to
                // zero counts as a fall.
                var wasAlive = hp.GetValueOrDefault(n.Target, 1) > 0;
                hp[n.Target] = n.TargetHpAfter;
                if (wasAlive && n.TargetHpAfter <= 0 && state.Unit(n.Target) is BattleUnit u && killed.Add(u.Id))
                    fallen.Add(u!);
                if (n.TargetHpAfter > 0) killed.Remove(n.Target);
                t++;
            }
            var starters = starts.Select(u => u.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Grouping by the Attacker flag gives one Kill per losing side. An attack that kills
            // nobody adds nothing.
            foreach (var side in fallen.Concat(starts).GroupBy(u => u.Attacker)) kills.Add(KillOf(state, side, hp, book, starters, gone));
        }

        // Catches units with no hit points left that were alive before the battle and were never
        // counted, such as deaths not recorded in the log. Summoned units are left out.
        foreach (var side in state.Units
            .Where(u => u.Hp <= 0 && !u.Summoned && !killed.Contains(u.Id) && hpBefore.GetValueOrDefault(u.Id) > 0)
            .GroupBy(u => u.Attacker))
            kills.Add(KillOf(state, side, EndHp(state), book, null, Gone(state, log.Count)));
        return kills;
    }

    /// <summary>
    /// Null when there are no retreats, which KillOf reads as nobody having left.
    /// </summary>
    private static HashSet<string>? Gone(BattleState state, int logIndex)
        => state.Retreats.Count == 0 ? null
            : state.Retreats.Where(r => r.LogIndex <= logIndex).Select(r => r.UnitId).ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static Dictionary<string, int> EndHp(BattleState state)
        => state.Units.ToDictionary(u => u.Id, u => u.Hp, StringComparer.OrdinalIgnoreCase);

    private static Kill KillOf(BattleState state, IEnumerable<BattleUnit> dead,
        IReadOnlyDictionary<string, int> hp, GameBook book,
        IReadOnlySet<string>? sharing = null, IReadOnlySet<string>? gone = null)
    {
        var victims = dead.ToList();
        // Each group from the caller holds units of one side, so the first victim gives the side
        // for all of them.
        var victimsAttack = victims[0].Attacker;
        // A unit that changed type is valued by its original type when one is recorded.
        var xp = victims.Sum(v => (v.OrigType ?? v.Type).XpKilled);
        // Killers come from the other side, must not have retreated, and are judged by Receives
        // using their category, whether they are alive or a sharing starter, and whether they are
        // hidden. A unit missing from hp falls back to its own Hp.
        var killers = state.Units
            .Where(u => u.Attacker != victimsAttack && gone?.Contains(u.Id) != true
                 && Experience.Receives(book.CategoryOf(u.Type.Id) ?? u.Type.Category,
                        hp.GetValueOrDefault(u.Id, u.Hp) > 0 || sharing?.Contains(u.Id) == true,
                        u.Hidden))
            .ToList();
        var ids = killers.Select(u => u.Id).ToList();
        return new Kill(xp, ids, killers.Count(u => u.Summoned));
    }

    /// Shares the experience of the kills among the living units on the map. The bonus depends on
    /// the owner and the difficulty. Then each unit advances, a leader by levels and a creature by
    /// upgrades. The battle units that took part are updated to match.
    public static MapState Award(MapState map, BattleState state, IReadOnlyList<Kill> kills,
        GameBook book, int difficulty, int suggestedLevel,
        IReadOnlyDictionary<string, string>? subraceOwners = null, ISet<string>? generated = null)
    {
        // Without a caller's set, a fresh one is used and filled from the map.
        generated ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        GeneratedImpls.Observe(generated, map, book);
        var earned = Rules.Units.Experience.Accumulate(kills);
        // Working copies. The map itself is not changed, and GameSession.With builds the result
        // from these copies.
        var units = map.Units.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        var stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);

        // Living visible units with no earnings are included too, so they still pass through
        // advancement.
        var present = earned.Keys.Concat(state.Units.Where(u => u.Alive && !u.Hidden && !u.Unsummoned).Select(u => u.Id))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Maps each unit to the first stack that lists it. TryAdd keeps that first stack.
        var hostOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var st in stacks.Values)
            foreach (var id in st.UnitIds)
                hostOf.TryAdd(id, st.Id);

        foreach (var id in present)
        {
            var xp = earned.GetValueOrDefault(id);
            // Negative earnings, units missing from the map and dead units are skipped.
            if (xp is < 0 || !units.TryGetValue(id, out var u) || u.Hp <= 0) continue;

            if (!hostOf.TryGetValue(id, out var hostId)) continue;
            var stack = stacks[hostId];
            var category = book.CategoryOf(u.TypeId).GetValueOrDefault();

            if (!Experience.GainsXp(category)) continue;

            var owner = map.Players.GetValueOrDefault(stack.Owner);
            // The owner counts as neutral when there is no player or its race id ends with the
            // fixed suffix.
            var neutralOwner = owner is null || owner.RaceId.EndsWith("RR0004", StringComparison.OrdinalIgnoreCase);
            var built = owner is null ? new HashSet<string>() : owner.Buildings.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var untyped = UnitUpgrade.Successors(book.Rules.Units, u.TypeId, u.Level);
            // True if any successor type needs no building or needs one the owner has built.
            var needs = untyped.Any(s => { var b = book.UpgradeBuilding.GetValueOrDefault(s.Id, ""); return b.Length == 0 || built.Contains(b); });
            var path = Experience.PathOf(category, u.DynLevel, untyped.Count, needs, neutralOwner);

            // Human owners get a full boost flagged on difficulty 0. Neutral owners get none.
            // Other owners get a percentage from the difficulty and the suggested level.
            var boost = owner is not null && owner.IsHuman ? new XpBoost(difficulty == 0, 100)
                : neutralOwner ? XpBoost.None
                : new XpBoost(false, Experience.AiXpPercent((Difficulty)difficulty, suggestedLevel));
            var next = book.XpNextOf(u.TypeId, u.Level);
            var cap = map.Limits?.MaxLeader ?? 0;
            // A MaxLeader of 0 means no cap. For example, a cap of 5 stops a level 5 leader.
            var capped = path == Experience.UpgradePath.Leader && cap > 0 && u.Level >= cap;
            var tierMade = path == Experience.UpgradePath.Leader
                && GeneratedImpls.NextTierCreated(generated, u.TypeId, u.Level, cap, book);
            var total = u.Xp + Experience.BattleXp(xp, u.Xp, next, path, boost, tierMade, capped);
            var amount = Experience.Amount(xp, u.Xp, next, path, 0, boost, tierMade, capped);
            var (after, skills) = Advance(map, u, stack, total, book, subraceOwners, amount);
            units[id] = after;
            GeneratedImpls.AddUpTo(generated, u, after, book);

            var battleUnit = state.Units.FirstOrDefault(u2 => u2.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            // The battle unit gains the same increase, total minus the old experience.
            if (battleUnit is not null) battleUnit.Xp += total - u.Xp;
            if (after.Level != u.Level || !after.TypeId.Equals(u.TypeId, StringComparison.OrdinalIgnoreCase))
            {
                state.Notes.Add(new BattleNote(state.Round, id, BattleNoteKind.LevelUp));
                // The battle unit takes the new type and hit points only when the type changed and
                // is known. HpMax is never lowered.
                if (battleUnit is not null && !after.TypeId.Equals(u.TypeId, StringComparison.OrdinalIgnoreCase)
                    && book.Rules.Units.TryGetValue(after.TypeId, out var nextType))
                {
                    battleUnit.Type = nextType;
                    battleUnit.HpMax = Math.Max(battleUnit.HpMax, after.Hp);
                    battleUnit.Hp = after.Hp;
                }
            }
            // The stack is replaced only when its count of pending skills changed.
            if (skills != stack.UpgradeCount)
                stacks[stack.Id] = stack with { UpgradeCount = skills };
        }

        return GameSession.With(map, stacks, units);
    }

    /// Advances a unit to the given experience. A leader gains levels and pending skills. A creature
    /// upgrades along the buildings its owner has, or gains levels when it cannot upgrade.
    public static (MapUnit Unit, int Skills) Advance(MapState map, MapUnit unit,
        MapStack stack, int xp, GameBook book, IReadOnlyDictionary<string, string>? subraceOwners = null,
        int? amount = null)
    {
        // The path is worked out the same way as in Award, so both places must change together.
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(unit);
        ArgumentNullException.ThrowIfNull(stack);
        ArgumentNullException.ThrowIfNull(book);
        var category = book.CategoryOf(unit.TypeId).GetValueOrDefault();
        var owner = map.Players.GetValueOrDefault(stack.Owner);
        var neutralOwner = owner is null || owner.RaceId.EndsWith("RR0004", StringComparison.OrdinalIgnoreCase);
        var built = owner is null ? new HashSet<string>() : owner.Buildings.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var untyped = UnitUpgrade.Successors(book.Rules.Units, unit.TypeId, unit.Level);
        var needs = untyped.Any(s => { var b = book.UpgradeBuilding.GetValueOrDefault(s.Id, ""); return b.Length == 0 || built.Contains(b); });
        var path = Experience.PathOf(category, unit.DynLevel, untyped.Count, needs, neutralOwner);

        if (path == Experience.UpgradePath.Leader)
        {
            // For a leader, xp is the new total experience. LevelUpLeader turns it into levels and
            // pending skills under the same cap.
            var grown = Experience.LevelUpLeader(
                new LeaderProgress(unit.Level, xp, stack.UpgradeCount),
                lvl => book.XpNextOf(unit.TypeId, lvl),
                map.Limits?.MaxLeader ?? 0);
            return (Healed(unit with { Level = grown.Level, Xp = grown.Xp }, unit, book), grown.PendingSkills);
        }

        // With no subrace owners given, the race check passes.
        var race = subraceOwners is null || UpgradeRace.Allows(map, subraceOwners, stack.Owner, book.SubraceOf(unit.TypeId));
        // Without amount, the gain is the difference, so xp 150 on a unit with 100 applies 50.
        var result = UnitUpgrade.ApplyBattle(
            new UnitProgress(unit.TypeId, unit.Level, unit.Xp, unit.DynLevel), amount ?? xp - unit.Xp,
            book.XpNextOf, book.Rules.Units, book.UpgradeBuilding, built, race).Unit;
        // A creature leaves the stack's pending skills as they were.
        return (Healed(unit with { TypeId = result.TypeId, Level = result.Level, Xp = result.Xp }, unit, book), stack.UpgradeCount);
    }

    /// When the type or the level changed, sets the hit points to the full amount of the grown
    /// type, with the unit's modifiers applied.
    internal static MapUnit Healed(MapUnit after, MapUnit before, GameBook book)
    {
        // With type and level unchanged, hit points are kept, including damage taken.
        if (after.Level == before.Level && after.TypeId.Equals(before.TypeId, StringComparison.OrdinalIgnoreCase)) return after;
        var grown = book.Grown(after.TypeId, after.Level);
        if (grown is null) return after;
        // Modifier ids that are not found in the rules are dropped.
        var mods = after.Modifiers.Select(m => book.Rules.Modifiers?.GetValueOrDefault(m)).OfType<Modifier>().ToList();
        return after with { Hp = EffectiveStats.Of(grown.Type, mods).HitPoints };
    }
}
