namespace D2.Rules.Battle;

/// <summary>The AI's retreat decision.</summary>
public static class AiRetreat
{
    // the retreat decision threshold: under this relative strength the stack can go.
    public const double WeakThreshold = 0.3;

    /// <summary>
    /// The AI step's retreat rule: decide the round's retreat once, latch the side's choice,
    /// then act on it. <c>null</c> means fight.
    /// </summary>
    public static AiDecision? Check(AiContext ctx, BattleUnit unit, double rel)
    {
        var state = ctx.State;
        // No retreat is considered before round 1.
        if (state.Round < 1) return null;
        if (Status(state, unit) == RetreatStatus.NoRetreat)
        {
            // The latch is set whether or not cover was chosen, so the test runs once while it
            // stays set. The cover test needs strength strictly below the threshold, while
            // LeaderRetreats also accepts equal.
            if (!state.RetreatDecided && !unit.Attacker)
            {
                // defenders decide once: a weak defence facing a standing attacker covers a retreat.
                if (rel < WeakThreshold && state.AttackerSide.Movement == 0 && CanRetreat(state, unit, false, false))
                    state.DefendersRetreat = RetreatStatus.Cover;
                state.RetreatDecided = true;
            }
            // a side that may retreat and has no offence retreats outright.
            if (Status(state, unit) == RetreatStatus.NoRetreat
                && CanRetreat(state, unit, ignoreRace: true, ignoreHuman: true)
                && !AiTargets.GroupOffence(state, unit))
                SetStatus(state, unit, RetreatStatus.Full);
        }
        return Status(state, unit) switch
        {
            RetreatStatus.Full => AiDecision.Retreat,
            RetreatStatus.Cover => Cover(state, unit),
            _ => null
        };
    }

    /// <summary>A weak leader retreats out of the battle when it is the attacker or the
    /// attacking stack is not moving; this does not latch the side.</summary>
    public static bool LeaderRetreats(BattleState state, BattleUnit unit, double rel) =>
        unit.Type.IsLeader && rel <= WeakThreshold
        && CanRetreat(state, unit, ignoreRace: false, ignoreHuman: false)
        && !LessThanTwoAlive(state, unit, countRetreated: true)
        && (unit.Attacker || state.AttackerSide.Movement == 0);

    /// <summary>
    /// May this unit retreat at all: a known stack side, from round 1, allowed by the state,
    /// enemies on the field, not the human side and of a playable race unless ignored, a leader
    /// that is neither special nor summoned, a normal or roaming order or an attack on another
    /// stack, and an attacker not assisting.
    /// </summary>
    public static bool CanRetreat(BattleState state, BattleUnit unit, bool ignoreRace, bool ignoreHuman)
    {
        var side = state.SideOf(unit);
        if (!side.Known || !side.IsStack || state.Round < 1 || !state.CanRetreat(unit)) return false;
        if (!state.Enemies(unit).Any(u => u.OnField)) return false; // safeguard
        // && binds tighter than ||: refused for the human side unless ignored, or for a
        // non-playable race unless ignored.
        if (!ignoreHuman && side.IsHuman || !ignoreRace && !side.PlayableRace) return false;
        var leader = state.Allies(unit).FirstOrDefault(u => u.Type.IsLeader);
        // A side with no leader, a category-1 leader or a summoned leader cannot retreat.
        if (leader == null || leader.Type.Category == UnitCategory.Noble
            || UnitCategory.IsSummonImpl(leader.Type.Category)) return false;
        // For an attacker this is the defending group and for a defender the attacking one. An
        // attack-stack order allows retreat only when its target is some other group, compared
        // case-insensitively.
        var ownDefender = unit.Attacker ? state.DefenderGroup : state.AttackerGroup;
        return (side.Order is StackOrder.Normal or StackOrder.Roam
               || side.Order == StackOrder.AttackStack && !string.Equals(side.OrderTarget, ownDefender, StringComparison.OrdinalIgnoreCase))
        // attackers assisting another group never retreat
               && (!unit.Attacker || side.AiOrder != StackOrder.Assist);
    }

    /// <summary>
    /// Fewer than two living allies, the retreated ones counted only when asked.
    /// </summary>
    public static bool LessThanTwoAlive(BattleState state, BattleUnit unit, bool countRetreated) =>
        state.Allies(unit).Count(u => u.Alive && (countRetreated || !u.Retreated)) < 2;

    /// <summary>
    /// The AI's rule once the round's retreat is declared as a covered one.
    /// </summary>
    private static AiDecision Cover(BattleState state, BattleUnit unit)
    {
        // Odd-slot units and leaders retreat, as does any unit once an even-slot ally defends or
        // fewer than two fight; otherwise it defends.
        if (unit.Slot % 2 == 1 || unit.Type.IsLeader) return AiDecision.Retreat;
        // The unit itself is excluded, so its own defending does not send it away.
        if (state.Allies(unit).Any(u => !ReferenceEquals(u, unit) && u.Slot % 2 == 0 && u.Alive && u.Defending))
            return AiDecision.Retreat;
        // Retreated allies are not counted here, unlike in LeaderRetreats.
        return LessThanTwoAlive(state, unit, countRetreated: false) ? AiDecision.Retreat : AiDecision.Defend;
    }

    private static RetreatStatus Status(BattleState state, BattleUnit unit) =>
        unit.Attacker ? state.AttackersRetreat : state.DefendersRetreat;

    private static void SetStatus(BattleState state, BattleUnit unit, RetreatStatus status)
    {
        if (unit.Attacker) state.AttackersRetreat = status; else state.DefendersRetreat = status;
    }
}
