/*
 * Prepares one AI-controlled stack for its turn by adjusting its fort storage, its units, its
 * potions and its equipment, and appends a line to the caller's report for each change. Prepare is
 * the entry point. Depending on the stack's kind and whether it stands in a site, it takes or
 * hands over storage items. It then rearranges units or pulls garrison units in and revives or
 * heals them. Last come potions and then equipment. Each step looks the stack up again in
 * session.Map, so it sees the changes made by the steps before it.
 */
using D2.Rules.Battle;
using D2.Rules.Magic;
using D2.Rules.Map;

namespace D2.Data.Play;

public sealed record AiForces(IReadOnlyList<string> Own, IReadOnlyList<string> Others);

/// <summary>Подготовка стека ИИ: склад, расстановка, зелья и снаряжение.</summary>
public static class AiStackItems
{
    /// <summary>Доля здоровья, ниже которой юниту дают лечебное зелье.</summary>
    public const double HealBelow = 0.75;

    /// <summary>
    /// Returns quietly for an unknown stack id and for summons. Potions runs before Equip, so
    /// healing and revive items are used on units before the leftover items are scored for the
    /// equipment slots.
    /// </summary>
    public static void Prepare(GameSession session, string stackId, List<string> report,
        AiTacticTurn? turn = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(report);
        if (!session.Map.Stacks.TryGetValue(stackId, out var stack)) return;
        var kind = AiTactics.KindOf(session, stack);
        if (kind == AiStackKind.Summon) return;

        // Inside holds the id of the site the stack stands in; an empty string means the stack is
        // out in the field.
        var inFort = stack.Inside.Length > 0;
        if ((kind is AiStackKind.Fighter) && inFort)
        {
            // The count is taken before the call so that a line is reported only when the stack
            // actually gained items.
            var before = stack.Items.Count;
            session.TakeFortItems(stackId);
            if (session.Map.Stacks[stackId].Items.Count > before) report.Add("склад " + stackId + " " + stack.Inside);
        }
        else if ((kind is AiStackKind.Neutral or AiStackKind.Rod) && inFort && stack.Items.Count > 0)
        {
            session.GiveFortItems(stackId);
            if (session.Map.Stacks[stackId].Items.Count == 0) report.Add("сдать склад " + stackId + " " + stack.Inside);
        }

        // Stacks of a neutral owner skip all unit handling, but they still drink potions and equip
        // items below.
        if (!AiTactics.NeutralOwner(session, stack.Owner))
        {
            // The true argument asks Arrange for the centred layout.
            if (!inFort) AiStackUnits.Arrange(session, stackId, true);
            else
            {
                AiStackUnits.TakeFromGarrison(session, stackId, report);
                // An owner missing from Players counts as not captured, so its units are still
                // revived and healed.
                var captured = session.Map.Players.TryGetValue(stack.Owner, out var owner) && owner.CapturedBy.Length > 0;
                if (!captured) AiStackUnits.CareInFort(session, stackId, report, turn);
            }
        }

        Potions(session, stackId, report);
        Equip(session, stackId, report);
    }

    /// <summary>Мёртвых воскресить, раненых ниже HealBelow подлечить зельями со склада стека</summary>
    public static void Potions(GameSession session, string stackId, List<string> report)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(report);
        if (!session.Map.Stacks.TryGetValue(stackId, out var stack) || stack.Items.Count == 0) return;
        // Iterates a copy of the unit ids, so changes made by drinking cannot disturb the loop.
        foreach (var id in stack.UnitIds.ToList())
        {
            if (!session.Map.Units.TryGetValue(id, out var unit)) continue;
            if (unit.Hp <= 0) Drink(session, stackId, id, ItemCategory.PotionRevive, report);
            // The unit is read again after a possible revive; a unit that is still dead gets no
            // healing potion.
            if (!session.Map.Units.TryGetValue(id, out unit) || unit.Hp <= 0) continue;
            // With HpMax 100 the threshold is 75: a unit at 60 drinks a healing potion, and a unit
            // at 80 does not.
            if (session.HpMax(unit) * HealBelow > unit.Hp)
                Drink(session, stackId, id, ItemCategory.PotionHeal, report);
        }
    }

    /// <summary>
    /// Uses the first matching item in the stack's storage and does nothing when there is none.
    /// Both success and refusal are reported.
    /// </summary>
    private static void Drink(GameSession session, string stackId, string unitId, ItemCategory category,
        List<string> report)
    {
        var item = First(session, session.Map.Stacks[stackId], category);
        if (item is null) return;
        var refusal = session.DrinkPotion(stackId, item, unitId);
        report.Add(refusal is null ? $"зелье {stackId} {item} → {unitId}" : $"зелье {stackId} {item} → {unitId} отказ: {refusal}");
    }

    /// <summary>
    /// The order of Items decides which potion is used; ids that ItemOf cannot resolve are skipped.
    /// </summary>
    private static string? First(GameSession session, MapStack stack, ItemCategory category)
        => stack.Items.FirstOrDefault(i => session.ItemOf(i) is { } item && item.Category == category);

    /// <summary>Подбор вещей со склада в слоты снаряжения по оценке Score</summary>
    public static void Equip(GameSession session, string stackId, List<string> report)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(report);
        if (!session.Map.Stacks.TryGetValue(stackId, out var stack) || stack.Items.Count == 0) return;
        var book = session.RequireBook();
        // Category of the item in slot 2, fed to Score for slot 3; it is null until slot 2 has
        // been processed.
        ItemCategory? previous = null;

        for (var slot = 0; slot < 7; slot++)
        {
            // The stack is re-read on every pass because unequipping or equipping in the previous
            // slot changed it.
            stack = session.Map.Stacks[stackId];
            var current = Equipment.Slots(stack)[slot];
            var best = current;
            var bestScore = Score(session, stack, current, slot, previous);

            // Надетое, которому в слоте не место, — на склад
            if (current.Length > 0 && bestScore == 0)
            {
                session.UnequipItem(stackId, slot);
                report.Add($"снять {stackId} слот {slot} {current}");
                stack = session.Map.Stacks[stackId];
            }

            // Leader state is read after any unequip, so Equipment.Check sees the current stack.
            var leaderAlive = session.Map.Units.TryGetValue(stack.LeaderId, out var leader) && leader.Hp > 0;
            var leaderAbilities = session.LeaderAbilitiesOf(stack);
            var leaderEffects = session.LeaderEffectsOf(stack);
            foreach (var item in stack.Items)
            {
                // Skips items already worn in any slot, so one item cannot fill two slots.
                if (stack.Equipment.Contains(item, StringComparer.OrdinalIgnoreCase)) continue;
                if (session.ItemOf(item) is not { } candidate) continue;
                if (Equipment.Check(candidate, slot, leaderAbilities, leaderAlive, book.Rules.Modifiers,
                    leaderEffects) != EquipRefusal.Ok) continue;
                var score = Score(session, stack, item, slot, previous);
                // The comparison is strict, so on a tie the current item or the earlier candidate
                // is kept.
                if (score > bestScore) (best, bestScore) = (item, score);
            }

            // Equips only a different, non-empty item; a refusal is reported but not retried.
            if (!Same(best, current) && best.Length > 0)
            {
                var refusal = session.EquipItem(stackId, best, slot);
                report.Add($"надеть {stackId} слот {slot} {best}{(refusal == EquipRefusal.Ok ? "" : " отказ: " + refusal)}");
            }

            // Левая рука подбирается по тому, что в правой
            if (slot == 2)
            {
                // Slot 2 is read after this pass's change, so previous reflects what was actually
                // equipped.
                var right = Equipment.Slots(session.Map.Stacks[stackId])[slot];
                // Setting slot to 3 lets the loop increment move on to slot 4.
                if (right.Length == 0) slot = 3; // правая пуста — левую пропускаем
                else previous = session.ItemOf(right)?.Category;
            }
        }
    }

    /// <summary>Оценка вещи для слота; 0 — не надевать, слоты кроме рук получают 1</summary>
    public static int Score(GameSession session, MapStack stack, string itemId, int slot, ItemCategory? previous)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(stack);
        // An empty or unknown item scores 0, so an empty slot loses to any candidate that scores
        // above 0.
        if (itemId.Length == 0 || session.ItemOf(itemId) is not { } item) return 0;
        // Any item passing Equipment.Check scores 1 outside slots 2 and 3. With the strict
        // comparison in Equip, it fills an empty slot but never displaces a worn item.
        if (slot is not (2 or 3)) return 1;
        // The gold value is cast to int and added to category bases so that the categories rank
        // first.
        int gold = (int)item.Value.Gold, heal = item.HealHitPoints;
        bool weakerThanLeader = item.Category is ItemCategory.Talisman or ItemCategory.Orb
                                && WeakerThanLeader(session, stack, item);
        // With an empty right hand, an orb worth 500 gold scores 40,500 and a healing potion that
        // heals 50 scores 20,050, so the orb wins. After a potion in the right hand, only potions
        // score above 0. After a talisman or orb, potions outrank orbs, and orbs outrank
        // talismans. Any other previous category scores 0.
        return previous switch
        {
            null => item.Category switch
            {
                ItemCategory.PotionHeal => heal + 20_000,
                ItemCategory.PotionRevive => 10_000,
                ItemCategory.Talisman => weakerThanLeader ? 0 : gold + 30_000,
                ItemCategory.Orb => weakerThanLeader ? 0 : gold + 40_000,
                _ => 0,
            },
            ItemCategory.PotionHeal or ItemCategory.PotionRevive => item.Category switch
            {
                ItemCategory.PotionHeal => heal + 40_000,
                ItemCategory.PotionRevive => 30_000,
                _ => 0,
            },
            ItemCategory.Talisman or ItemCategory.Orb => item.Category switch
            {
                ItemCategory.PotionHeal => heal + 40_000,
                ItemCategory.PotionRevive => 30_000,
                ItemCategory.Orb => weakerThanLeader ? 0 : gold + 20_000,
                ItemCategory.Talisman => weakerThanLeader ? 0 : gold + 10_000,
                _ => 0,
            },
            _ => 0,
        };
    }

    /// <summary>Атака лидера не слабее атаки оружия; урон атак по всем целям (Reach 1) берётся втрое</summary>
    public static bool WeakerThanLeader(GameSession session, MapStack stack, Item item)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(stack);
        ArgumentNullException.ThrowIfNull(item);
        var rules = session.RequireBook().Rules;
        // An item with no known attack, or with a non-damaging one, is never judged weaker, so
        // Score keeps it.
        if (!rules.Attacks.TryGetValue(item.AttackId, out var attack) || !AiTargets.IsDamaging(attack.Class))
            return false;
        // Without a leader record the item is also not judged weaker.
        if (!session.Map.Units.TryGetValue(stack.LeaderId, out var leader)) return false;

        // The leader is built as a battle unit from its own record, so the estimate reflects the
        // stack's current state.
        var equipped = MapBattle.Unit(leader, 0, rules, isAttacker: true);
        var best = AiTargets.DamageEstimate(equipped, rules.Constants, rules)
                   * (equipped.Attack.Reach == 1 ? 3 : 1);
        // With a leader estimate of 40 at reach 1 (120) against an item attack of 50 at another
        // reach (50), the result is true and the talisman or orb scores 0.
        var rival = attack.QtyDamage * (attack.Reach == 1 ? 3 : 1);
        return best >= rival;
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Unit arrangement for AI stacks: describing units for GroupArrange, laying out cells, moving
/// units from a garrison, and reviving and healing in a site.
/// </summary>
public static class AiStackUnits
{
    /// <summary>Рекомендуемый уровень сценария, с которого перенос из гарнизона ограничен</summary>
    public const int HighSuggestedLevel = 10;

    /// <summary>Описание юнита для расстановки: линия по размеру и атаке, роль по атаке и ветви,
    /// вес — сила юнита</summary>
    public static ArrangeUnit Describe(GameSession session, string unitId)
    {
        ArgumentNullException.ThrowIfNull(session);
        var rules = session.RequireBook().Rules;
        var unit = MapBattle.Unit(session.Map.Units[unitId], 0, rules);

        // Действующая атака с учётом модификаторов
        var attack = unit.Modifiers.Count == 0 ? unit.Attack
                     : D2.Rules.Units.EffectiveStats.OfAttack(unit.Attack, unit.Modifiers).Attack;

        // Units that are not small go in the center. Small units with a normal reach-3 attack go
        // to Melee, all others to Back.
        var line = !unit.Type.SizeSmall ? ArrangeLine.Big
                   : (attack is { Reach: 3, Class: AttackClass.Damage }) ? ArrangeLine.Melee : ArrangeLine.Back;

        // Non-damaging attacks give Support. Damaging ones are split by Branch: 4 gives Sideshow,
        // 1 gives Archer, and any other value gives Other.
        var role = !AiTargets.IsDamaging(attack.Class) ? ArrangeRole.Support
                   : unit.Type.Branch switch { 4 => ArrangeRole.Sideshow, 1 => ArrangeRole.Archer, _ => ArrangeRole.Other };
        // The weight is the UnitsStrength of this single unit.
        var value = AiTactics.UnitsStrength(session, [unitId], false, 1, 0);

        return new ArrangeUnit(unitId, value, line, role);
    }

    /// <summary>Переставить юнитов группы по клеткам раскладки GroupArrange.Layout</summary>
    public static void Arrange(GameSession session, string groupId, bool center)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Groups without cells or with a single unit are left untouched.
        if (session.GroupCells(groupId) is not { } cells || cells.Units.Count == 1) return;

        var desired = D2.Rules.Map.GroupArrange.Layout(
            cells.Units.Select(id => Describe(session, id)), center);

        // Лишь перестановка на месте — несовпадение ids оставило бы дыру
        var claimed = new HashSet<string>(desired.Where(c => c.Length > 0), StringComparer.OrdinalIgnoreCase);
        // The layout must place each unit exactly once. If the set of ids differs in size, nothing
        // is written.
        if (claimed.Count != cells.Units.Count) return;
        session.SetCells(groupId, cells with { Cells = desired });
    }

    /// <summary>Стек в городе или крепости забирает юнитов гарнизона в порядке очереди GroupArrange.Queue</summary>
    public static void TakeFromGarrison(GameSession session, string stackId, List<string> report)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(report);
        var map = session.Map;
        if (!map.Stacks.TryGetValue(stackId, out var stack) || stack.Inside.Length == 0) return;
        // Only Village and Capital sites take part; any other site ends the method.
        if (map.Sites.FirstOrDefault(s => Same(s.Id, stack.Inside) && s.Kind is SiteKind.Village or SiteKind.Capital) is not { } fort) return;

        var book = session.RequireBook();
        // Guardian-category units and ids missing from Units are left out of the garrison.
        var garrison = fort.Guards
            .Where(id => map.Units.TryGetValue(id, out var u) && book.CategoryOf(u.TypeId) != UnitCategory.Guardian);

        // Очередь: юниты стека без лидера, затем гарнизон
        var orderAttack = AiTactics.OrderOf(stack).Item1 is StackOrder.Assist or StackOrder.DefendStack;
        var queue = stack.UnitIds
            .Where(id => !Same(id, stack.LeaderId))
            .Concat(garrison)
            .Select(id => Describe(session, id))
            .ToList();
        var order = D2.Rules.Map.GroupArrange.Queue(queue, orderAttack);
        // The stack is laid out once before any move, so Place sees its cells in layout form.
        Arrange(session, stackId, center: false);

        // Place uses this flag to refuse Support units, and together with high, to refuse units
        // above level 1.
        var rod = session.LeaderAbilitiesOf(stack).Contains(13);
        var high = session.State.Info.SuggestedLevel >= HighSuggestedLevel;

        while (order.Count > 0)
        {
            Place(session, order, stackId, fort.Id, rod, high, report);
            // Голова очереди уходит и при отказе, иначе цикл не кончился бы
            order.RemoveAt(0);
        }

        // After all moves both groups are laid out again with the centred layout.
        Arrange(session, fort.Id, center: true);
        Arrange(session, stackId, center: true);
    }

    /// <summary>Перенос головы очереди из гарнизона в стек: свободная клетка своей линии, затем
    /// клетка юнита из очереди, для задней линии — передняя клетка вдвое более слабого</summary>
    private static void Place(GameSession session, List<ArrangeUnit> queue, string stackId, string fortId,
        bool rod, bool high, List<string> report)
    {
        var rec = queue[0];
        // With leader ability 13, Support-role units are never taken. From HighSuggestedLevel on,
        // units above level 1 are not taken either.
        if (rod && (rec.Role == ArrangeRole.Support || (high && session.Map.Units[rec.Id].Level > 1))) return;
        var stack = session.GroupCells(stackId);
        // Its own units in the queue are found in the stack and skipped here.
        if (stack is null || stack.PositionOf(rec.Id) >= 0) return; // уже в стеке — не кандидат
        // A unit absent from the site's cells cannot be moved and is skipped.
        var pos = session.GroupCells(fortId)?.PositionOf(rec.Id) ?? -1;
        if (pos < 0) return;

        var layout = rec.Line is ArrangeLine.Big or ArrangeLine.Melee ? D2.Rules.Map.GroupArrange.Front : D2.Rules.Map.GroupArrange.Back;
        // A cell counts as usable only if SwapRefusal reports no objection to the swap.
        bool Free(int c) => session.SwapRefusal(fortId, pos, stackId, c) is null;
        // First choice is an empty cell in the unit's own line.
        var cell = layout.FirstOrDefault(c => stack.Cells[c].Length == 0 && Free(c), -1);
        // Only occupants still in `queue` behind the head can be pushed back to the fort. Units
        // already taken from the queue keep their cells.
        if (cell < 0) cell = layout.FirstOrDefault(c => stack.Cells[c].Length > 0
                                && queue.FirstOrDefault(q => Same(q.Id, stack.Cells[c])) is not null && Free(c), -1);
        // A back-line unit may take a front cell from a queued unit scoring under half its own: at
        // score 100, an occupant at 40 (80 < 100) is pushed back, and one at 60 (120) is not.
        if (cell < 0 && rec.Line == ArrangeLine.Back)
            cell = D2.Rules.Map.GroupArrange.Front.FirstOrDefault(c => stack.Cells[c].Length > 0
                                && queue.FirstOrDefault(q => Same(q.Id, stack.Cells[c])) is { } other
                                && other.Score * 2 < rec.Score && Free(c), -1);
        if (cell < 0) return;

        // The occupant id is captured before the swap so it can be reported.
        var pushed = stack.Cells[cell];
        var refusal = session.SwapUnits(fortId, pos, stackId, cell);
        if (refusal is not null) { report.Add($"перенос {fortId}[{pos}] {rec.Id} → {stackId}[{cell}] отказ: {refusal}"); return; }
        report.Add($"перенос {fortId}[{pos}] {rec.Id} → {stackId}[{cell}] {(pushed.Length > 0 ? pushed : "-")}");
        // Each successful move is followed by a rearrangement, so the next Place sees a compact
        // layout.
        Arrange(session, stackId, center: false);
    }

    /// <summary>Воскресить и вылечить юнитов стека, стоящего в городе или крепости</summary>
    public static void CareInFort(GameSession session, string stackId, List<string> report, AiTacticTurn? turn = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(report);
        if (!session.Map.Stacks.TryGetValue(stackId, out var stack) || stack.Inside.Length == 0) return;
        var fortId = stack.Inside;
        // Only Village and Capital sites revive or heal; anything else ends the method.
        if (!session.Map.Sites.Any(s => Same(s.Id, fortId) && s.Kind is SiteKind.Village or SiteKind.Capital)) return;

        // A revive counts as successful when Revive returns null; only then is it reported and
        // charged.
        foreach (var id in stack.UnitIds)
            if (session.Map.Units.TryGetValue(id, out var u) && u.Hp <= 0 && session.Revive(fortId, id) is null)
            {
                report.Add("воскрешение " + id);
                // Стоимость воскрешения списывается с бюджета хода
                if (turn is not null && session.ReviveRate(id) is { } rate)
                    turn.Spend(Bank.Zero with { Gold = rate.Gold });
            }

        // Healing runs after revival, so units revived in the loop above can also be healed here.
        foreach (var id in stack.UnitIds)
            if (session.Map.Units.TryGetValue(id, out var u) && u.Hp < session.HpMax(u)
                && session.Heal(fortId, id) is null) report.Add("лечение " + id);
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// P is computed anew from A, B, C and CanDamage through AiTacticScore.Strength on each read; it is
/// not stored.
/// </summary>
public sealed record AiAttackStrength(double A, double B, double C, bool CanDamage)
{
    public double P => AiTacticScore.Strength(A, B, C, CanDamage);
}
