using D2.Rules.Battle;
using D2.Rules.Magic;

namespace D2.Data.Battle;

/// <summary>
/// Применение инвентарного предмета — зелье или свиток (data.js: <c>BATTLE.potion</c>, вторая ветвь).
/// </summary>
/// <param name="Round">Номер раунда (1..100).</param>
/// <param name="Bearer">Несущий предмет — id юнита.</param>
/// <param name="Item">Предмет — единственный его свиток.</param>
/// <param name="Target">Кого лечит или усиливает — id юнита.</param>
/// <param name="Shown">Локализованная атака предмета, как она выведена в лог.</param>
/// <param name="Outcome">Результат одной атаки по рубрике предмета.</param>
/// <param name="TargetHpBefore">HP кого лечит до применения.</param>
/// <param name="TargetHpAfter">HP кого лечит после применения.</param>
/// <param name="Notes">Нотки хода.</param>
/// <remarks>
/// Место применения предмета в порядке хода фиксирует <see cref="BattleTimeline.UseItem"/>; удачу
/// удара — <see cref="BattleLineLuck"/>. Само применение кладёт единственная <see cref="BattleLog"/>,
/// а не событие хода.
/// </remarks>
public sealed record BattleItemUse(
    int Round,
    string Bearer,
    Item Item,
    string Target,
    AttackType Shown,
    AttackOutcome Outcome,
    int TargetHpBefore,
    int TargetHpAfter,
    StrikeNotes? Notes)
{
    /// <summary>Исход как запись хода — по нему собирается псевдоним <see cref="BattleFight"/>.</summary>
    public TurnRecord Record => new(
        Round,
        Bearer,
        Target,
        Miss: Outcome?.Miss ?? false,
        Damage: Math.Max(0, TargetHpBefore - TargetHpAfter),
        TargetHpAfter: TargetHpAfter,
        Attack: 1,
        Crit: Outcome?.CritDamage ?? 0);

    /// <summary>Удар не пробил иммунитет цели.</summary>
    public bool Immune => Outcome?.Immune ?? false;

    /// <summary>
    /// Атака, как она выведена в этом бою. Зелье атакует своей, из класса предмета; атака свитка —
    /// таблица атак под его именем, строка рубрики (<see cref="GameRules.Attacks"/>). Для атаки в
    /// рубрике это та же таблица, что и <c>rules.attacks[id]</c>. Строка рубрики всегда есть у
    /// zonecombat-предмета; у BattleExam — только у атакующего.
    /// </summary>
    public static AttackType? ShownAttack(Item item, GameRules rules)
    {
        // A null item throws, but a null rules returns null, so callers without rules get no
        // attack instead of an exception.
        ArgumentNullException.ThrowIfNull(item);
        if (rules is null) return null;

        // Anything that is not a potion is looked up by AttackId in rules.Attacks; a missing key
        // gives null rather than throwing.
        if (!item.IsPotion) return rules.Attacks.GetValueOrDefault(item.AttackId);

        // A healing potion shows as Heal and a reviving one as Revive; the boosting and permanent
        // potions, which lay a modifier, show as BoostDamage.
        var klass = item.Category switch { ItemCategory.PotionHeal => AttackClass.Heal, ItemCategory.PotionRevive => AttackClass.Revive, _ => AttackClass.BoostDamage };
        // Potions never consult rules.Attacks, so a potion need not appear there. Each call builds
        // a new attack named by the item's own id.
        return new AttackType(item.Id, 0, klass, 0, 2, 0, 0, false, 1, false, -1, null, "");
    }
}
