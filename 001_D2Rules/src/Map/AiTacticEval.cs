/*
 * Scores and admission tests for the AI's map tactics, each a pure function of the caller's facts
 * and an AiWeights table. Score methods start from a weight, often through AiTacticScore.Generic,
 * and adjust it for distance, captured state and daily status codes. They return the shared
 * Impossible sentinel when a tactic must not be chosen, so callers can compare every score on one
 * scale. Admits and step methods are boolean or enum decisions. AssistMoveTarget and RodPlan
 * choose cells or candidates, and PathRescore re-checks a score once pathfinding has run.
 */
namespace D2.Rules.Map;

using D2.Rules.Battle;

public static class AiTacticEval
{
    public const double Near = 7;
    private const double DistanceWeight = 3;
    /// <summary>
    /// Used both as a multiplier (scores drop to a tenth when the site is captured by another side)
    /// and, in SecureCityStep, as a damage threshold.
    /// </summary>
    private const double Captured = 0.1;
    private const double Progress = 1.25;
    private const double Impossible = -2000666.666;
    public const double RetreatStrength = 0.8;
    public const double ChangeOrderScore = 1000;
    public const double EnterCityRoamBase = 250;
    public const int StackIdType = 35;

    /// <summary>
    /// True only when self is outside, at least Near (7) cells from home, and some stack is
    /// injured, closer than 7 to home and has strength of at least 0.8. An empty sequence gives
    /// false.
    /// </summary>
    public static bool RetreatBuilt(
        bool inside,
        int homeDistance,
        IEnumerable<(bool Injured, int HomeDistance, double Strength)> stacks)
    {
        ArgumentNullException.ThrowIfNull(stacks);
        return !inside && homeDistance >= Near
               && stacks.Any(s => s.Injured && s.HomeDistance < Near && s.Strength >= RetreatStrength);
    }

    /// <summary>
    /// The range is halved with integer division, so a guardRange of 9 admits candidates at
    /// distance 4 or less.
    /// </summary>
    public static bool GuardAdmits(AiGuardCandidate c, bool selfWaterOnly, int guardRange)
    {
        ArgumentNullException.ThrowIfNull(c);
        return c.EffectiveOrder != StackOrder.Stand
               && c.Distance <= guardRange / 2
               && !c.SameSubrace
               && !c.Inside
               && (!selfWaterOnly || c.OnWater)
               && !c.Invisible
               && !c.Allied
               && !c.SameLeaderCategory;
    }

    public static bool OwnFortAdmits(bool sameSide, bool riot, bool capitalOfCapturedOwner)
        => sameSide && !riot && !capitalOfCapturedOwner;

    public static double DefendCityScore(bool selfIsVisitor) => selfIsVisitor ? 225 : 150;

    /// <summary>
    /// Visitors always stay. Otherwise the stack moves until it is adjacent, then kicks out an
    /// occupant or enters an empty fort.
    /// </summary>
    public static AiFortStep FortStep(bool selfIsVisitor, bool adjacent, bool occupied)
        => selfIsVisitor
            ? AiFortStep.Stay
            : !adjacent
                ? AiFortStep.Move
                : occupied
                    ? AiFortStep.KickOut
                    : AiFortStep.Enter;

    /// <summary>
    /// Picks the reachable AssistRing cell nearest to self by Chebyshev distance, keeping the first
    /// in ring order on ties. Example: target (10,10), self (10,5): ring cell (10,8) has distance
    /// 3, and the later diagonal (8,8) also has 3 but is not strictly smaller, so the result is
    /// (10,8,false).
    /// </summary>
    public static (int X, int Y, bool Attack)? AssistMoveTarget(
        int tx, int ty, int sx, int sy, Func<int, int, bool> reachable)
    {
        ArgumentNullException.ThrowIfNull(reachable);
        var best = (X: tx, Y: ty);
        var bestD = 999;
        foreach (var (rx, ry) in AssistRing)
        {
            var px = tx + rx;
            var py = ty + ry;
            if (!reachable(px, py))
            {
                continue;
            }

            var d = Cheb(px - sx, py - sy);
            if (d < bestD)
            {
                bestD = d;
                best = (px, py);
            }
        }

        // Self already stands on the best cell, so no move is needed.
        if (best.X == sx && best.Y == sy)
        {
            return null;
        }

        // If no ring cell was reachable, best is still the target: return null when self is within
        // 2, otherwise step onto the target as an attack.
        return best.X != tx || best.Y != ty
            ? (best.X, best.Y, false)
            : Cheb(tx - sx, ty - sy) <= 2
                ? null
                : (tx, ty, true);
    }

    public static bool GiveItemsBuilt(StackOrder effectiveOrder, int itemCount, bool hasTarget)
        => effectiveOrder == StackOrder.Assist && itemCount >= 1 && hasTarget;

    public static bool EnterCityRoamAdmits(
        bool ownerCaptured,
        bool waterOnly,
        bool summonOrIllusionLeader,
        bool riot,
        bool sameSubrace,
        bool occupied,
        bool capitalOfCapturedOwner,
        bool inside = false)
        => !ownerCaptured && !inside && !waterOnly && !summonOrIllusionLeader && !riot
           && sameSubrace && !occupied && !capitalOfCapturedOwner;

    /// <summary>
    /// Closer cities score higher; for example, distance 30 gives 220.
    /// </summary>
    public static double EnterCityRoam(double distance) => EnterCityRoamBase - distance;

    public static bool MoveToStackAdmits(
        bool hasTarget, bool canAttack, bool selfWaterOnly, bool onWater, double strength, bool allied)
        => hasTarget && canAttack
           && (!selfWaterOnly || onWater)
           && strength >= 0.7
           && !allied;

    public static bool DefendEnemyAdmits(
        bool isSelf, bool inside, int distance, int radius,
        bool selfWaterOnly, bool onWater, bool invisible, bool canAttack, bool allied)
        => !isSelf && !inside && distance <= radius
           && (!selfWaterOnly || onWater)
           && !invisible
           && canAttack
           && !allied;

    /// <summary>
    /// Evaluated in order: holding inside, walking until adjacent, then the subrace check. Only a
    /// summon leader can evict from a foreign-subrace city, and only when it is empty with no
    /// garrison. In its own subrace, an occupant with less than 0.1 damage is waited out, while a
    /// more damaged one is evicted.
    /// </summary>
    public static AiSecureStep SecureCityStep(
        bool selfInside, bool adjacent, bool ownSubrace, bool occupied,
        bool summonLeader, int garrisonCount, double occupantDamage)
        => selfInside
            ? AiSecureStep.Hold
            : !adjacent
                ? AiSecureStep.WalkIn
                : !ownSubrace
                    ? summonLeader && !occupied && garrisonCount == 0
                        ? AiSecureStep.Evict
                        : AiSecureStep.Release
                    : !occupied
                        ? AiSecureStep.Enter
                        : occupantDamage < Captured
                            ? AiSecureStep.Wait
                            : AiSecureStep.Evict;

    /// <summary>
    /// Example: Bags 100, influence 10, distance 10 gives 110, then 110-30=80, then 60, then 15
    /// with a rod leader. At distance 3 the result is 210 with no distance penalty. The floor of 5
    /// applies before the captured multiplier, so a captured bag can score 0.5.
    /// </summary>
    public static double TakeBag(
        AiWeights w, int influence, double distance, bool rodLeader, bool capturedByOther)
    {
        ArgumentNullException.ThrowIfNull(w);
        double s = w.Bags + influence;
        if (distance < Near)
        {
            s += w.Bags;
        }
        else
        {
            s -= DistanceWeight * distance;
            s *= 0.75;
            if (rodLeader)
            {
                s *= 0.25;
            }
        }

        s = Math.Max(s, 5);
        return capturedByOther ? s * Captured : s;
    }

    public static bool TakeBagRoamAdmits(int distance) => distance <= 3;

    public static double VisitRuin(
        AiWeights w, double strength, int influence, double distance, bool capturedByOther, int statusYesterday)
    {
        ArgumentNullException.ThrowIfNull(w);
        // Stacks weaker than 0.7 never visit ruins; otherwise the score is scaled by strength.
        if (strength < 0.7)
        {
            return Impossible;
        }

        var s = AiTacticScore.Generic(w.Ruins, influence, distance) * strength;
        return Tail(s, capturedByOther, statusYesterday);
    }

    public static double VisitMage(
        AiWeights w,
        int influence,
        double distance,
        bool capturedByOther,
        int statusToday,
        int statusYesterday,
        bool canBuy,
        bool spellCountOffAverage)
    {
        ArgumentNullException.ThrowIfNull(w);
        // Impossible unless the spell count is off average, buying is possible, and today's status
        // is not 1 or 3.
        if (!spellCountOffAverage || statusToday is 1 or 3 || !canBuy)
        {
            return Impossible;
        }

        return Tail(AiTacticScore.Generic(w.Towers, influence, distance), capturedByOther, statusYesterday);
    }

    public static double VisitMerchant(
        AiWeights w,
        int influence,
        double distance,
        bool siteFlag88,
        bool canBuy,
        int sellable,
        int statusToday,
        int statusYesterday)
    {
        ArgumentNullException.ThrowIfNull(w);
        if (siteFlag88 || !canBuy)
        {
            return Impossible;
        }

        var s = AiTacticScore.Generic(w.Merchant, influence, distance);
        // Subtracting -1 adds one, so the multiplier is 1 + 0.1 per sellable item; 5 sellable
        // items give ×1.5. The captured multiplier is never applied here.
        s *= (sellable * Captured) - -1;
        return statusToday is 1 or 3 or 4
            ? Impossible
            : Tail(s, false, statusYesterday);
    }

    public static double VisitTrainer(
        AiWeights w,
        int influence,
        double distance,
        bool capturedByOther,
        bool suggestedLevel10,
        int statusToday)
    {
        ArgumentNullException.ThrowIfNull(w);
        // The captured reduction is applied before doubling, so both adjustments combine as ×0.2.
        var s = AiTacticScore.Generic(w.Trainer, influence, distance);
        if (capturedByOther)
        {
            s *= Captured;
        }

        if (suggestedLevel10)
        {
            s += s;
        }

        return statusToday == 3 ? Impossible : s;
    }

    public static double VisitTemple(
        AiWeights w, double damage, double distance, bool canHeal, bool code6, int statusToday)
    {
        ArgumentNullException.ThrowIfNull(w);
        if (!canHeal)
        {
            return Impossible;
        }

        // Damage above 0.9 doubles the weight; otherwise the weight is scaled by damage. Example:
        // Heal 100, damage 0.5, distance 10 gives 50-20=30, or 33 with code6.
        double s = w.Heal;
        s = damage > 0.9 ? s + s : s * damage;
        s -= distance + distance;
        if (code6)
        {
            s *= 1.1;
        }

        return statusToday == 3 ? Impossible : s;
    }

    /// <summary>
    /// Eight offsets two cells from the target, orthogonal ones first. This order decides ties in
    /// AssistMoveTarget.
    /// </summary>
    public static readonly IReadOnlyList<(int Dx, int Dy)> AssistRing =
    [
        (0, -2), (0, 2), (-2, 0), (2, 0),
        (-2, -2), (2, 2), (2, -2), (-2, 2),
    ];

    /// <summary>
    /// Returns the largest missing-HP fraction among the units, or 0 for an empty sequence. A self
    /// unit that has lost more than half its HP is raised to 0.99, which exceeds the 0.9 doubling
    /// threshold in VisitTemple.
    /// </summary>
    public static double DamageRatio(
        IEnumerable<(int HitPoints, int HitPointsMax, bool IsSelf)> units)
    {
        ArgumentNullException.ThrowIfNull(units);
        var damage = 0.0;
        foreach (var (hp, hpMax, isSelf) in units)
        {
            var d = 1.0 - ((double)hp / hpMax);
            if (isSelf && d > 0.5)
            {
                d = 0.99;
            }

            if (damage < d)
            {
                damage = d;
            }
        }

        return damage;
    }

    /// <summary>
    /// Example: HireUnits 50, occupied, 2 free slots, distance 5 gives 25, then ×3=75, minus 15
    /// gives 60. The canHire check only decides whether this result is replaced by Impossible.
    /// </summary>
    public static double HireUnit(
        AiWeights w,
        bool occupied,
        int free,
        double distance,
        bool canHire,
        bool capturedByOther)
    {
        ArgumentNullException.ThrowIfNull(w);
        double s = w.HireUnits;
        if (occupied)
        {
            s *= 0.5;
        }

        s *= free + 1;
        s -= DistanceWeight * distance;
        if (!canHire)
        {
            return Impossible;
        }

        return capturedByOther ? s * Captured : s;
    }

    public static double HireMercs(
        AiWeights w,
        int influence,
        double distance,
        int free,
        bool capturedByOther,
        bool suggestedLevel10,
        int statusToday)
    {
        ArgumentNullException.ThrowIfNull(w);
        double s = w.HireMercs;
        s += influence;
        // Sites farther than 20 are never chosen for mercenaries.
        if (distance > 20)
        {
            return Impossible;
        }

        s -= DistanceWeight * distance;
        // The score scales with free slots, so zero free slots gives zero before later
        // adjustments.
        s *= free;
        if (capturedByOther)
        {
            s *= Captured;
        }

        if (suggestedLevel10)
        {
            if (free != 0)
            {
                return Impossible;
            }

            s += s;
        }

        return statusToday is 2 or 3 ? Impossible : s;
    }

    /// <summary>
    /// Returns null when no slot is free and hireGap is below 1, meaning no stay score applies.
    /// Example: HireUnits 40, free 0, hireGap 10 gives 5+40=45, and 90 when nothing is not ready.
    /// </summary>
    public static double? StayInside(
        AiWeights w, int free, double hireGap, int notReady, bool leaderAlive)
    {
        ArgumentNullException.ThrowIfNull(w);
        double s = w.HireUnits;
        if (free == 0)
        {
            if (hireGap < 1)
            {
                return null;
            }

            s = (hireGap * 0.5) + s;
        }
        else
        {
            s *= free + 1;
        }

        // Doubled when every unit is ready, or when the only not-ready unit comes with a dead
        // leader; otherwise reduced by 1.
        return notReady == 0 || (notReady == 1 && !leaderAlive) ? s + s : s - 1;
    }

    public static double HealRevive(AiWeights w, AiHealFacts f)
    {
        ArgumentNullException.ThrowIfNull(w);
        ArgumentNullException.ThrowIfNull(f);
        if (!f.SameSubrace || f.StatusToday == 4)
        {
            return Impossible;
        }

        double s = w.Heal;
        if (f.OccupiedByOther)
        {
            s *= 0.9;
        }

        if (!f.Healthy)
        {
            s += s;
        }

        // The distance penalty is subtracted before the HasDead and LeaderAlive doublings, so
        // those doublings also multiply the penalty.
        s -= f.Distance + f.Distance;
        if (f.HasDead)
        {
            s += s;
        }

        if (!f.LeaderAlive)
        {
            s += s;
        }

        return f.CapturedByOther ? s * Captured : s;
    }

    /// <summary>
    /// Example: StacksR 100, distance 2 gives 100-6=94, plus 6×80=574, then doubled to 1148 because
    /// the distance is below 4.
    /// </summary>
    public static double SummonAttack(AiWeights w, bool targetNeutral, bool targetHuman, bool allied, int distance)
    {
        ArgumentNullException.ThrowIfNull(w);
        if (allied)
        {
            return Impossible;
        }

        double s = targetNeutral ? w.StacksN : (targetHuman ? w.StacksP : w.StacksR);
        if (targetNeutral)
        {
            s *= 0.5;
        }

        s -= DistanceWeight * distance;
        if (distance < 8)
        {
            s += (8 - distance) * 80;
        }

        if (distance < 4)
        {
            s += s;
        }

        return s;
    }

    /// <summary>
    /// Only targets closer than 8 are scored: (8-d)×80, plus 1 for a neutral target. Distance 5
    /// gives 240 or 241.
    /// </summary>
    public static double SummonNeutral(bool targetNeutral, int distance)
        => distance < 8 ? (targetNeutral ? 1 : 0) + ((8 - distance) * 80) : Impossible;

    public static double NobleCity(
        AiWeights w,
        bool allied,
        bool ownerNeutral,
        bool hasSpyRiotSteal,
        int influence,
        double distance,
        int statusToday,
        int statusYesterday)
    {
        ArgumentNullException.ThrowIfNull(w);
        if (allied || ownerNeutral || !hasSpyRiotSteal)
        {
            return Impossible;
        }

        return NobleTail(AiTacticScore.Generic(w.NeutralCities, influence, distance), statusToday, statusYesterday);
    }

    public static double NobleStack(AiWeights w, AiNobleStackFacts f)
    {
        ArgumentNullException.ThrowIfNull(w);
        ArgumentNullException.ThrowIfNull(f);
        if (f.Invisible || f.Inside || f.Neutral || (f.SummonLeader && !f.IsMoveTarget) || f.Allied)
        {
            return Impossible;
        }

        // The weight is chosen and scaled by 1.5 before the spy, riot and steal check, but an
        // inadmissible target still ends as Impossible.
        double s = f.Human ? w.StacksP : w.StacksR;
        s *= 1.5;
        if (!f.HasSpyRiotSteal || f.OnlyDuelWithRod)
        {
            return Impossible;
        }

        s += f.Influence;
        s -= DistanceWeight * f.Distance;
        return NobleTail(s, f.StatusToday, f.StatusYesterday);
    }

    public static double NobleMerchantGive(AiWeights w, int influence, double distance,
        int statusToday, int statusYesterday)
    {
        ArgumentNullException.ThrowIfNull(w);
        return NobleTail(AiTacticScore.Generic(w.NeutralStacks, influence, distance), statusToday, statusYesterday);
    }

    public static double NobleMerchantTrade(AiWeights w, bool hasActions, int influence, double distance,
        int statusToday, int statusYesterday)
    {
        ArgumentNullException.ThrowIfNull(w);
        if (!hasActions)
        {
            return Impossible;
        }

        return NobleTail(AiTacticScore.Generic(w.NeutralCities, influence, distance), statusToday, statusYesterday);
    }

    public static double AttackRod(
        AiWeights w, bool ownRod, bool allied, int influence, double distance, bool capturedByOther,
        int statusToday)
    {
        ArgumentNullException.ThrowIfNull(w);
        if (ownRod || allied)
        {
            return Impossible;
        }

        // A zero AttackRod weight disables the tactic outright rather than yielding a Generic
        // score built from influence and distance alone.
        if (w.AttackRod == 0)
        {
            return Impossible;
        }

        var s = AiTacticScore.Generic(w.AttackRod, influence, distance);
        if (capturedByOther)
        {
            s *= Captured;
        }

        return statusToday == 3 ? Impossible : s;
    }

    /// <summary>
    /// Returns an empty list when the owner is captured. Crystals are indexed in enumeration order.
    /// A crystal with foreign rods yields attack candidates only while the leader lives and never
    /// yields a plant candidate. Other crystals with a cell yield one plant candidate with an empty
    /// id.
    /// </summary>
    public static IReadOnlyList<AiRodCandidate> RodPlan(
        bool ownerCaptured, bool leaderAlive, IEnumerable<AiCrystal> crystals)
    {
        ArgumentNullException.ThrowIfNull(crystals);
        var list = new List<AiRodCandidate>();
        if (ownerCaptured)
        {
            return list;
        }

        var idx = -1;
        foreach (var cr in crystals)
        {
            idx++;
            if (cr.ForeignRods.Count > 0)
            {
                if (leaderAlive)
                {
                    // AddRange enumerates the Select immediately, so every candidate records the
                    // current idx.
                    list.AddRange(cr.ForeignRods.Select(rod => new AiRodCandidate(AiActionType.AttackRod, rod, idx)));
                }

                continue;
            }

            if (cr.Cell is null)
            {
                continue;
            }

            list.Add(new AiRodCandidate(AiActionType.PlantRod, "", idx));
            // A plant site within one cell ends the scan, so later crystals get no candidates.
            if (cr.CellDistance <= 1)
            {
                break;
            }
        }

        return list;
    }

    /// <summary>
    /// A water-only leader can never target land. Otherwise the score survives only if a route is
    /// known or a path was found.
    /// </summary>
    public static double PathRescore(
        double score, bool waterOnlyLeader, bool targetOnWater, bool routeKnown, bool pathFound)
        => waterOnlyLeader && !targetOnWater
            ? Impossible
            : (routeKnown || pathFound) ? score : Impossible;

    /// <summary>
    /// Reports the blocker's id only when pathfinding failed and the blocker's id type is a stack
    /// (35); otherwise it returns an empty string.
    /// </summary>
    public static string BlockingStack(bool pathFound, int blockerIdType, string blockerId)
    {
        ArgumentNullException.ThrowIfNull(blockerId);
        return !pathFound && blockerIdType == StackIdType ? blockerId : "";
    }

    public static int DefendPartyRadius(int paRange) => paRange / 2;

    /// <summary>
    /// Shared ending for visit scores: a tenth when captured by another side, then ×1.25 when
    /// yesterday's status was 5.
    /// </summary>
    private static double Tail(double s, bool captured, int statusYesterday)
    {
        if (captured)
        {
            s *= Captured;
        }

        return statusYesterday == 5 ? s * Progress : s;
    }

    /// <summary>
    /// Noble variant: today's status 1, 3 or 4 forbids the action, and yesterday's status 5 gives
    /// only ×1.1.
    /// </summary>
    private static double NobleTail(double s, int statusToday, int statusYesterday)
    {
        if (statusToday is 1 or 3 or 4)
        {
            return Impossible;
        }

        return statusYesterday == 5 ? s * 1.1 : s;
    }

    /// <summary>
    /// Chebyshev distance, so a diagonal step counts as one cell.
    /// </summary>
    private static int Cheb(int dx, int dy) => Math.Max(Math.Abs(dx), Math.Abs(dy));
}
