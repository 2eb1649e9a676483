/*
 * Chooses and scores AI moves against capitals and villages on the strategic map, and reports the
 * stack state those choices depend on. Begin builds the per-turn AiTacticTurn (weights, influence
 * grid, forces, RNG, purse, main enemy, win targets) that FortTargets and AttackCities read, and
 * StackDestroyed refreshes its forces. FortTargets filters and orders candidate sites,
 * CityStrength weighs their defenders against the attacking stack, and AttackCities combines both
 * into scored options. Entrance and Position reduce forts and garrisoned stacks to one cell for
 * every distance. The health checks, KindOf and OrderOf feed Types, which lists the action kinds a
 * stack may take.
 */
using D2.Rules.Battle;
using D2.Rules.Map;

namespace D2.Data.Play;

// Ходы ИИ на стратегической карте: выбор крепостей для взятия, сила
// гарнизона, оценка атак и состояние стеков.
public static partial class AiTactics
{
    // Взятия: чужие и не союзные крепости и караваны без охраны рядом;
    // приказанная цель — первой, остальные по близости, выбор — из трёх
    public static IReadOnlyList<MapSite> FortTargets(GameSession session, AiTacticTurn turn, MapStack stack)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(turn);
        ArgumentNullException.ThrowIfNull(stack);
        MapState map = session.Map;
        GameBook book = session.Book;
        (int sx, int sy) = Position(map, stack);
        // When the stack's Order is Normal this is the AI order target, otherwise the player order
        // target.
        string orderTarget = OrderOf(stack).target;
        // A missing leader leaves the type empty, and both category checks below then see whatever
        // CategoryOf returns for "".
        string type = map.Units.TryGetValue(stack.LeaderId, out MapUnit? leader) ? leader.TypeId : "";
        // Summon-category and noble leaders may only target sites that already hold a
        // stack. The filter further down drops empty sites for them.
        bool barredFromEmpty = UnitCategory.IsSummonImpl(book.CategoryOf(type)) || book.CategoryOf(type) == UnitCategory.Noble;
        // A radius of 0 turns off the capital-proximity filter in the chain below.
        int radius = turn.Radius;
        // Entrance cells of capitals that belong neither to this stack's owner nor to a neutral
        // owner, used only for that proximity filter.
        var capitals = Forts(map)
            .Where(f => f.Kind == SiteKind.Capital && !Same(f.Owner, stack.Owner) && !NeutralOwner(session, f.Owner))
            .Select(Entrance).ToList();

        // The filters in order drop sites of the stack's own subrace or an allied owner, empty
        // sites for barred leaders, capitals whose owning player has CapturedBy set, rioting
        // villages, sites Guarded reports, excluded ids, and (with a positive radius) sites whose
        // entrance is within the Cheb radius of a hostile capital unless they are win targets. The
        // ordered target gets key 0.0 and so comes first, and ties break by id without regard to
        // case.
        return [.. Forts(map)
            .Where(f => !Same(f.Subrace, stack.Subrace) && !Allied(session, stack.Owner, f.Owner))
            .Where(f => f.StackId.Length > 0 || !barredFromEmpty)
            .Where(f => !(f.Kind == SiteKind.Capital && map.Players.TryGetValue(f.Owner, out MapPlayer? fortOwner) && fortOwner.CapturedBy.Length > 0))
            // караван в бунте не цель
            .Where(f => !(f.Kind == SiteKind.Village && f.RiotTurn is > 0))
            .Where(f => !Guarded(session, stack, f))
            .Where(f => !turn.Excluded.Contains(f.Id))
            .Select(f => (f, w: Entrance(f)))
            .Where(p => radius == 0 || turn.WinTargets.Contains(p.f.Id) || !capitals.Any(c => Cheb(c, p.w) <= radius))
            // приказанная цель — первой, прочие по расстоянию от стека
            .OrderBy(p => Same(p.f.Id, orderTarget) ? 0.0 : AiTacticScore.SetDistance(p.w.Item1 - sx, p.w.Item2 - sy))
            .ThenBy(p => p.f.Id, StringComparer.OrdinalIgnoreCase)
            .PickThree(p => turn.WinTargets.Contains(p.f.Id))
            .Select(p => p.f)];
    }

    // Гарнизон рядом: стек той же подрасы в окне 7*7 вокруг входа, не водный
    private static bool Guarded(GameSession session, MapStack attacker, MapSite fort)
    {
        // An occupied site or a neutral owner never counts as guarded here, so such sites stay in
        // FortTargets.
        if (fort.StackId.Length > 0 || NeutralOwner(session, fort.Owner)) return false;

        (int ex, int ey) = Entrance(fort);
        // Any stack of the fort's subrace counts, whatever its owner, if it stands within
        // GuardReach of the entrance on both axes, is not water-only and passes StackTargetOk for
        // the attacker.
        return session.Map.Stacks.Values.Any(s => Same(s.Subrace, fort.Subrace)
            && s.X >= ex - GuardReach && s.X <= ex + GuardReach && s.Y >= ey - GuardReach && s.Y <= ey + GuardReach && !session.WaterOnly(s)
            && StackTargetOk(session, attacker, s));
    }

    // Сила города против атакующего стека: стек внутри, стражи крепости и,
    // если атакующий далеко, ближние свои стеки
    public static double CityStrength(GameSession session, MapStack own, MapSite fort)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(own);
        ArgumentNullException.ThrowIfNull(fort);
        MapState map = session.Map;
        var attackers = Fighters(session, own.UnitIds, false).ToList();
        // If the attackers cannot damage the fort's guards, the strength is 0 and nothing else is
        // computed.
        if (!AiStrength.CanDamage(attackers, Fighters(session, fort.Guards, false).ToList())) return 0;
        // The attacker's unit count is passed to every defender strength call below.
        int size = own.UnitIds.Count;
        double guard = 0;
        int guardSize = 0;
        // A stack inside the fort adds its strength, and its unit count becomes the defender size
        // passed to the attacker's strength.
        if (fort.StackId.Length > 0 && map.Stacks.TryGetValue(fort.StackId, out MapStack? inner))
        {
            guard = GroupStrength(session, inner, false, size, false);
            guardSize = inner.UnitIds.Count;
        }
        // Fort guards are always added on top, with the armor value from AiFortArmor.
        guard += UnitsStrength(session, fort.Guards, false, size, AiFortArmor(session, fort.Id));
        // Without an inner stack, or with an empty one, the guard count is used as the defender
        // size instead.
        if (guardSize == 0) guardSize = fort.Guards.Count;
        double attack = GroupStrength(session, own, true, guardSize, false);
        (int gx, int gy) = Entrance(fort);
        // Helpers count only when the attacker is farther than CityHelpFrom from the entrance.
        if (AiTacticScore.SetDistance(own.X - gx, own.Y - gy) > CityHelpFrom)
        {
            // A helper shares the fort's subrace (any owner), has an order other than Stand, is
            // not inside a site and lies closer than CityHelpReach to the entrance.
            foreach (MapStack helper in map.Stacks.Values.Where(s => Same(s.Subrace, fort.Subrace) && s.Order != (int)StackOrder.Stand
                && s.Inside.Length == 0 && AiTacticScore.SetDistance(s.X - gx, s.Y - gy) < CityHelpReach))
                guard += GroupStrength(session, helper, false, size, false);
        }
        return AiTacticScore.CityStrength(attack, guard);
    }

    // Атаки на крепости-цели без стека внутри, с подготовкой хода
    private static IEnumerable<(AiTacticOption option, double value)> AttackCities(GameSession session, AiTacticTurn turn, MapStack stack, AiActionType type)
    {
        MapState map = session.Map;
        (int sx, int sy) = Position(map, stack);
        // Action types other than the two mapped here give Normal, which sends the option through
        // Made below.
        AttackEvalKind kind = type switch
        {
            AiActionType.AttackCityBezerk => AttackEvalKind.Bezerk,
            AiActionType.AttackCityRoam => AttackEvalKind.Roam,
            _ => AttackEvalKind.Normal,
        };
        // A stack that cannot fight yields no options at all.
        if (!GroupCanFight(session, stack)) yield break;

        bool summon = KindOf(session, stack) == AiStackKind.Summon;
        // Occupied sites are skipped, which is why Occupied is always false in the facts below.
        foreach (MapSite fort in FortTargets(session, turn, stack).Where(f => f.StackId.Length == 0))
        {
            (int ex, int ey) = Entrance(fort);
            // The footprint is 5 cells for a capital and 4 for a village, the same sizes Entrance
            // uses.
            int size = fort.Kind == SiteKind.Capital ? 5 : 4;
            // An owner missing from Players leaves owner null, and the target then counts as not
            // human.
            map.Players.TryGetValue(fort.Owner, out MapPlayer? owner);
            double P = CityStrength(session, stack, fort);
            bool human = owner?.IsHuman ?? false;
            bool attackerNeutral = NeutralOwner(session, stack.Owner);
            bool targetNeutral = NeutralOwner(session, fort.Owner);
            // The facts carry the memo status for today and for the day before, both keyed by
            // stack, fort and entrance cell.
            var facts = new AttackCityFacts(
                Hostile: !Allied(session, stack.Owner, fort.Owner), TargetHuman: human,
                MaxInfluence: AiTacticScore.MaxInfluence(turn.Grid, fort.X, fort.Y, size, size),
                Distance: Cheb((sx, sy), (ex, ey)), Occupied: false, GarrisonCount: fort.Guards.Count,
                Strength: P, CapturedByOther: turn.CapturedByOther(stack.Id, fort.Id),
                StatusToday: turn.Memo.Status(stack.Id, fort.Id, ex, ey, turn.Day),

                // осада вчерашнего дня, не сегодняшнего
                StatusYesterday: turn.Memo.Status(stack.Id, fort.Id, ex, ey, turn.Day - 1),
                SummonAttacker: summon, Kind: kind, AttackerRaceNeutral: attackerNeutral, TargetRaceNeutral: targetNeutral);
            // The side records whether P passes the city threshold for this mix of neutral
            // attacker, human target and neutral target.
            var side = new AttackSide(P, AiTacticScore.CityThresholdPassed(P, attackerNeutral, human, targetNeutral),
                human, targetNeutral, fort.Guards, false, false);
            var attack = new AiTacticOption(type, stack.Id, fort.Id, ex, ey);
            // Only Normal attacks pass through Made, which can drop the option (it returns null
            // and the fort is skipped) or replace it; Bezerk and Roam keep the plain option.
            if (kind == AttackEvalKind.Normal)
            {
                AiTacticOption? made = Made(session, turn, stack, attack, side.Passed);
                if (made is null) continue;
                attack = made;
            }
            // Each pairing from WithPreparations is passed on, so one fort can yield several
            // options.
            foreach ((AiTacticOption option, double value) in WithPreparations(session, turn, stack, attack, AiTacticScore.AttackCity(turn.Weights, facts), side))
                yield return (option, value);
        }
    }

    public static AiTacticTurn? Begin(GameSession session, string playerId, AiTacticMemo memo, AiForces? forces = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        MapState map = session.Map;
        GameBook book = session.Book;
        // Returns null when there is no book, the player is unknown, or no weights exist for the
        // player's attitude.
        if (book is null || !map.Players.TryGetValue(playerId, out MapPlayer? player)
            || !book.AiWeights.TryGetValue(player.Attitude, out var weights)) return null;

        // Only the player's own forts shape the influence grid, each with a radius from
        // FortRadius; a missing size counts as 0.
        IEnumerable<(int X, int Y, int Radius)> forts = Forts(map).Where(f => Same(f.Owner, playerId))
            .Select(f => { (int x, int y) = Entrance(f); return (x, y, AiTacticScore.FortRadius(f.Kind == SiteKind.Capital, f.Size ?? 0)); });
        // Forces come from the argument, then ForcesOf, then a fresh AiSpells computation, taking
        // the first that is not null.
        return new AiTacticTurn(playerId, weights, AiTacticScore.InfluenceGrid(map.Size, forts), map.Turn, memo)
        {
            Forces = forces ?? session.ForcesOf(playerId) ?? AiSpells.Forces(session, playerId),
            Rng = new CountingRng(session.Rng),
            Purse = TacticPurse(session, player),
            MainEnemy = MainEnemy(session),
            WinTargets = WinTargets(session, playerId)
        };
    }

    // Цели из условий победы сценария — с дня, зависящего от сложности
    public static IReadOnlySet<string> WinTargets(GameSession session, string playerId)
    {
        ArgumentNullException.ThrowIfNull(session);
        GameState state = session.State;
        GameBook book = session.Book;
        // An empty set is returned with no book, no scenario events, or before the day
        // WinTargetsDay gives for the game's difficulty.
        if (book is null || state.Events.Events.Count == 0 || session.Map.Turn < AiTacticScore.WinTargetsDay((Difficulty)state.Info.Difficulty)) return new HashSet<string>();
        return ScenarioObjectives.AiTargets(session.Map, state.Events, state.EventProgress, new EventRules(book.Economy.Races, book.Diplomacy), playerId);
    }

    /// <summary>
    /// Forces are recomputed through AiSpells directly, not through ForcesOf as in Begin.
    /// </summary>
    public static void StackDestroyed(GameSession session, AiTacticTurn turn)
    { ArgumentNullException.ThrowIfNull(turn); turn.Forces = AiSpells.Forces(session, turn.Player); }

    // Главный враг: игрок с наибольшей долей крепостей и объектов своей земли,
    // если доля не меньше порога
    public static string MainEnemy(GameSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        MapState map = session.Map;
        var races = session.Book.Economy.Races;
        List<MapSite> forts = Forts(map).ToList();
        // Holds the terrain of the cell under each "CR" object that lies on the map, so one entry
        // counts once for each player whose race land matches it.
        List<int> objectLands = [.. map.Objects.Values.Where(o => o.Kind.Equals("CR", StringComparison.OrdinalIgnoreCase) && map.Contains(o.X, o.Y)).Select(o => map.At(o.X, o.Y).Terrain)];
        int total = forts.Count + objectLands.Count;
        // With no forts and no such objects there is no share to compare, so there is no main
        // enemy.
        if (total == 0) return "";

        string best = "";
        double bestShare = 0;
        // Players are visited by id ignoring case, and only a strictly larger share replaces the
        // best, so a tie goes to the earlier id.
        foreach (MapPlayer player in map.Players.Values.OrderBy(p => p.Id, StringComparer.OrdinalIgnoreCase))
        {
            // A player with an unknown race passes -1 to TerrainOfRace.
            int land = Economy.TerrainOfRace(races.TryGetValue(player.RaceId, out RaceInfo? race) ? race.RaceType : -1);
            // Example: 2 forts plus 1 matching object out of 4 forts and 6 objects gives 3 / 10 =
            // 0.3.
            double share = (double)(forts.Count(f => Same(f.Owner, player.Id)) + objectLands.Count(t => t == land)) / total;
            if (share > bestShare)
            {
                bestShare = share;
                best = player.Id;
            }
        }
        // The best share must still reach MainEnemyShare, otherwise the result is empty.
        return bestShare >= MainEnemyShare ? best : "";
    }

    // Доля казны, которую ИИ тратит на тактику
    public static Bank TacticPurse(GameSession session, MapPlayer player)
    {
        ArgumentNullException.ThrowIfNull(session); ArgumentNullException.ThrowIfNull(player);
        // Neutral owners get no purse, whatever their attitude.
        if (NeutralOwner(session, player.Id)) return Bank.Zero;
        // An attitude without a configured share also gives Bank.Zero.
        return session.Book.AiTacticPurseShare.TryGetValue(player.Attitude, out int share) ? Treasury.Share(player.Bank, share) : Bank.Zero;
    }

    // Крепости и караваны
    public static IEnumerable<MapSite> Forts(MapState map) => map.Sites.Where(f => f.Kind is SiteKind.Capital or SiteKind.Village);

    /// <summary>
    /// The footprint size is 5 for a capital and 4 for a village, and AnchorCell reduces it to one
    /// cell.
    /// </summary>
    public static (int X, int Y) Entrance(MapSite fort)
        => AiTacticScore.AnchorCell(fort.X, fort.Y, fort.Kind == SiteKind.Capital ? 5 : 4);

    public static (int X, int Y) Position(MapState map, MapStack stack)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(stack);
        // If Inside names no capital or village, the stack's own coordinates are used.
        if (stack.Inside.Length > 0
            && Forts(map).FirstOrDefault(f => Same(f.Id, stack.Inside)) is { } inside)
            return Entrance(inside);
        return (stack.X, stack.Y);
    }

    // Есть мёртвый или раненый ниже порога — стек остаётся в крепости
    public static bool InjuredInside(GameSession session, MapStack stack)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(stack);
        MapState map = session.Map;
        // The per-attitude threshold from the book applies, with DefaultStayMinHp when the owner
        // or the entry is missing.
        int minimum = map.Players.TryGetValue(stack.Owner, out MapPlayer? owner)
            && session.Book.AiStayMinHp.TryGetValue(owner.Attitude, out int value) ? value : DefaultStayMinHp;
        // Unit ids not found in the map are skipped and cannot trigger a stay.
        foreach (string id in stack.UnitIds)
        {
            if (!map.Units.TryGetValue(id, out MapUnit? unit)) continue;
            // A unit at 0 or less Hp means staying at once, before any ratio is computed.
            if (unit.Hp <= 0) return true;
            int max = session.HpMax(unit);
            // Health is scaled to Percent with integer division: Hp 30 of max 120 gives a
            // quarter of Percent, rounded down. Units with no positive max are skipped.
            if (max > 0 && unit.Hp * Percent / max < minimum) return true;
        }
        return false;
    }

    // Каждый боец и стек в целом не ниже порога лечения
    public static bool HealthyForHeal(GameSession session, MapStack stack)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(stack);
        MapState map = session.Map;
        // The threshold comes from AiHealMinHp per attitude, falling back to DefaultHealMinHp.
        int minimum = map.Players.TryGetValue(stack.Owner, out MapPlayer? owner)
            && session.Book.AiHealMinHp.TryGetValue(owner.Attitude, out int value) ? value : DefaultHealMinHp;
        int hp = 0;
        int max = 0;
        foreach (string id in stack.UnitIds)
        {
            if (!map.Units.TryGetValue(id, out MapUnit? unit)) continue;
            // Negative Hp is clamped to 0 so it cannot pull the stack total below the real sum.
            int current = Math.Max(unit.Hp, 0);
            int unitMax = session.HpMax(unit);
            if (unitMax <= 0) continue;
            // A single unit below the threshold fails the whole stack. Example with threshold 60:
            // 50 of 100 gives 50, so the result is false.
            if (current * Percent / unitMax < minimum) return false;
            hp += current;
            max += unitMax;
        }
        // With no unit counted (max 0) the stack passes; otherwise total Hp scaled to Percent must
        // reach the threshold.
        return max <= 0 || hp * Percent / max >= minimum;
    }

    // Наибольшая доля потерянного здоровья; одинокий раненый в первом ряду — почти 1
    public static double Damage(GameSession session, MapStack stack)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(stack);
        double result = 0; for (int i = 0; i < stack.UnitIds.Count; i++)
        {
            if (!session.Map.Units.TryGetValue(stack.UnitIds[i], out MapUnit? unit)) continue;
            // Example: Hp 30 of 120 gives 1 - 0.25 = 0.75; a unit with no positive max adds 0.
            int max = session.HpMax(unit); double value = max <= 0 ? 0 : 1.0 - unit.Hp / (double)max;
            // A unit that has lost more than half its health and stands alone in the front row is
            // raised to 0.99.
            if (value > 0.5 && AloneInFront(stack, i)) value = 0.99;
            if (value > result) result = value;
        }
        return result;
    }

    // Боец стоит в первом ряду, и других в первом ряду нет
    private static bool AloneInFront(MapStack stack, int unitIndex)
    {
        // Slots maps each cell to a unit index; own stays -1 when no cell holds this unit, and -1
        // is then looked up in FrontCells like any cell.
        int own = -1; for (int i = 0; i < stack.Slots.Count; i++) if (stack.Slots[i] == unitIndex) { own = i; break; }
        if (Array.IndexOf(FrontCells, own) < 0) return false;
        // Every other front cell must lie past the end of Slots or hold a negative entry.
        return FrontCells.Where(c => c != own).All(c => c >= stack.Slots.Count || stack.Slots[c] < 0);
    }

    // Вид стека по расе владельца и категории лидера
    public static AiStackKind KindOf(GameSession session, MapStack stack)
    {
        var book = session.Book; var map = session.Map;
        // The stack is barred when its owner is unknown, the owner's race is unknown, or the race
        // is not playable.
        bool barred = !(map.Players.TryGetValue(stack.Owner, out MapPlayer? holder) && book.Economy.Races.TryGetValue(holder.RaceId, out RaceInfo? race) && race.Playable);
        string type = map.Units.TryGetValue(stack.LeaderId, out MapUnit? leader) ? leader.TypeId : "";
        // Only Noble, Summon and Illusion categories get their own leader kind; all others become
        // Other.
        var leaderKind = book.CategoryOf(type) switch
        {
            UnitCategory.Noble => AiLeaderKind.Noble,
            UnitCategory.Summon => AiLeaderKind.Summon,
            UnitCategory.Illusion => AiLeaderKind.Illusion,
            _ => AiLeaderKind.Other,
        };
        // The last argument tells whether the leader's leader category equals RodLeaderCategory.
        return AiTacticLists.Classify(barred, leaderKind, book.LeaderCategoryOf(type) == RodLeaderCategory);
    }

    // Приказ стека: при Order==1 — приказ ИИ
    public static (StackOrder order, string target) OrderOf(MapStack stack)
    {
        ArgumentNullException.ThrowIfNull(stack);
        // The AI order fields are read only when the stack's Order is Normal; any other order uses
        // the player fields.
        return stack.Order == (int)StackOrder.Normal ? ((StackOrder)stack.AiOrder, stack.AiOrderTarget)
            : ((StackOrder)stack.Order, stack.OrderTarget);
    }

    // Доступные стеку виды действий
    public static IReadOnlyList<AiActionType> Types(GameSession session, MapStack stack)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(stack);
        MapState map = session.Map;
        // A stack whose Inside names no capital or village gets a null fort, so the riot and
        // injured flags stay false.
        MapSite? fort = stack.Inside.Length > 0 ? Forts(map).FirstOrDefault(f => Same(f.Id, stack.Inside)) : null;
        // The owner counts as a prisoner when its CapturedBy is set.
        bool prisoner = map.Players.TryGetValue(stack.Owner, out MapPlayer? owner) && owner.CapturedBy.Length > 0;
        // The flags are: inside a rioting village, owner captured, injured while in a fort,
        // water-only, leader alive, inside any site, and a Steal order.
        var flags = new AiStackFlags(fort is { Kind: SiteKind.Village, RiotTurn: > 0 }, prisoner, fort is not null && InjuredInside(session, stack),
            session.WaterOnly(stack), stack.LeaderAlive, stack.Inside.Length > 0, OrderOf(stack).order == StackOrder.Steal);
        return AiTacticLists.Build(KindOf(session, stack), flags);
    }
}
