using D2.Data.Map;
using D2.Data.Play;
using D2.Rules.Battle;
using D2.Rules.Map;
using D2.Rules.Units;

namespace D2.Data.Ui.Windows;

/// <summary>
/// Порядок прокачек героев и окно выбора навыка.
/// </summary>
public static class UpgradeLeaderQueue
{
    /// <summary>Предел лидерства героя.</summary>
    public const int MaxLeadership = 6;

    /// <summary>
    /// Очередь прокачек игрока: каждый отряд повторяется столько раз, сколько у
    /// героя отложено повышений. Годится отряд хозяина с живым героем той же
    /// расы, что игрок; юниты категории 1 в список не попадают.
    /// </summary>
    public static IReadOnlyList<string> For(GameSession session, string playerId)
    {
        ArgumentNullException.ThrowIfNull(session);
        var book = session.RequireBook();
        var map = session.Map;
        if (!map.Players.TryGetValue(playerId, out var player)) return Array.Empty<string>();
        var queue = new List<string>();
        foreach (var stack in map.Stacks.Values)
        {
            // A stack is skipped unless it has pending upgrades, belongs to the player, has its
            // leader on the map, the leader is not category 1, and the leader's race matches the
            // player's.
            if (stack.UpgradeCount <= 0
                || !stack.Owner.Equals(playerId, StringComparison.OrdinalIgnoreCase)
                || !map.Units.TryGetValue(stack.LeaderId, out var unit)
                || book.CategoryOf(unit.TypeId) == UnitCategory.Noble
                || !book.RaceOf(unit.TypeId).Equals(player.RaceId, StringComparison.OrdinalIgnoreCase)) continue;
            // Example: two pending upgrades put the stack id in the queue twice. The order follows
            // the map's stack enumeration.
            for (var i = 0; i < stack.UpgradeCount; i++) queue.Add(stack.Id);
        }

        return queue;
    }

    /// <summary>
    /// Окно прокачки. Нет, если у отряда нет живого героя.
    /// </summary>
    public static UiOpen? Window(WindowContext context, string stackId, SkillTexts texts)
    {
        ArgumentNullException.ThrowIfNull(context);
        var map = context.Map;
        // Null when the stack is missing, its leader is dead, or the leader unit is absent from
        // the map.
        return map.Stacks.TryGetValue(stackId, out var stack) && stack.LeaderAlive && map.Units.ContainsKey(stack.LeaderId)
            ? new UiOpen(UpgradeLeaderLogic.Screen, new UpgradeLeaderLogic(context, stackId, texts))
            : null;
    }

    /// <summary>
    /// Навыки, которые показывают герою: без тех, что дают уже имеющуюся у него
    /// способность; без повышения лидерства на его пределе; не больше одного
    /// навыка лидерства; без навыка местности, если герой уже ходит по равнине,
    /// лесу и воде.
    /// </summary>
    public static IReadOnlyList<LeaderUpgrade> Offer(GameSession session, string stackId)
    {
        ArgumentNullException.ThrowIfNull(session);
        var all = session.SkillOffer(stackId);
        // An empty offer, or a stack not on the map, is returned unfiltered.
        if (all.Count == 0 || !session.Map.Stacks.TryGetValue(stackId, out var stack)) return all;
        var modifiers = session.RequireBook().Rules.Modifiers ?? new Dictionary<string, Rules.Units.Modifier>();
        var abilities = session.LeaderAbilitiesOf(stack);
        // Leadership is clamped to 1..6. At 6, skills with a positive Leadership element are
        // dropped.
        var half = Math.Clamp(session.Leadership(stack), 1, MaxLeadership) >= MaxLeadership;
        var options = session.MoveOptionsOf(stack);
        var allTerrain = options != null && options.PlainsBonus && options.ForestBonus && options.WaterBonus;
        var hasMove = false;
        var shown = new List<LeaderUpgrade>();
        foreach (var u in all)
        {
            var elements = modifiers.TryGetValue(u.ModifId, out var m) ? m.Elements : Array.Empty<Rules.Units.ModifierElement>();
            if (elements.Any(e => e.Type == Rules.Units.ModifierElementType.LeaderAbility && e.Ability is { } a && abilities.Contains(a)))
                continue;
            // move means any Leadership element. Only the first such skill that passes every
            // filter is kept.
            var move = elements.Any(e => e.Type == Rules.Units.ModifierElementType.Leadership);
            if (half && elements.Any(e => e.Type == Rules.Units.ModifierElementType.Leadership && e.Number > 0)) continue;
            if (move && hasMove) continue;
            // With options null, no terrain skill is dropped.
            if (allTerrain && elements.Any(e => e.Type == Rules.Units.ModifierElementType.MoveAbility)) continue;
            // hasMove is set only after all filters pass, so a skipped leadership skill does not
            // hide a later one.
            hasMove |= move;
            shown.Add(u);
        }

        return shown;
    }
}
