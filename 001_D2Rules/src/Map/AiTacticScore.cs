using System.Numerics;
using D2.Rules.Battle;

namespace D2.Rules.Map;

/// <summary>
/// AI map-order scoring (EntityLogic.cpp): the per-action base scores, the influence heat map
/// forts contribute, the generic/strength scorers, and the ordered-target picks.
/// </summary>
public static class AiTacticScore
{
    // EntityLogic.cpp — GetInfluencePoints's influence grid dimensions.
    public const int GridSide = 144;

    // ServerGame.h — CAPITAL_CITY_INFLUENCE_RANGE.
    public const int CapitalRadius = 13;

    // EntityLogic.cpp — HIGH_INFLUENCE_POINTS.
    public const int GridCap = 255;

    private const double DistanceWeight = 3.0;
    private const double GoldCrystalFactor = 1.25;
    private const double CapturedFactor = 0.1;
    private const double HalfFactor = 0.5;
    private const double StrengthHalf = 0.5;
    private const double NearNeutral = 3.0;
    private const double NearOther = 7.0;
    private const double WeakPenalty = 10.0;
    private const double NeutralMinStrength = 0.7;
    private const double HumanMinStrength = 0.5;
    private const double RaceMinStrength = 0.7;
    private const double OtherMinStrength = 0.6;
    private const double WeakFactor = 0.01;
    private const double SureStrength = 0.9;
    private const double SureDistance = 10.0;
    private const double SureFactor = 1.3;
    private const double CrowdFactor = 0.75;
    private const double InSetBonus = 100.0;
    private const double PartyBonus = -0.0001;
    private const double EnemyFactor = 1.5;
    private const double MoveTargetFactor = 1.4;
    private const double PlanFactor = 1.15;
    private const double CityStrongFactor = 1.5;
    private const double SummonReach = 5.0;
    private const double SummonFactor = 0.16;

    // The score of an action that is not possible (AI_NOT_POSSIBLE_SCORE).
    private const double NotPossibleScore = -2.000666666e+06;

    public const double RetreatStrength = 0.8;
    public const int DefaultPriority = 3;
    public const int TargetSetPerKind = 3;

    /// <summary>
    /// Each entry holds the fraction part of a square root in 128ths. The low 7 bits of the index
    /// are a mantissa m/128 in [1, 2), and bit 7 doubles it for odd exponents, so entry =
    /// floor((sqrt((1 + m/128) * 1 or 2) - 1) * 128). Entry 72 is floor(0.25 * 128) = 32.
    /// </summary>
    private static readonly int[] SqrtTable = Enumerable.Range(0, 256)
        .Select(i => (int)Math.Floor((Math.Sqrt((1.0 + (i & 127) / 128.0) * (i >= 128 ? 2 : 1)) - 1.0) * 128.0))
        .ToArray();

    /// <summary>The far corner cell of a square footprint of <paramref name="size"/> cells.</summary>
    public static (int X, int Y) AnchorCell(int x, int y, int size) => (x + size - 1, y + size - 1);

    /// <summary>The influence radius of a fort: the capital's fixed range, or the capital's range
    /// widened by the city's size.</summary>
    public static int FortRadius(bool capital, int citySize) =>
        capital ? CapitalRadius : CapitalRadius + citySize;

    /// <summary>D2::SimpleSqrt — <c>(int)sqrtf((float)n)</c> via the memory-speed table.</summary>
    public static int FastSqrt(int n)
    {
        // Log2 of zero is zero, and a negative value cast to uint has a huge exponent, so both are
        // answered here before the table lookup.
        if (n <= 0)
        {
            return 0;
        }

        // The exponent picks the shift that brings n's top 8 bits into place. Both shifts below
        // stay non-negative because the branch follows n >= 128.
        int exp = BitOperations.Log2((uint)n);
        int index = (n >= (1 << 7) ? n >> (exp - 7) : n << (7 - exp)) & 0x7F;
        // Addition binds before the shift, so this is (128 + entry) << (exp / 2), then the 128ths
        // are dropped. For n = 100: exp 6, index 72, (160 << 3) >> 7 = 10. For n = 200: exp 7,
        // index 200, entry 98, (226 << 3) >> 7 = 14.
        return ((1 << 7) + SqrtTable[index | ((exp & 1) << 7)] << (exp >> 1)) >> 7;
    }

    /// <summary>D2::SimpleSqrtFixed — <c>sqrtf((float)n)</c> in 128ths.</summary>
    public static float FastSqrtF(int n)
    {
        if (n <= 0)
        {
            return 0f;
        }

        int exp = BitOperations.Log2((uint)n);
        int index = (n >= (1 << 7) ? n >> (exp - 7) : n << (7 - exp)) & 0x7F;
        // Same as FastSqrt without the final truncation. n = 200 gives 1808 / 128 = 14.125.
        return ((1 << 7) + SqrtTable[index | ((exp & 1) << 7)] << (exp >> 1)) / (float)(1 << 7);
    }

    /// <summary>EntityLogic.cpp — EntityLogic::GetInfluencePoints's core (the static AI_InfluenceGrid
    /// being built): every fort spreads <c>Influence - sqrt</c> heat over the cells within its
    /// field (added per cell, capped at <see cref="GridCap"/>).</summary>
    /// <returns>The 144x144 heat grid (<c>grid[y * 144 + x]</c>).</returns>
    public static byte[] InfluenceGrid(int mapSize, IEnumerable<(int X, int Y, int Influence)> forts)
    {
        ArgumentNullException.ThrowIfNull(forts);

        var grid = new byte[GridSide * GridSide];
        foreach (var (x, y, influence) in forts)
        {
            // The bounds are exclusive, so each axis covers x - influence up to x + influence - 1.
            // mapSize must not exceed GridSide, or the index runs past the grid.
            for (int suby = Math.Max(y - influence, 0); suby < Math.Min(y + influence, mapSize); suby++)
            {
                for (int subx = Math.Max(x - influence, 0); subx < Math.Min(x + influence, mapSize); subx++)
                {
                    int dx = x - subx;
                    int dy = y - suby;
                    // A cell 3 across and 4 down from a fort of influence 10 gets 10 - 5 = 5.
                    // Cells farther than the influence add 0, never a negative amount.
                    int val = Math.Max(0, influence - FastSqrt(dx * dx + dy * dy));
                    // Heat from several forts adds up. The Min runs before the byte cast, so a sum
                    // over 255 stays at 255 instead of wrapping.
                    grid[suby * GridSide + subx] = (byte)Math.Min(GridCap, grid[suby * GridSide + subx] + val);
                }
            }
        }

        return grid;
    }

    /// <summary>EntityLogic.cpp — AI_InfluenceGrid[x, y] * 4.</summary>
    public static int Influence(byte[] grid, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(grid);
        // The result lies in 0..1020. x and y must lie inside the 144-wide grid.
        return grid[y * GridSide + x] * 4;
    }

    /// <summary>EntityLogic.cpp — EntityLogic::GetScore3 (the generic scorer).</summary>
    public static double Generic(int weight, int influence, double distance) =>
        weight + influence - DistanceWeight * distance;

    /// <summary>EntityLogic.cpp tail — CapturedByOther x0.1, heat-state 4 x0.5, 5 x1.25.</summary>
    public static double Tail(double score, bool capturedByOther, int status)
    {
        if (capturedByOther)
        {
            score *= CapturedFactor;
        }

        // status holds one value, so the x0.5 and x1.25 arms never both apply.
        if (status == 4)
        {
            score *= HalfFactor;
        }

        if (status == 5) // gold crystal
        {
            score *= GoldCrystalFactor;
        }

        return score;
    }

    /// <summary>EntityLogic.cpp — the PlantRod score: GetScore3 on the rod weight, gold crystals
    /// x1.25, the shared tail.</summary>
    public static double PlantRod(
        AiWeights w,
        int influence,
        double distance,
        bool goldCrystal,
        bool capturedByOther,
        int status)
    {
        ArgumentNullException.ThrowIfNull(w);

        double score = Generic(w.PlantRod, influence, distance);
        // With status 5 as well, this and the tail stack to x1.5625.
        if (goldCrystal)
        {
            score *= GoldCrystalFactor;
        }

        return Tail(score, capturedByOther, status);
    }

    /// <summary>EntityLogic.cpp — <c>Entity::GetStrength</c>: the defender's speed against the
    /// attacker's, halved and capped at 1; no chance to damage means 0.</summary>
    /// <param name="attackerSpeed">B2AttackerInfo::GetStackSpeed.</param>
    /// <param name="defenderSpeed">B2DefenderInfo::GetStackSpeed.</param>
    /// <param name="speedBonus">The target's self-strength.</param>
    /// <param name="canDamage">Entity::CanDamageEntity.</param>
    public static double Strength(double attackerSpeed, double defenderSpeed, double speedBonus, bool canDamage)
    {
        if (!canDamage)
        {
            return 0.0;
        }

        // A speed of at least half the defender's adds the bonus. A slower one uses the larger of
        // its own speed and the bonus.
        double percentage = attackerSpeed >= defenderSpeed * 0.5
            ? attackerSpeed + speedBonus
            : attackerSpeed < speedBonus ? speedBonus : attackerSpeed;
        // Attacker 10, defender 8 and bonus 2 give 8 / 12 * 0.5 = 0.333. A zero divisor gives
        // infinity, which the cap turns into 1.
        double strength = defenderSpeed / percentage * StrengthHalf;
        return strength >= 1.0 ? 1.0 : strength;
    }

    /// <summary>EntityLogic.cpp — <c>EntityLogic::GetStrength(Attacker)</c>: <c>speed /
    /// attacker * 0.5</c>, capped at 1.</summary>
    /// <param name="attackerSpeed">The attacking stack's felt speed.</param>
    public static double CityStrength(double speed, double attackerSpeed)
    {
        // A zero attackerSpeed with a positive speed gives infinity, which is capped to 1.
        double strength = speed / attackerSpeed * StrengthHalf;
        return strength >= 1.0 ? 1.0 : strength;
    }

    /// <summary>EntityLogic.cpp — EntityLogic::GetScore2 (the attack-a-stack scorer).</summary>
    public static double AttackStack(AiWeights w, AttackStackFacts f)
    {
        ArgumentNullException.ThrowIfNull(w);
        ArgumentNullException.ThrowIfNull(f);

        if (f.Status == 3)
        {
            return NotPossibleScore;
        }

        int weight = f.TargetNeutral ? w.StacksN : f.TargetFlag88 ? w.StacksP : w.StacksR;
        double score = Generic(weight, f.Influence, f.Distance);
        if (f.Distance < (f.TargetNeutral ? NearNeutral : NearOther))
        {
            score *= 2.0;
        }

        // The sentinel is compared exactly, so it must reach here unscaled.
        if (f.Adjust == NotPossibleScore)
        {
            return NotPossibleScore;
        }

        score *= f.Adjust;

        double strength = f.Strength;
        // Against non-neutrals weakness is subtracted, not multiplied. Strength 0.4 costs 10 * 0.6
        // = 6 points.
        score = f.TargetNeutral ? score * strength : score - WeakPenalty * (1.0 - strength);

        score = Threshold(score, strength, f.Kind, f.AttackerNeutral, f.TargetFlag88, f.TargetRaceNeutral);
        if (!f.TargetNeutral || score == NotPossibleScore)
        {
            return score;
        }

        if (f.NeutralNear)
        {
            return strength > SureStrength && f.Distance < SureDistance
                ? score * SureFactor
                : score;
        }

        // Strength is exactly 1 only when the cap hit, so only a sure win is damped when several
        // neutrals are present.
        return strength == 1.0 && f.NeutralCount > 1 ? score * CrowdFactor : score;
    }

    /// <summary>
    /// EntityLogic.cpp — the tail of both attack-stack scorers given a pre-scaled score and the
    /// raw combat climate: the bezerk knock-out, the roaming ignorance, the party nudge, and the
    /// too-weak-to-bother x0.01 penalty. Party's <c>-0.0001</c> nudge is kept literally
    /// (<c>s - (-0.0001)</c>).
    /// </summary>
    public static double Threshold(
        double s,
        double p,
        AttackEvalKind kind,
        bool attackerNeutral,
        bool targetHuman,
        bool targetRaceNeutral)
    {
        return kind switch
        {
            AttackEvalKind.Bezerk => p == 0.0 ? NotPossibleScore : s,
            AttackEvalKind.Roam => p < NeutralMinStrength ? NotPossibleScore : s,
            AttackEvalKind.Party => s - PartyBonus,
            _ => attackerNeutral
                ? p < NeutralMinStrength ? NotPossibleScore : s
                : p < (targetHuman ? HumanMinStrength
                    : targetRaceNeutral ? RaceMinStrength
                    : OtherMinStrength)
                    ? s * WeakFactor
                    : s,
        };
    }

    /// <summary>EntityLogic.cpp — <c>EntityLogic::CanStackAttack</c>'s tail: the attacker's
    /// climate against the minimum strength for the target.</summary>
    public static bool ThresholdPassed(double p, bool attackerNeutral, bool targetHuman, bool targetRaceNeutral) =>
        p >= (attackerNeutral ? NeutralMinStrength
            : targetHuman ? HumanMinStrength
            : targetRaceNeutral ? RaceMinStrength
            : OtherMinStrength);

    /// <summary>The city flavour of <see cref="ThresholdPassed"/>: a human target needs the
    /// ordinary minimum, not the lower human one.</summary>
    public static bool CityThresholdPassed(double p, bool attackerRaceNeutral, bool targetHuman, bool targetRaceNeutral) =>
        p >= (attackerRaceNeutral ? NeutralMinStrength
            : targetHuman ? OtherMinStrength
            : targetRaceNeutral ? RaceMinStrength
            : OtherMinStrength);

    /// <summary>EntityLogic.cpp city flavour of the threshold (a race-neutral attacker or target
    /// needs 0.7, any other 0.6 — the human 0.5 never applies to a city).</summary>
    public static double CityThreshold(
        double s,
        double p,
        AttackEvalKind kind,
        bool attackerRaceNeutral,
        bool targetHuman,
        bool targetRaceNeutral)
    {
        return kind switch
        {
            AttackEvalKind.Bezerk => p == 0.0 ? NotPossibleScore : s,
            AttackEvalKind.Roam => p < NeutralMinStrength ? NotPossibleScore : s,
            _ => p < (attackerRaceNeutral ? NeutralMinStrength
                : targetHuman ? OtherMinStrength
                : targetRaceNeutral ? RaceMinStrength
                : OtherMinStrength)
                ? s * WeakFactor
                : s,
        };
    }

    /// <summary>EntityLogic.cpp <c>AttackCityType</c> — the city-attack modifiers on top of the
    /// base score: target ordering, garrison heat, capture suspicion, heat states.</summary>
    public static double AttackModifiers(double s, AttackModifierFacts f)
    {
        ArgumentNullException.ThrowIfNull(f);

        // Every factor skips the sentinel so that later equality checks still see it exactly.
        if (f.TargetOwnerIsTacticEnemy && s != NotPossibleScore)
        {
            s *= EnemyFactor;
        }

        if (f.InOperationTargets)
        {
            if (s != NotPossibleScore)
            {
                s *= f.IsMoveToTarget ? MoveTargetFactor : PlanFactor;
            }
        }
        else if (f.RecordKind1)
        {
            s = NotPossibleScore;
        }

        // Inside a hostile (non-neutral) garrison: x0.75.
        if (f.TargetInside && !f.TargetNeutral && s != NotPossibleScore)
        {
            s *= 0.75;
        }

        if (f.CapturedByOther && s != NotPossibleScore)
        {
            s *= 0.1;
        }

        if (f.StatusToday == 4 && s != NotPossibleScore)
        {
            s *= 0.5;
        }

        // Heat state 4 today and yesterday together give x0.25.
        if (f.StatusYesterday == 4 && s != NotPossibleScore)
        {
            s *= 0.5;
        }

        if (f.StatusYesterday == 5 && s != NotPossibleScore)
        {
            s *= 1.25;
        }

        return s;
    }

    /// <summary>EntityLogic.cpp AttackBag's guard test: a stack guards its bag while it defends
    /// its location with the bag there, or, under any order but these two, while its bag is in
    /// its box.</summary>
    public static bool GuardsBag(StackOrder effectiveOrder, bool bagInLocation, bool bagInBox)
    {
        bool defendsLocation = effectiveOrder == StackOrder.DefendLocation && bagInLocation;
        // && binds before ||, so the box test only applies under orders other than Roam and
        // DefendLocation.
        return defendsLocation || effectiveOrder is not (StackOrder.Roam or StackOrder.DefendLocation) && bagInBox;
    }

    /// <summary>EntityLogic.cpp AttackBag's box: the visibility box — 4 cells each way.</summary>
    public static (int MinX, int MaxX, int MinY, int MaxY) BagBox(int x, int y, int mapSize) =>
        (Math.Max(x - 4, 0), Math.Min(x + 5, mapSize), Math.Max(y - 4, 0), Math.Min(y + 5, mapSize));

    /// <summary>The influence over a city's footprint (144-wide grid).</summary>
    public static int MaxInfluence(byte[] grid, int x, int y, int sizeX, int sizeY)
    {
        ArgumentNullException.ThrowIfNull(grid);

        // A footprint of zero size reports 0. Every cell must lie inside the grid.
        int max = 0;
        for (int dy = y; dy < y + sizeY; dy++)
        {
            for (int dx = x; dx < x + sizeX; dx++)
            {
                max = Math.Max(max, Influence(grid, dx, dy));
            }
        }

        return max;
    }

    /// <summary>EntityLogic.cpp — <c>EntityLogic::GetCitiesScore</c> with its flag on: the target
    /// city's score as a stack-attack goal (Create_AttackScore's city arm).</summary>
    public static double AttackCity(AiWeights w, AttackCityFacts f)
    {
        ArgumentNullException.ThrowIfNull(w);
        ArgumentNullException.ThrowIfNull(f);

        if (!f.Hostile)
        {
            return NotPossibleScore;
        }

        double score = f.TargetHuman ? w.CitiesP : w.CitiesR;
        if (score == 0.0)
        {
            return NotPossibleScore;
        }

        // Weight 50 and heat 40 give 140. With no heat the weight stays single.
        if (f.MaxInfluence > 0)
        {
            score = score + score + f.MaxInfluence; // 2 x weight + heat
        }

        double distance = f.Distance;
        score -= DistanceWeight * distance;

        // An empty, ungarrisoned city closer than 10 doubles its score.
        if (!f.Occupied && f.GarrisonCount == 0 && distance < 10.0)
        {
            score *= 2.0;
        }

        double strength = f.Strength;
        // This returns before the threshold, so zero strength is impossible under every kind, not
        // only Bezerk.
        if (strength == 0.0) // CanDamage failed
        {
            return NotPossibleScore;
        }

        score *= strength;
        score = AiTacticScore.CityThreshold(score, strength, f.Kind, f.AttackerRaceNeutral, f.TargetHuman, f.TargetRaceNeutral);
        // A zero weight product after the threshold counts as impossible, the same as the
        // knock-out.
        if (score == NotPossibleScore || score == 0.0)
        {
            return NotPossibleScore;
        }

        if (f.CapturedByOther)
        {
            score *= CapturedFactor;
        }

        if (f.StatusToday == 4)
        {
            score *= 0.5;
        }

        // The strong-win bonus sits between the two heat-state halvings. Reordering these
        // multiplications changes nothing, but the early returns above must stay before them.
        if (strength > SureStrength)
        {
            score *= CityStrongFactor;
        }

        if (f.StatusYesterday == 4)
        {
            score *= 0.5;
        }

        // A summoning attacker only reaches 5 cells. Distance 2 gives 4 * 0.16 = 0.64 of the
        // score.
        return f.SummonAttacker
            ? distance <= SummonReach ? (6.0 - distance) * score * SummonFactor : NotPossibleScore
            : score;
    }

    /// <summary>EntityLogic.cpp constant scores: the city-defence plan 150 (225 when the city's
    /// tile is highly defensible), attacks, assist, holding a city, guarding and moving to a
    /// location 150, gold 500, retreat 2000. Null for the
    /// actions whose scoring is dynamic.</summary>
    public static double? Constant(AiActionType type, bool defendCityHigh = false)
    {
        return type switch
        {
            AiActionType.DefendCity => defendCityHigh ? 150 * 1.5 : 150,
            AiActionType.AttackStack
                or AiActionType.AttackCity
                or AiActionType.SecureCity
                or AiActionType.Guard
                or AiActionType.MoveToLocation
                or AiActionType.AssistMove => 150,
            AiActionType.GiveItems => 500,
            AiActionType.Retreat => 2000,
            _ => null,
        };
    }

    /// <summary>AI_Create_Order's editor priority tweak (EntityLogic.cpp): the priorities shift
    /// the unit's final score by 33, 66 or 100, AtTarget gates it on reaching its order
    /// target, and the others leave it alone. <paramref name="targetIsOrderTarget"/> is
    /// <c>AiAction::ForceTarget_1 == 1</c>.</summary>
    public static double EditorPriority(double s, int? priority, bool targetIsOrderTarget)
    {
        if (s == NotPossibleScore || priority is not { } p)
        {
            return s; // unscored, or no editor customisation
        }

        // DefaultPriority 3 falls to the last arm and leaves the score unchanged.
        return p switch
        {
            0 => targetIsOrderTarget ? s : NotPossibleScore,                    // AtTarget
            1 => s - 66,                                                        // High
            2 => s - 33,                                                        // Low
            4 => s + 33,                                                        // StayClose
            5 => s + 66,                                                        // special66
            6 => s + InSetBonus,                                                // MissionTarget
            _ => s,                                                             // None / Ineffective
        };
    }

    /// <summary>A target in the set scores 100 points over its plain score.</summary>
    public static double TargetSetBonus(double s, bool inSet) =>
        s != NotPossibleScore && inSet ? s + InSetBonus : s;

    // GameFlowInterface.cpp's win-countdown — the AI's centralised timer per difficulty.
    public static int WinTargetsDay(Difficulty difficulty) => difficulty switch
    {
        Difficulty.Easy => 60,
        Difficulty.Average => 50,
        Difficulty.Hard => 40,
        Difficulty.VeryHard => 30,
        _ => 0,
    };

    /// <summary>EntityLogic.cpp's target fill: walk the order (already sorted by score,
    /// descending) until three targets outside the existing set are found, or exhaust the order —
    /// <paramref name="inSet"/> is the per-type <c>IsSameTarget</c>.</summary>
    public static IReadOnlyList<T> PickThree<T>(
        this IEnumerable<T> ordered, Func<T, bool> inSet)
    {
        ArgumentNullException.ThrowIfNull(ordered);
        ArgumentNullException.ThrowIfNull(inSet);

        var picked = new List<T>();
        int fresh = 0;
        foreach (var candidate in ordered)
        {
            // Candidates already in the set are kept too, so the list can hold more than three
            // items. For example, in, fresh, in, fresh, fresh yields five. Enumeration stops at
            // the third fresh one, and fewer come back when the order runs out.
            picked.Add(candidate);
            if (!inSet(candidate) && ++fresh == TargetSetPerKind)
            {
                break;
            }
        }

        return picked;
    }

    /// <summary>The stack-target fill order (EntityLogic.cpp): every candidate takes a key and
    /// the three with the lowest keys take the targets.</summary>
    public static IReadOnlyList<T> NearestTargets<T>(
        IEnumerable<(T Target, double Key)> candidates) =>
        [.. (candidates ?? throw new ArgumentNullException(nameof(candidates)))
            .OrderBy(c => c.Key).Take(TargetSetPerKind).Select(c => c.Target)];

    /// <summary>The straight-line length of an offset.</summary>
    public static double SetDistance(int dx, int dy) => Math.Sqrt(dx * dx + dy * dy);

    /// <summary>EntityLogic.cpp — the 8 neighbours a rod can be planted on.</summary>
    public static readonly IReadOnlyList<(int X, int Y)> RodNeighbours =
    [
        (-1, -1), (0, -1), (1, -1),
        (-1, 0), (1, 0),
        (-1, 1), (0, 1), (1, 1),
    ];

    /// <summary>EntityLogic.cpp — the best free neighbour of a crystal: one that is not
    /// rod-adjacent, not the ally's on-land entity and not blocked, closest to the stack; null
    /// when none survives.</summary>
    public static (int X, int Y)? RodCell(
        int crystalX,
        int crystalY,
        int stackX,
        int stackY,
        Func<int, int, bool> rodNear,
        Func<int, int, bool> allyLand,
        Func<int, int, bool> blocked)
    {
        ArgumentNullException.ThrowIfNull(rodNear);
        ArgumentNullException.ThrowIfNull(allyLand);
        ArgumentNullException.ThrowIfNull(blocked);

        (int X, int Y)? best = null;
        // Any Chebyshev distance on the map is below this start value, so the first passing
        // neighbour always wins.
        int bestDistance = 9999;
        foreach (var (ox, oy) in RodNeighbours)
        {
            int x = crystalX + ox;
            int y = crystalY + oy;
            // For a crystal on the map edge, the callbacks receive coordinates of -1 or past the
            // edge.
            if (rodNear(x, y) || allyLand(x, y) || blocked(x, y))
            {
                continue;
            }

            // The distance is Chebyshev, so diagonal steps count as 1.
            int distance = Math.Max(Math.Abs(x - stackX), Math.Abs(y - stackY));
            if (distance < bestDistance) // strict: the first in order keeps the tie
            {
                best = (x, y);
                bestDistance = distance;
            }
        }

        return best;
    }
}
