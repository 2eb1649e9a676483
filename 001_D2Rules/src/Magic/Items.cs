/*
 * Item holds one row of item data with the same fields for every category, and ItemUse works out
 * what an item does and whether it may be used. Effects turns the filled payload columns into a
 * list of effects. ModifiersOf and SpellOf look up the referenced ids in catalogues and throw
 * InvalidDataException when an id is missing. CanApplyPotion checks, in order, that the item is in
 * the inventory, that it is a potion, and then the target's state. Pay throws when the treasury is
 * short, so callers test CanPay first.
 */
using System.IO;
using D2.Rules.Units;

namespace D2.Rules.Magic;

/// <summary>Запись строки <c>Gitems</c>. Один тип на все категории.</summary>
public sealed record Item(
    string Id,
    ItemCategory Category,
    Map.Bank Value,
    string EquipModifierId,
    string PotionModifierId,
    int HealHitPoints,
    string SpellId,
    Map.Bank CastingCost,
    string AttackId,
    string UnitId)
{
    /// <summary>
    /// The four potion categories listed here are the ones CanApplyPotion switches over, and the
    /// same set that Equipment.Equippable and IsDestroyedAfterBattle rely on.
    /// </summary>
    public bool IsPotion => Category is
        ItemCategory.PotionBoost or ItemCategory.PotionHeal
        or ItemCategory.PotionPermanent or ItemCategory.PotionRevive;

    /// <summary>Уничтожается ли предмет после боя: зелье или орб, если он был применён.</summary>
    public bool IsDestroyedAfterBattle(bool applied) => applied && (IsPotion || Category == ItemCategory.Orb);
}

/// <summary>Что даёт предмет при применении. У одного предмета эффектов может быть несколько.</summary>
public readonly record struct ItemEffect(ItemEffectKind Kind, string Id = "", int Amount = 0);

/// <summary>Применение предметов.</summary>
public static class ItemUse
{
    /// <summary>Эффекты предмета. Предмет без полезной нагрузки — порча данных,
    /// кроме ценностей и особых предметов.</summary>
    public static IReadOnlyList<ItemEffect> Effects(Item item)
    {
        var effects = new List<ItemEffect>(1);
        // Effects are appended in a fixed order (equip modifier, potion modifier, heal, revive,
        // spell, attack), so an item with several filled columns yields several entries in that
        // order.
        if (item.EquipModifierId.Length > 0)
        {
            effects.Add(new ItemEffect(ItemEffectKind.EquipModifier, item.EquipModifierId));
        }

        if (item.PotionModifierId.Length > 0)
        {
            effects.Add(new ItemEffect(ItemEffectKind.PotionModifier, item.PotionModifierId));
        }

        // Any nonzero value adds a Heal effect, negative ones included; a healing potion with
        // HealHitPoints 50 and nothing else yields one Heal effect with Amount 50.
        if (item.HealHitPoints != 0)
        {
            effects.Add(new ItemEffect(ItemEffectKind.Heal, "", item.HealHitPoints));
        }

        // Revive has no column of its own and comes from the category alone, so a revive potion
        // never reaches the exception below.
        if (item.Category == ItemCategory.PotionRevive)
        {
            effects.Add(new ItemEffect(ItemEffectKind.Revive));
        }

        if (item.SpellId.Length > 0)
        {
            effects.Add(new ItemEffect(ItemEffectKind.Spell, item.SpellId));
        }

        if (item.AttackId.Length > 0)
        {
            effects.Add(new ItemEffect(ItemEffectKind.Attack, item.AttackId));
        }

        // Only Valuable and Special items may come back with an empty list; any other item without
        // a payload is treated as corrupt data.
        if (effects.Count > 0 || item.Category is ItemCategory.Valuable or ItemCategory.Special)
        {
            return effects;
        }

        throw new InvalidDataException(
            $"предмет {item.Id} (категория {item.Category}) не несёт ни одного эффекта: " +
            "ни одна колонка полезной нагрузки не заполнена");
    }

    /// <summary>Можно ли выпить зелье, и если нет — почему.</summary>
    /// <param name="hp">Здоровье цели.</param>
    /// <param name="modifierAlreadyApplied">Цель уже несёт модификатор этого зелья.</param>
    public static PotionResult CanApplyPotion(Item item, bool inInventory, int hp, int hpMax,
        bool modifierAlreadyApplied = false)
    {
        // Inventory is checked before the item kind, so a non-potion that is not carried reports
        // NoItemInInventory.
        if (!inInventory)
        {
            return PotionResult.NoItemInInventory;
        }

        if (!item.IsPotion)
        {
            return PotionResult.NotAPotion;
        }

        // A target counts as dead at zero or negative hp.
        var living = hp > 0;
        // For a healing potion, hp 30 of hpMax 30 gives AlreadyAtFullHp, and hp 0 gives
        // CannotHealDead.
        return item.Category switch
        {
            ItemCategory.PotionBoost or ItemCategory.PotionPermanent =>
                !living ? PotionResult.CannotBoostDead
                : modifierAlreadyApplied ? PotionResult.AlreadyApplied
                : PotionResult.Ok,
            ItemCategory.PotionHeal => !living ? PotionResult.CannotHealDead
                : hp >= hpMax ? PotionResult.AlreadyAtFullHp
                : PotionResult.Ok,
            ItemCategory.PotionRevive => living ? PotionResult.AlreadyAlive : PotionResult.Ok,
            _ => PotionResult.Ok,
        };
    }

    /// <summary>Сколько здоровья прибудет: по колонке, не больше недостающего.</summary>
    public static int HealAmount(Item item, int hp, int hpMax) =>
        Math.Max(0, Math.Min(item.HealHitPoints, hpMax - hp));

    /// <summary>Хватает ли казны на применение.</summary>
    public static bool CanPay(Map.Bank treasury, Item item) => !Map.Economy.NotEnough(treasury, item.CastingCost);

    /// <summary>Казна после применения. Исключение на нехватку: проверить <see cref="CanPay"/>.</summary>
    public static Map.Bank Pay(Map.Bank treasury, Item item)
    {
        // Pay repeats the CanPay check, so the subtraction runs only when Economy.NotEnough
        // reports no shortage.
        if (!CanPay(treasury, item))
        {
            throw new InvalidOperationException(
                $"предмет {item.Id}: на применение не хватает казны " +
                $"(нужно {item.CastingCost}, есть {treasury})");
        }

        return treasury - item.CastingCost;
    }

    /// <summary>Применённые модификаторы — те, что перечислены в строке.</summary>
    public static IReadOnlyList<Rules.Units.Modifier> ModifiersOf(
        Item item, IReadOnlyDictionary<string, Rules.Units.Modifier> catalogue)
    {
        var result = new List<Rules.Units.Modifier>(1);
        // The equip modifier is resolved before the potion modifier, and empty ids are skipped. An
        // item with both ids yields two modifiers, and an unknown id throws instead of being
        // dropped.
        foreach (var id in new[] { item.EquipModifierId, item.PotionModifierId })
        {
            if (id.Length == 0)
            {
                continue;
            }

            result.Add(catalogue.TryGetValue(id, out var m)
                ? m
                : throw new InvalidDataException($"предмет {item.Id}: модификатор \"{id}\" в Gmodif не найден"));
        }

        return result;
    }

    /// <summary>Заклинание предмета; <c>null</c>, если его нет.</summary>
    public static Spell? SpellOf(Item item, IReadOnlyDictionary<string, Spell> catalogue) =>
        item.SpellId.Length == 0 ? null
        : catalogue.TryGetValue(item.SpellId, out var s)
            ? s
            : throw new InvalidDataException($"предмет {item.Id}: заклинание \"{item.SpellId}\" в Gspells не найдено");
}
