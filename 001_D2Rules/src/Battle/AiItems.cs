using D2.Rules.Magic;

namespace D2.Rules.Battle;

/// <summary>
/// ИИ предметов боя: лидер стороны под управлением ИИ при невыгодном отношении сил применяет предмет
/// из слота с наибольшей ценностью и выбирает ему цель.
/// </summary>
public static class AiItems
{
    /// <summary>Ценность предмета для ИИ.</summary>
    public static int Value(Item item) => item.Category switch
    {
        ItemCategory.Talisman => 4,
        ItemCategory.Orb => 3,
        ItemCategory.PotionRevive => 2,
        ItemCategory.PotionHeal => 1,
        _ => 0,
    };

    /// <summary>
    /// Предмет применяется при отношении сил не более 0.7.
    /// </summary>
    public const double UseThreshold = 0.7;

    /// <summary>Выбор предмета и цели: сначала слот с большей ценностью, затем другой.</summary>
    public static AiDecision? Choose(AiContext ctx, BattleUnit unit, double rel)
    {
        var items = unit.BattleItems;
        // Only AI-controlled leaders holding items use them, and only when the force ratio is 0.7
        // or lower.
        if (!unit.Type.IsLeader || rel > UseThreshold || items.Count == 0
            || ctx.State.SideOf(unit).IsHuman)
            return null;
        // При равной ценности остаётся первый слот.
        var bestSlot = items.Count > 1 && Value(items[0]) < Value(items[1]) ? 1 : 0;
        // bestSlot is 0 or 1, so 1 - bestSlot is the other slot. With a single item, slot 1 is
        // skipped by the count check below.
        foreach (var slot in new[] { bestSlot, 1 - bestSlot })
        {
            // Categories with value 0 are never used.
            if (slot >= items.Count || Value(items[slot]) <= 0) continue;
            if (items[slot].IsDestroyedAfterBattle(unit.AppliedItems.Contains(slot))) continue;
            var unitTarget = Target(ctx, unit, items[slot]);
            // The first slot that finds a target wins. If no target is found, the other slot is
            // tried.
            if (unitTarget is not null) return new AiDecision(AiAction.UseItem, unitTarget, slot);
        }
        return null;
    }

    private static BattleUnit? Target(AiContext ctx, BattleUnit unit, Item item)
    {
        // An item without an attack id is handled as a potion.
        if (item.AttackId.Length == 0) return PotionTarget(ctx, unit, item);
        // With no rules, or an attack id missing from them, the slot gets no target.
        if (ctx.State.Rules?.Attacks.GetValueOrDefault(item.AttackId) is not { } attack) return null;
        // Summons only target even slots, and heals only units at half HP or less.
        var targets = BattleTargets.Possible(ctx.State, unit, attack)
            .Where(t => attack.Class switch
            {
                AttackClass.Summon => t.Slot % 2 == 0,
                AttackClass.Heal => HalfOrLess(t),
                _ => true,
            })
            .ToList();
        return targets.Count == 0 ? null : AiTargets.FindItemTarget(ctx, unit, attack, targets);
    }

    /// <summary>Цель зелья среди союзников по порядку слотов.</summary>
    private static BattleUnit? PotionTarget(AiContext ctx, BattleUnit unit, Item item)
    {
        var allies = ctx.State.Allies(unit).OrderBy(u => u.Slot);
        return item.Category switch
        {
            ItemCategory.PotionHeal => AiTargets.FindHeal(ctx, allies.Where(u => u.OnField && u.Hp < u.HpMax && HalfOrLess(u)).ToList()),
            ItemCategory.PotionRevive => AiRareTargets.Revive(allies.Where(u => !u.Alive && !u.Retreated && u.Slot % 2 == 1).ToList()),
            _ => null,
        };
    }

    /// <summary>
    /// The cast to double avoids integer division. For example, 50 of 100 gives 0.5 and qualifies,
    /// while 51 of 100 does not.
    /// </summary>
    private static bool HalfOrLess(BattleUnit u) => (double)u.Hp / u.HpMax <= 0.5;
}
