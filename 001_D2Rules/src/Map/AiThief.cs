using D2.Rules.Rng;

namespace D2.Rules.Map;

/// <summary>
/// The facts about a target that the thief's decision turns on. The call site
/// reduces what it just found to these; all of it is computable without a single
/// API type.
/// </summary>
public sealed record AiThiefTarget
{
    /// <summary>
    /// Only the assist path reads this; the shuffled choice ignores it.
    /// </summary>
    public ThiefTargetKind Kind { get; init; }
    /// <summary>A duel against the target is allowed at all.</summary>
    public bool DuelAllowed { get; init; }
    /// <summary>True when there is a group at the site.</summary>
    public bool HasGroup { get; init; }
    /// <summary>Group size — poisoning wants at least three.</summary>
    public int UnitCount { get; init; }
    /// <summary>Items at the site — what a steal picks from.</summary>
    public int ItemCount { get; init; }
    /// <summary>The bribe can be paid in full.</summary>
    public bool BribeAffordable { get; init; }
    /// <summary>The city, or some unit in the group, owns a spell that could be taken.</summary>
    public bool SpellToSteal { get; init; }
    /// <summary>A merchant steal would actually produce something here.</summary>
    public bool MerchantStocked { get; init; }
    /// <summary>Misfit is worth doing against this target.</summary>
    public bool MisfitUseful { get; init; }
    /// <summary>That duel is favourable.</summary>
    public bool DuelWeakLeader { get; init; }
    /// <summary>The fortification has no owner at all.</summary>
    public bool OwnerNeutral { get; init; }
}

/// <summary>
/// One decision: the action, and for StealItem the index into the target's items.
/// -1 everywhere else.
/// </summary>
public readonly record struct AiThiefChoice(ThiefAction Action, int ItemIndex = -1)
{
    public void Deconstruct(out ThiefAction Action, out int ItemIndex)
    {
        Action = this.Action;
        ItemIndex = this.ItemIndex;
    }
}

/// <summary>
/// Picks the action a thief takes against a target, from the actions that are
/// available to it.
/// </summary>
public static class AiThief
{
    /// <summary>
    /// The group size Poison needs.
    /// </summary>
    public const int PoisonUnits = 3;

    /// <summary>
    /// Chooses an action, or null when none is taken.
    /// <para>
    ///   assist: handled by <see cref="ChooseAssist"/>, keyed off the target's kind.
    ///   otherwise: Riot the City whenever offered; else the available actions
    ///           are shuffled and the first whose precondition holds is taken.
    ///           Reaching Steal Mage in the shuffled list ends the search with
    ///           no action.
    /// </para>
    /// </summary>
    public static AiThiefChoice? Choose(bool assist, bool diplomat,
        IReadOnlyList<ThiefAction> available, AiThiefTarget target, IRng rng)
    {
        ArgumentNullException.ThrowIfNull(available);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(rng);

        // Returning here, and at Riot the City below, happens before any draw, so the rng is not
        // advanced.
        if (available.Count == 0)
            return null;

        if (assist)
        {
            ThiefAction? assistAction = ChooseAssist(diplomat, available, target);
            // A null assist result is final; the assist path never falls back to the shuffled
            // choice.
            return assistAction is not { } a ? null : new AiThiefChoice(a);
        }

        // Riot the City takes precedence whenever it is offered.
        if (available.Contains(ThiefAction.RiotCity))
            return new AiThiefChoice(ThiefAction.RiotCity);

        // Copied so that shuffling never reorders the caller's list.
        var actions = available.ToList();
        // Shuffle; Steal Mage ends the whole list; everything else is gated on
        // what the site actually has.
        for (int i = 1; i < actions.Count; i++)
        {
            int j = rng.Next(i);
            (actions[i], actions[j]) = (actions[j], actions[i]);
        }

        foreach (ThiefAction action in actions)
        {
            // Steal Mage ends the search even when a later action would pass, so the shuffled
            // order decides whether any action is taken at all.
            if (action == ThiefAction.StealMage)
                return null;
            if (!Passes(action, target))
                continue;
            // Passes has already required ItemCount > 0, so the item index is drawn from a
            // non-empty range.
            return action == ThiefAction.StealItem
                ? new AiThiefChoice(action, rng.Next(target.ItemCount))
                : new AiThiefChoice(action);
        }
        return null;
    }

    /// <summary>True when an action's own precondition holds for this target.</summary>
    public static bool Passes(ThiefAction action, AiThiefTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Actions not listed here, such as Misfit, Assassinate and Riot the City, always pass.
        return action switch
        {
            ThiefAction.Bribe => target.BribeAffordable,
            ThiefAction.StealItem => target.ItemCount > 0,
            ThiefAction.StealSpell => target.SpellToSteal,
            ThiefAction.Duel => target.DuelAllowed,
            ThiefAction.StealMerchant => target.MerchantStocked,
            ThiefAction.PoisonStack => target.HasGroup && target.UnitCount >= PoisonUnits,
            _ => true,
        };
    }

    // The assist choice is keyed off the target's kind: a group gets Misfit,
    // Duel, Poison or Assassinate; a fortification gets Misfit or Poison; any
    // other target gets nothing.
    private static ThiefAction? ChooseAssist(bool diplomat,
        IReadOnlyList<ThiefAction> available, AiThiefTarget target)
    {
        bool has(ThiefAction a) => available.Contains(a);
        // A duel needs all three: offered, allowed, and favourable.
        bool duel = has(ThiefAction.Duel) && target.DuelAllowed && target.DuelWeakLeader;

        switch (target.Kind)
        {
            case ThiefTargetKind.Stack:
            {
                if (diplomat)
                {
                    // Misfit before Duel and before assassinate entirely.
                    if (has(ThiefAction.Misfit) && target.MisfitUseful)
                        return ThiefAction.Misfit;
                    if (duel)
                        return ThiefAction.Duel;
                    if (has(ThiefAction.PoisonStack) && target.HasGroup &&
                        target.UnitCount >= PoisonUnits)
                        return ThiefAction.PoisonStack;
                    if (has(ThiefAction.Assassinate))
                        return ThiefAction.Assassinate;
                }
                else if (duel)
                    return ThiefAction.Duel;

                // Reached by a non-diplomat without a favourable duel, or by a diplomat with no
                // Assassinate on offer. Unlike the diplomat branch above, this does not check the
                // group size.
                if (has(ThiefAction.PoisonStack))
                    return ThiefAction.PoisonStack;
                return null;
            }
            case ThiefTargetKind.Fortification:
            {
                // Misfit outranks poison unless the fortification has no owner.
                if (!target.OwnerNeutral && has(ThiefAction.Misfit) && target.MisfitUseful)
                    return ThiefAction.Misfit;
                if (has(ThiefAction.PoisonCity))
                    return ThiefAction.PoisonCity;
                return null;
            }
            default:
                // A Leader target gets no assist action.
                return null;
        }
    }
}
