using System.Collections.Concurrent;
using System.Globalization;
using D2.Rules.Battle;
using D2.Rules.Map;

namespace D2.Data.Play;

/// <summary>How the computer player attacks other stacks: which stacks it targets, how strong both sides are, and
/// which spells or helper moves go before an attack.</summary>
public static partial class AiTactics
{
    /// <summary>SUBRACEID_NEITRAL – the neutral subrace.</summary>
    private const int NeutralSubrace = 5;

    /// <summary>Tiles around the target within which another stack counts as its helper.</summary>
    private const int SupportRange = 10;

    /// <summary>Health shares are counted in percent.</summary>
    private const int Percent = 100;

    /// <summary>A leader of categories 1..3 counts as a field leader.</summary>
    private const int FieldLeaderCategoryMax = 3;

    /// <summary>The thief leader category.</summary>
    private const int ThiefLeaderCategory = 5;

    private const int GuardReach = 3;

    private const double CityHelpFrom = 10;
    private const double CityHelpReach = 8;

    /// <summary>Cheb reach of the owner's stacks that walk up to help an attack, and of those that help with a spell.</summary>
    private const int HelpReach = 8;
    private const int HelpSpellReach = 3;

    public const double HealDamage = 0.1;

    private const double MainEnemyShare = 0.4;   // fPlMainEnemyUnitThreshold

    private const int DefaultStayMinHp = 66;

    private const int DefaultHealMinHp = 50;

    private const int RodLeaderCategory = 4;

    private const int MaxReevaluations = 16;

    private const int NeutralRaceType = 4;   // RACETYPE_NEITRAL

    private const int ReachAny = 2;

    private const int DuelLeaderHp = 100;

    private const int DuelWeakDamage = 40;

    private const int SiteSize = 3;

    private const int TrainerHighLevelGold = 500;

    private const double TrainerHumanRatio = 0.5;

    private const int RuinSize = 3;

    public const double TempleDamage = 0.3;

    private const int NoTempleCode = 6;

    #region Target classes

    /// <summary>TargetKind: 0 a neutral stack, 1 a summon, 2 a stack of men.</summary>
    public static int TargetKind(GameSession session, MapStack stack)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(stack);
        // Neutral owners come first, whatever their leader; a stack with no known leader is
        // classed by an empty type id.
        if (NeutralOwner(session, stack.Owner)) return 0;

        string leader = session.Map.Units.TryGetValue(stack.LeaderId, out MapUnit unit) ? unit.TypeId : "";
        return UnitCategory.IsSummonImpl(session.Book.CategoryOf(leader)) ? 1 : 2;
    }

    /// <summary>The player is unknown, its race is unknown or it isn't playable.</summary>
    public static bool NeutralOwner(GameSession session, string playerId)
    {
        ArgumentNullException.ThrowIfNull(session);
        // An unknown player, an unknown race or a race that isn't playable all make the owner
        // neutral.
        return !(session.Map.Players.TryGetValue(playerId, out MapPlayer player)
            && session.Book.Economy.Races.TryGetValue(player.RaceId, out RaceInfo race))
            || !race.Playable;
    }

    /// <summary>The sum of the stack's unit strengths; ignoreCity leaves out the fort's armor.</summary>
    public static double GroupStrength(GameSession session, MapStack stack,
        bool ignoreCity, int enemies, bool fullHp = false)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(stack);
        GameBook book = session.Book;
        int fortArmor = ignoreCity ? 0 : AiFortArmor(session, stack.Inside);
        return Fighters(session, stack.UnitIds, fullHp).Sum(u =>
            AiStrength.Unit(u, ignoreCity, enemies, book.Rules.Constants, fortArmor));
    }

    /// <summary>The defence armor a site gives its holders: the capital's armor, the armor of a city of its size,
    /// or none.</summary>
    public static int AiFortArmor(GameSession session, string siteId)
    {
        ArgumentNullException.ThrowIfNull(session);
        // An empty site id is a field battle and gives no armor.
        if (siteId.Length == 0) return 0;             // field battle

        MapSite? fort = session.Map.Sites.FirstOrDefault(f => Same(f.Id, siteId));
        // A missing fort record likewise gives no armor.
        if (fort is null) return 0;                   // no fort record — as bad as a field battle

        GameBook book = session.Book;
        // A capital always uses the capital armor. A village of size n uses AiCityArmor[n - 1], so
        // size 2 reads the second entry. A missing size or one beyond the list, and any other site
        // kind, give 0.
        return fort.Kind switch
        {
            SiteKind.Capital => book.AiCapitalArmor,
            SiteKind.Village when fort.Size is { } size and >= 1 && size <= book.AiCityArmor.Count
                => book.AiCityArmor[size - 1],
            _ => 0,
        };
    }

    /// <summary>The sum of the strengths of the given units.</summary>
    public static double UnitsStrength(GameSession session, IEnumerable<string> unitIds,
        bool ignoreCity, int enemies, int fortArmor)
    {
        ArgumentNullException.ThrowIfNull(session);
        RulesConstants constants = session.Book.Rules.Constants;
        return Fighters(session, unitIds).Sum(u =>
            AiStrength.Unit(u, ignoreCity, enemies, constants, fortArmor));
    }

    private static IEnumerable<BattleUnit> Fighters(GameSession session, IEnumerable<string> unitIds, bool fullHp = false)
    {
        GameRules rules = session.Book.Rules;
        // Unknown units and units with no hit points add no strength.
        foreach (string id in unitIds)
            if (session.Map.Units.TryGetValue(id, out MapUnit? mu) && mu.Hp > 0)
                yield return Fighter(rules, mu, fullHp);
    }

    /// <summary>The battle unit used for AI estimates, with the armor, immunities and attack its modifiers give it.</summary>
    internal static BattleUnit Fighter(GameRules rules, MapUnit mu, bool fullHp = false)
    {
        BattleUnit unit = MapBattle.Unit(mu, 0, rules, isAttacker: false);
        if (fullHp) unit.Hp = unit.HpMax;   // the base of a damage estimate
        // Without modifiers the unit is returned as the map gave it.
        if (unit.Modifiers.Count == 0)
            return unit;
        D2.Rules.Units.EffectiveStats e = D2.Rules.Units.EffectiveStats.Of(unit.Type, unit.Modifiers, 0, 0, 0, 0);
        // Granted immunities are appended to the type's own. When none are granted, the type's
        // arrays stay as they are, null included.
        UnitType patched = unit.Type with
        {
            Armor = e.Armor,
            ImmunitiesBySource = e.Immunities.Count == 0
                ? unit.Type.ImmunitiesBySource
                : (unit.Type.ImmunitiesBySource ?? Array.Empty<D2.Rules.Units.ImmunityGrant>())
                    .Concat(e.Immunities).ToArray(),
            ImmunitiesByClass = e.ClassImmunities.Count == 0
                ? unit.Type.ImmunitiesByClass
                : (unit.Type.ImmunitiesByClass ?? Array.Empty<D2.Rules.Units.ImmunityGrant>())
                    .Concat(e.ClassImmunities).ToArray(),
        };
        // Only the first attack takes the modifiers; Attack2 is copied unchanged.
        return new BattleUnit
        {
            Id = unit.Id,
            Type = patched,
            Attack = D2.Rules.Units.EffectiveStats.OfAttack(unit.Attack, unit.Modifiers).Attack,
            Attack2 = unit.Attack2,
            Attacker = false,
            Slot = 0,
            HpMax = unit.HpMax,
            Hp = unit.Hp,
            Xp = unit.Xp,
            Modifiers = unit.Modifiers,
        };
    }

    /// <summary>The stacks this stack may attack: other, visible, not allied stacks not excluded this turn, the order's
    /// target first and then by distance, picked three with the winnable targets preferred.</summary>
    public static IReadOnlyList<MapStack> StackTargets(GameSession session, AiTacticTurn turn, MapStack stack)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(turn);
        ArgumentNullException.ThrowIfNull(stack);

        MapState map = session.Map;
        var self = Position(map, stack);
        bool waterOnly = session.WaterOnly(stack);
        // A stack bound to water sees only targets on water tiles.
        var (orderSort, orderTarget) = OrderOf(stack);
        var picked = new List<MapStack>();
        // From the sorted list three are picked, preferring targets already known as winnable.
        picked.AddRange(AiTacticScore.PickThree(map.Stacks.Values
            .Where(s => !Same(s.Id, stack.Id))
            .Where(s => !waterOnly || session.IsWater(s.X, s.Y))
            .Where(s => StackTargetOk(session, stack, s))
            .Where(s => !turn.Excluded.Contains(s.Id))
            .Select(s => (Stack: s, Position: Position(map, s)))
            .Where(p => !RadiusDrops(turn, p.Stack.Id, p.Position))
            .OrderBy(p => Same(p.Stack.Id, orderTarget) ? 0 : AiTacticScore.SetDistance(p.Position.Item1 - self.Item1, p.Position.Item2 - self.Item2))
            .ThenBy(p => p.Stack.Id, StringComparer.OrdinalIgnoreCase),
            p => turn.WinTargets.Contains(p.Stack.Id))
            .Select(p => p.Stack));
        return picked;
    }

    private static bool StackTargetOk(GameSession session, MapStack attacker, MapStack s)
    {
        // A stack of the neutral subrace may also target stacks of its own subrace.
        bool attackerNeutral = session.Map.Subraces.TryGetValue(attacker.Subrace, out int sr) && sr == NeutralSubrace;
        return ((attackerNeutral || !Same(s.Subrace, attacker.Subrace))
            && !SameLeaderSubrace(session, attacker, s)
            && !Allied(session, attacker.Owner, s.Owner)
            && !session.Invisible(s.Id));
    }

    private static bool SameLeaderSubrace(GameSession session, MapStack a, MapStack b)
    {
        GameBook book = session.Book;
        int subraceA = session.Map.Units.TryGetValue(a.LeaderId, out MapUnit ua) ? book.SubraceOf(ua.TypeId) : 0;
        int subraceB = session.Map.Units.TryGetValue(b.LeaderId, out MapUnit ub) ? book.SubraceOf(ub.TypeId) : 0;
        // An unknown leader gives 0 and never matches. Two neutral-subrace leaders are never
        // treated as the same subrace.
        return subraceA != 0 && subraceA == subraceB && subraceA != NeutralSubrace;
    }
    #endregion

    #region Target evaluation

    public static AiAttackStrength AttackStrength(
        GameSession session, MapStack own, MapStack target, IReadOnlyList<MapStack> cache)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(own);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(cache);

        MapState map = session.Map;
        int ownEnemies = own.UnitIds.Count;
        // Own strength leaves out any fort and is counted against the target's unit count. The
        // target and its helpers keep their fort armor and are counted against the attacker's unit
        // count.
        double p = GroupStrength(session, own, true, target.UnitIds.Count);
        double t = GroupStrength(session, target, false, ownEnemies);
        var at = Position(map, target);
        double hPl = 0, hPr = 0;
        foreach (MapStack h in cache)
        {
            if (Same(h.Id, target.Id) || TargetKind(session, h) != 2) continue;
            var hh = Position(map, h);
            // Both tests require the helper to be within 9 tiles of the target on each axis, a 19
            // by 19 box. Only stacks of men in the cache count, and never the target itself.
            if (Math.Abs(at.Item1 - hh.Item1) >= SupportRange || !(Math.Abs(at.Item2 - hh.Item2) < SupportRange))
                continue;
            double n = GroupStrength(session, h, false, ownEnemies);
            hPl += n;
            if (n > hPr) hPr = n;
        }

        // Helper strength counts only when the target is weaker than its strongest helper. With t
        // = 50 and helpers of 30 and 80, hPr = 80 > 50, so hP = 110; with t = 90, hP = 0.
        double hP = t < hPr ? hPl : 0;
        bool ownUnitsCanDamage = AiStrength.CanDamage(Fighters(session, own.UnitIds).ToList(), Fighters(session, target.UnitIds).ToList());
        return new AiAttackStrength(t, p, hP, ownUnitsCanDamage);
    }

    /// <summary>The scored attacks on the stack's targets, with a changed order first when a quest's goal stack is gone.</summary>
    private static IEnumerable<(AiTacticOption option, double score)> AttackStacks(
        GameSession session, AiTacticTurn turn, MapStack stack, AiActionType type)
    {
        MapState map = session.Map;
        var self = Position(map, stack);
        // For a quest change, a goal stack that no longer exists yields a changed order first. It
        // is yielded even when the stack cannot fight.
        if (type == AiActionType.AttackParty)
            if (OrderOf(stack) is (StackOrder.AttackStack, var goal) && !map.Stacks.ContainsKey(goal)
                && ChangeOrderOption(session, stack, goal, null) is { } change)
                yield return change;
        if (!GroupCanFight(session, stack)) yield break;

        IReadOnlyList<MapStack> cache = StackTargets(session, turn, stack);
        bool attackerNeutral = NeutralOwner(session, stack.Owner);
        // Every other action type is evaluated as a field attack on a path.
        AttackEvalKind kind = type switch
        {
            AiActionType.AttackStackRoam => AttackEvalKind.Roam,
            AiActionType.AttackStackBezerk => AttackEvalKind.Bezerk,
            AiActionType.AttackParty => AttackEvalKind.Party,
            _ => AttackEvalKind.Normal,
        };
        // The owner's field leaders are counted once for all targets.
        int fieldLeaders = FieldLeaders(session, stack.Owner);
        foreach (MapStack target in cache)
        {
            var at = Position(map, target);
            AiAttackStrength strength = AttackStrength(session, stack, target, cache);
            bool neutral = NeutralOwner(session, target.Owner);
            bool guardsBag = neutral && AiTacticScore.GuardsBag(OrderOf(target).order, false, BagInBox(map, at));
            MapPlayer? owner = map.Players.GetValueOrDefault(target.Owner);
            // Penalty statuses are read for this day and the day before at the target's tile.
            int today = turn.Memo.Status(stack.Id, target.Id, at.Item1, at.Item2, turn.Day);
            int yesterday = turn.Memo.Status(stack.Id, target.Id, at.Item1, at.Item2, turn.Day - 1);
            var mods = new AttackModifierFacts(
                TargetOwnerIsTacticEnemy: turn.MainEnemy.Length > 0 && Same(target.Owner, turn.MainEnemy),
                InOperationTargets: false, IsMoveToTarget: false, RecordKind1: TargetKind(session, target) == 1,
                TargetInside: target.Inside.Length > 0, TargetNeutral: neutral,
                CapturedByOther: turn.CapturedByOther(stack.Id, target.Id),
                StatusToday: today, StatusYesterday: yesterday);
            bool human = owner?.IsHuman ?? false;
            var facts = new AttackStackFacts(
                Status: today, TargetNeutral: neutral, TargetFlag88: human, TargetRaceNeutral: neutral,
                Influence: AiTacticScore.Influence(turn.Grid, at.Item1, at.Item2),
                Distance: Cheb(self, at),
                Adjust: AiTacticScore.AttackModifiers(1, mods),
                Strength: strength.P, NeutralNear: guardsBag, NeutralCount: fieldLeaders,
                AttackerNeutral: attackerNeutral, Kind: kind);
            var side = new AttackSide(strength.P,
                AiTacticScore.ThresholdPassed(strength.P, attackerNeutral, human, neutral),
                human, neutral, target.UnitIds, target.Inside.Length == 0,
                human && turn.Forces.Others.Contains(target.Id, StringComparer.OrdinalIgnoreCase));
            var attack = new AiTacticOption(type, stack.Id, target.Id, at.Item1, at.Item2);
            // Only field attacks go through the threshold check. A weak field attack is dropped
            // unless weak attacks are allowed this turn.
            if (kind == AttackEvalKind.Normal)
            {
                AiTacticOption? made = Made(session, turn, stack, attack, side.Passed);
                if (made is null) continue;
                attack = made;
            }
            foreach (var priced in WithPreparations(session, turn, stack, attack,
                AiTacticScore.AttackStack(turn.Weights, facts), side))
                yield return priced;
        }
    }

    /// <summary>An attack that passed the threshold as it is; a weak one only when weak attacks are allowed, marked with
    /// whether the target is in direct reach.</summary>
    private static AiTacticOption? Made(GameSession session, AiTacticTurn turn, MapStack stack, AiTacticOption attack, bool passed)
    {
        if (passed) return attack;
        if (!turn.WeakAttacks) return null;
        int reach = session.DirectReach(stack, (attack.X, attack.Y));
        // The target is direct when its Chebyshev distance is within reach. At distance 3 with
        // reach 5 the attack is direct with Reach 0; at distance 7 it keeps Reach 5.
        bool direct = Cheb(Position(session.Map, stack), (attack.X, attack.Y)) <= reach;
        return attack with { Direct = direct, Reach = direct ? 0 : reach };
    }

    /// <summary>Whether a bag that is still there lies in the box around the tile.</summary>
    private static bool BagInBox(MapState map, (int x, int y) at)
    {
        // The box is half-open: x0 <= X < x1 and y0 <= Y < y1. Bags already gone are ignored.
        var (x0, x1, y0, y1) = AiTacticScore.BagBox(at.x, at.y, map.Size);
        return map.Sites.Any(b => b.Kind == SiteKind.Bag && !b.Gone && b.X >= x0 && b.X < x1 && b.Y >= y0 && b.Y < y1);
    }

    /// <summary>The owner's stacks led by a leader of categories 1..3.</summary>
    public static int FieldLeaders(GameSession session, string ownerId)
    {
        ArgumentNullException.ThrowIfNull(session);
        MapState map = session.Map;
        GameBook book = session.Book;
        // Ignored stacks and stacks whose leader is not found are never counted.
        return map.Stacks.Values.Count(s =>
            Same(s.Owner, ownerId) && !s.AiIgnore
            && map.Units.TryGetValue(s.LeaderId, out MapUnit? lead)
            && book.LeaderCategoryOf(lead.TypeId) is >= 1 and <= FieldLeaderCategoryMax);
    }

    private static IEnumerable<(AiTacticOption option, double score)> WithPreparations(
        GameSession session, AiTacticTurn turn, MapStack stack, AiTacticOption attack, double score,
        AttackSide target)
    {
        bool city = attack.Type == AiActionType.AttackCity;
        // The exact value -2.000666666e+06 marks a rejected attack. A zero score drops every
        // attack except a siege, which goes on with score 0.
        if (score == -2.000666666e+06 || !city && score == 0) yield break;
        // Attacks that take no preparations keep their score as they are.
        if (!Prepares(session, stack, attack.Type)) { yield return (attack, score); yield break; }

        (bool alone, IReadOnlyList<AiPrep> preps) = Plan(session, turn, stack, attack, target);
        // Without preparations the attack is kept only when the plan says the stack may attack
        // alone.
        if (preps.Count == 0) { if (alone) yield return (attack, score); yield break; }

        // Each later preparation scores 0.0001 lower, so with equal attacks the first one ranks
        // highest: a score of 10 gives 10, 9.9999, 9.9998.
        double s = score;
        foreach (AiPrep prep in preps)
        {
            yield return (attack with { Prep = prep }, s);
            s -= 0.0001f;
        }
        // A target below the threshold adds one more option with an empty stop preparation at -1,
        // -1. It is scored just under the last preparation.
        if (!target.Passed) yield return (attack with { Prep = new AiPrep(AiPrepKind.Attack, "", "", -1, -1, false) }, s);
    }

    /// <summary>Only sieges, attacks and quest changes of a non-neutral stack under the normal order get preparations.</summary>
    private static bool Prepares(GameSession session, MapStack stack, AiActionType type) =>
        (type is AiActionType.AttackCity or AiActionType.AttackStack || type == AiActionType.AttackParty)
        && AiTactic.Admits(StackOrder.Normal, type, false, 0, 0)
        && OrderOf(stack).order == StackOrder.Normal
        && !NeutralOwner(session, stack.Owner);

    /// <summary>The spell or the helper moves that go before the attack, and whether the stack attacks alone without them.</summary>
    private static (bool alone, IReadOnlyList<AiPrep> preparations) Plan(
        GameSession session, AiTacticTurn turn, MapStack stack, AiTacticOption attack, AttackSide target)
    {
        // When no preparation is wanted for this target, the stack attacks alone.
        if (!AiBeforeAttack.Prepares(target.P, target.Human, target.RaceNeutral))
            return (true, Array.Empty<AiPrep>());

        // A spell is looked for only when the target has units and the stack's owner is unknown or
        // not captured. A found spell is the only preparation.
        if (target.Units.Count > 0
            && (!session.Map.Players.TryGetValue(stack.Owner, out MapPlayer? mine) || mine.CapturedBy.Length == 0)
            && AiSpells.BeforeAttack(session, stack, attack.Target, target.Units, target.StackOutside,
                (attack.X, attack.Y), target.P, target.Passed, target.SpellBank, turn.Rng) is { } spell)
            return (true, new[] { spell });

        // Helper moves are tried only when no spell was found.
        if (target.Units.Count > 0 && Helpers(session, stack, attack) is { Count: > 0 } help)
            return (true, help);

        // Without a spell or helpers, the answer is whether the stack attacks alone, with no
        // preparations.
        return (AiBeforeAttack.AttackAlone(target.P, target.Passed, target.Human, target.RaceNeutral),
            Array.Empty<AiPrep>());
    }

    /// <summary>The owner's stacks that can help the attack, each group ordered by the key in the end of its id.</summary>
    private static IReadOnlyList<AiPrep> Helpers(GameSession session, MapStack stack, AiTacticOption attack)
    {
        GameBook book = session.Book;
        MapState map = session.Map;
        // Helpers must be the owner's own, not ignored and not empty, with a known
        // leader that is not a thief.
        List<MapStack> ours = map.Stacks.Values
            .Where(s => Same(s.Owner, stack.Owner) && !s.AiIgnore && s.UnitIds.Count > 0
                && map.Units.TryGetValue(s.LeaderId, out MapUnit? lead) && book.LeaderCategoryOf(lead.TypeId) is not ThiefLeaderCategory)
            .ToList();

        IEnumerable<MapStack> ByKey(IEnumerable<MapStack> group) => group.OrderByDescending(s => IdKey(s.Id));

        var preps = new List<AiPrep>();
        // A stack within both reaches appears in both groups. Each group runs from the highest id
        // key down.
        preps.AddRange(ByKey(ours.Where(s => Cheb(Position(map, s), (attack.X, attack.Y)) <= HelpReach))
            .Concat(ByKey(ours.Where(s => Cheb(Position(map, s), (attack.X, attack.Y)) <= HelpSpellReach)))
            .Select(s => new AiPrep(AiPrepKind.Assist, s.Id, "", attack.X, attack.Y, false)));
        return preps;
    }

    /// <summary>
    /// The last four characters of the id are read as hex, so an id ending in 00a1 gives 161.
    /// Unparsable endings give 0, and ids shorter than four characters throw.
    /// </summary>
    private static uint IdKey(string id) =>
        uint.TryParse(id[^4..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint key) ? key : 0;
    #endregion
}
