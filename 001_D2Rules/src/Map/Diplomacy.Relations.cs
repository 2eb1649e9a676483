namespace D2.Rules.Map;

/// <summary>
/// Diplomacy: the relation arithmetic, the refusal rules of an alliance, the price of a tribute
/// and of a trade.
/// Everything is pure: the functions take the current pairs of races and return a
/// <see cref="RelationsChange"/> to put into the save. SPcDipl.cpp.
/// </summary>
public static class Diplomacy
{
    public const int Max = 100;
    /// <summary>
    /// Bits 1 to 7 of Raw hold the current value; 254 is 0xFE. A value of 75 is stored as 150, and
    /// bit 0 and bits 8 and up stay as they were.
    /// </summary>
    private const int CurrentShift = 1;
    private const uint CurrentMask = 254u;

    public static bool IsPeaceful(DiplomacyRules rules, int current)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // Strictly above Neutral, so a relation exactly at Neutral is not peaceful.
        return current > rules.Neutral;
    }

    public static bool IsAtWar(DiplomacyRules rules, int current)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // Inclusive: a relation equal to War already counts as war.
        return current <= rules.War;
    }

    /// <summary>
    /// A pair with no entry reads as 0.
    /// </summary>
    public static int Current(IReadOnlyList<Relation> relations, int race1, int race2) =>
        Find(relations, race1, race2)?.Current ?? 0;

    public static bool AreAllies(IReadOnlyList<Relation> relations, int race1, int race2) =>
        Find(relations, race1, race2)?.Ally ?? false;

    public static bool AtEternalWar(IReadOnlyList<Relation> relations, int race1, int race2) =>
        Find(relations, race1, race2)?.EternalWar ?? false;

    /// <summary>
    /// TDipObject::DipSetRelation(Race1, Race2, Value, Absolute): for every player race except
    /// Race2, skipped when it is in eternal war with Race2, the relation of Race1 to Race2 is
    /// set (absolute) or shifted by the value; another player at war with Race2 loses
    /// value / 2 toward Race1.
    /// </summary>
    public static RelationsChange Change(
        IReadOnlyList<Relation> relations,
        IReadOnlyList<int> playerRaces,
        DiplomacyRules rules,
        int raceA, int raceB, int value, bool absolute)
    {
        ArgumentNullException.ThrowIfNull(relations);
        ArgumentNullException.ThrowIfNull(playerRaces);
        ArgumentNullException.ThrowIfNull(rules);
        // A race never changes its relation to itself, so nothing changes and the change list is
        // empty.
        if (raceA == raceB) return new(relations, []);
        // Work on a copy so the input stays untouched and Diff can compare the two.
        var work = relations.ToList();
        foreach (var player in playerRaces)
        {
            if (player == raceB) continue;
            var toward = Find(work, player, raceB);
            // This applies to the offender too. If raceA is in eternal war with raceB, its own
            // relation is not touched.
            if (toward is { EternalWar: true }) continue;          // "not by the player's will"
            // Integer halving truncates toward zero: a value of 15 costs 7, and a value of -15
            // raises the relation by 7.
            if (player == raceA)
                Set(work, raceA, raceB, absolute ? value : Current(work, raceA, raceB) + value);
            else if (IsAtWar(rules, Current(work, player, raceB)))
                Set(work, raceA, player, Current(work, raceA, player) - value / 2);
        }
        // The diff is taken against the caller's list, so it holds only the pairs written in this
        // call.
        return new(work, Diff(relations, work));
    }

    /// <summary>
    /// DipsHumanAttack: an attack on a race at peace gives AttackAtPeace (absolute), otherwise
    /// the delta goes by target; any other target gives 0.
    /// </summary>
    public static (int Delta, bool Absolute) AttackValue(DiplomacyRules rules, int current, BattleTarget target)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // At peace the result replaces the relation outright; otherwise it is added to the current
        // value.
        if (IsPeaceful(rules, current)) return (rules.AttackAtPeace, true);
        return (
            target switch
            {
                BattleTarget.Stack => rules.AttackStack,
                BattleTarget.Fortification => rules.AttackFort,
                _ => 0,
            },
            false);
    }

    /// <summary>
    /// The consequence of a battle: the offender answerable for the attacked race, an
    /// unplayable target changes nothing (DIPLOMatic_BattleAction).
    /// </summary>
    public static RelationsChange Attack(
        IReadOnlyList<Relation> relations,
        IReadOnlyList<int> playerRaces,
        DiplomacyRules rules,
        int attackerRace,
        int defenderRace,
        BattleTarget target,
        bool targetPlayable)
    {
        ArgumentNullException.ThrowIfNull(relations);
        if (!targetPlayable) return new(relations, []);
        // The penalty is judged by the relation before the attack is applied.
        var (delta, absolute) = AttackValue(rules, Current(relations, attackerRace, defenderRace), target);
        return Change(relations, playerRaces, rules, attackerRace, defenderRace, delta, absolute);
    }

    /// <summary>
    /// The consequence of a noble theft: only against a city or a hero (stack) of a playable race,
    /// and only on success (THIEF_UseAbilities).
    /// </summary>
    public static bool NobleChangesRelations(ThiefTargetKind kind, bool targetPlayable, bool success) =>
        success && targetPlayable && kind is ThiefTargetKind.Fortification or ThiefTargetKind.Stack;

    public static RelationsChange NobleAction(
        IReadOnlyList<Relation> relations,
        IReadOnlyList<int> playerRaces,
        DiplomacyRules rules,
        int thiefRace,
        int targetRace,
        ThiefTargetKind kind,
        bool targetPlayable,
        bool success)
    {
        ArgumentNullException.ThrowIfNull(relations);
        ArgumentNullException.ThrowIfNull(rules);
        return NobleChangesRelations(kind, targetPlayable, success)
            ? Change(relations, playerRaces, rules, thiefRace, targetRace, rules.NobleAction, false)
            : new(relations, []);
    }

    /// <summary>
    /// The breaker of a rod (RODs_RodTakenOrDestroyed): the owner's race, on the blaming
    /// criterion (DIP_FindBlamed).
    /// </summary>
    public static RelationsChange RodDestroyed(
        IReadOnlyList<Relation> relations,
        IReadOnlyList<int> playerRaces,
        DiplomacyRules rules,
        int breakerRace,
        int rodOwnerRace,
        bool blamed)
    {
        ArgumentNullException.ThrowIfNull(relations);
        ArgumentNullException.ThrowIfNull(rules);
        return blamed
            ? Change(relations, playerRaces, rules, breakerRace, rodOwnerRace, rules.RodDestroyed, false)
            : new(relations, []);
    }

    /// <summary>
    /// The delta of a tribute: gold / GoldPerPoint, integer (TDipObject::DipConfigTribute;
    /// amounts below the price give 0).
    /// </summary>
    public static int TributeValue(DiplomacyRules rules, long gold)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // Integer result: gold 250 at 100 per point gives 2, and gold below the price gives 0.
        return (int)(gold / rules.GoldPerPoint);
    }

    public static RelationsChange Tribute(
        IReadOnlyList<Relation> relations,
        IReadOnlyList<int> playerRaces,
        DiplomacyRules rules,
        int payerRace,
        int recipientRace,
        long gold) =>
        Change(relations, playerRaces, rules, payerRace, recipientRace, TributeValue(rules, gold), absolute: false);

    /// <summary>
    /// The price of the trade: TObjectWork::IncreaseDipRelationsTrade,
    /// dip = max(1, price - surcharge) / GoldPerPoint.
    /// </summary>
    public static int TradeValue(DiplomacyRules rules, long price, long surcharge)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // The floor of 1 applies before the division: price 500, surcharge 120 and 100 per point
        // give 3; a surcharge at or above the price gives 1 / 100 = 0.
        return (int)(Math.Max(1L, price - surcharge) / rules.GoldPerPoint);
    }

    /// <summary>
    /// OB_IsAllyPossible: a human is counted as at peace with a human (AI still checks the
    /// relationship).
    /// </summary>
    public static bool CanMakeAlliance(
        IReadOnlyList<Relation> relations, DiplomacyRules rules, int race1, int race2, bool bothHuman)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // Between humans the relation is never looked up.
        return bothHuman || IsPeaceful(rules, Current(relations, race1, race2));
    }

    /// <summary>
    /// OB_MakeAlliance: an ally gets MakeAlly absolute (from human to human the current value,
    /// but at least just above neutral), the turn of the alliance is recorded.
    /// </summary>
    public static RelationsChange MakeAlliance(
        IReadOnlyList<Relation> relations,
        IReadOnlyList<int> playerRaces,
        DiplomacyRules rules,
        int race1,
        int race2,
        int turn,
        bool bothHuman = false)
    {
        ArgumentNullException.ThrowIfNull(relations);
        ArgumentNullException.ThrowIfNull(rules);
        // Neutral + 1 is the smallest value IsPeaceful accepts. With Neutral 50 and current 30 the
        // alliance starts at 51, and a current of 80 is kept.
        var value = bothHuman
            ? Math.Max(Current(relations, race1, race2), rules.Neutral + 1)
            : rules.MakeAlly;
        // The flag is set first, and Change then runs on the flagged copy.
        var withAlliance = WithAlliance(relations, race1, race2, ally: true, turn);
        var change = Change(withAlliance, playerRaces, rules, race1, race2, value, absolute: true);
        // Diffed against the original, so the flag and value changes of a pair come out as one
        // entry.
        return new(change.Relations, Diff(relations, change.Relations));
    }

    /// <summary>
    /// OB_BreakAlliance: the alliance flag is cleared and the turn recorded, the relation is set
    /// to BreakAlly and the breaks are counted.
    /// </summary>
    public static AllianceBreak BreakAlliance(
        IReadOnlyList<Relation> relations,
        IReadOnlyList<int> playerRaces,
        DiplomacyRules rules,
        int race1,
        int race2,
        int turn,
        int qtyBreaks = 0)
    {
        ArgumentNullException.ThrowIfNull(relations);
        ArgumentNullException.ThrowIfNull(rules);
        var withoutAlliance = WithAlliance(relations, race1, race2, ally: false, turn);
        var change = Change(withoutAlliance, playerRaces, rules, race1, race2, rules.BreakAlly, absolute: true);
        // The break count goes up by one on every call and is returned, not stored.
        return new(new(change.Relations, Diff(relations, change.Relations)), qtyBreaks + 1);
    }

    /// <summary>
    /// OB_RefuseAlliance: nothing between humans, RefuseAlly (absolute) otherwise.
    /// </summary>
    public static RelationsChange RefuseAlliance(
        IReadOnlyList<Relation> relations,
        IReadOnlyList<int> playerRaces,
        DiplomacyRules rules,
        int race1,
        int race2,
        bool bothHuman)
    {
        ArgumentNullException.ThrowIfNull(relations);
        ArgumentNullException.ThrowIfNull(rules);
        return bothHuman
            ? new(relations, [])
            : Change(relations, playerRaces, rules, race1, race2, rules.RefuseAlly, absolute: true);
    }

    /// <summary>
    /// DIP_UnmovedArmy: the attack on an ally ("TA0303") is refused with the stack unmoved.
    /// Here "ally" is the alliance flag from the relation table.
    /// </summary>
    public static string? AttackRefusal(IReadOnlyList<Relation> relations, int attackerRace, int defenderRace) =>
        AreAllies(relations, attackerRace, defenderRace)
            ? $"расы {attackerRace} и {defenderRace} в союзе: союзника атаковать нельзя (X005TA0303)"
            : null;

    /// <summary>Prisoner abilities and unit formation look for their army among the players' terrains.</summary>
    public static Func<int, bool> AllyTerrain(
        IReadOnlyList<Relation> relations,
        IReadOnlyList<int> playerRaces,
        int ownRace)
    {
        ArgumentNullException.ThrowIfNull(playerRaces);
        // The own race is excluded. The set is built once, so the returned check does not see
        // later relation changes.
        var allyTerrains = playerRaces
            .Where(race => race != ownRace && AreAllies(relations, ownRace, race))
            .Select(Economy.TerrainOfRace)
            .ToHashSet();
        return allyTerrains.Contains;
    }

    /// <summary>The race types of the map's players, ordered by player id; players of unknown races are skipped.</summary>
    public static IReadOnlyList<int> PlayerRaces(MapState map, EconomyRules rules)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(rules);
        // Ordinal case-insensitive order by id. Players with unknown races are dropped, so list
        // positions need not match player positions.
        return [.. map.Players.Values
            .OrderBy(player => player.Id, StringComparer.OrdinalIgnoreCase)
            .Select(player => rules.Races.TryGetValue(player.RaceId, out var race) ? race.RaceType : (int?)null)
            .OfType<int>()];
    }

    private static Relation? Find(IReadOnlyList<Relation> relations, int race1, int race2)
    {
        // The first matching pair wins.
        foreach (var relation in relations)
            if (relation.Pairs(race1, race2)) return relation;
        return null;
    }

    /// <summary>Writes the clamped value into the pair; an eternal war stays as it is.</summary>
    private static void Set(List<Relation> relations, int raceA, int raceX, int value)
    {
        // Absolute or shifted, the stored value always stays within 0 to 100.
        var clamped = Math.Clamp(value, 0, Max);
        for (var i = 0; i < relations.Count; i++)
        {
            if (!relations[i].Pairs(raceA, raceX)) continue;
            // In an eternal war the pair is left as it is, even for an absolute set.
            if (relations[i].EternalWar) return;
            var relation = relations[i];
            // & binds tighter than |, so the old value bits are cleared before the new ones go in.
            // The largest value, 100, becomes 200 and fits inside the mask.
            relation = relation with { Raw = relation.Raw & ~CurrentMask | (uint)(clamped << CurrentShift) };
            // The modified value is written back at the same index of the working list.
            relations[i] = relation;
            return;
        }
    }

    /// <summary>Sets the alliance flag and the turn of the pair in a copy of the relations.</summary>
    private static IReadOnlyList<Relation> WithAlliance(
        IReadOnlyList<Relation> relations, int race1, int race2, bool ally, int turn)
    {
        var work = relations.ToList();
        for (var i = 0; i < work.Count; i++)
        {
            if (!work[i].Pairs(race1, race2)) continue;
            var relation = work[i];
            // 0x40007FFE keeps bits 1 to 14 and bit 30. Bits 0, 15 to 29 and 31 are cleared, then
            // bit 0 gets the flag and bits 15 to 29 get the turn's low 15 bits. Turn 40000 is
            // stored as 7232.
            relation = relation with { Raw = relation.Raw & 0x40007FFEu | (ally ? 1u : 0u) | (uint)((turn & 0x7FFF) << 15) };
            work[i] = relation;
            // Only the first matching pair is changed.
            return work;
        }
        // With no matching pair the copy comes back unchanged.
        return work;
    }

    private static IReadOnlyList<RelationPairChange> Diff(IReadOnlyList<Relation> before, IReadOnlyList<Relation> after)
    {
        var changes = new List<RelationPairChange>();
        foreach (var relation in after)
        {
            var old = Find(before, relation.Race1, relation.Race2);
            // Pairs whose raw value did not change are left out.
            if (old is { } previous && previous.Raw == relation.Raw) continue;
            // A pair with no earlier entry reports uint.MaxValue as its old raw value.
            changes.Add(new RelationPairChange(relation.Race1, relation.Race2, old?.Raw ?? uint.MaxValue, relation.Raw));
        }
        return changes;
    }
}
