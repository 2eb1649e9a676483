namespace D2.Rules.Magic;

/// <summary>Слоты снаряжения отряда и правила одевания предметов.</summary>
/// <remarks>
/// Предмет кладётся только в свободный слот: занятый нужно сначала освободить
/// (<see cref="Unequip"/>). Эффекты снимаемого предмета берутся по самому предмету,
/// а не по текущему состоянию юнита.
/// </remarks>
public static class Equipment
{
    /// <summary>
    /// These are indices into the list from Slots. SlotCount must stay one past the highest of
    /// them.
    /// </summary>
    public const int SlotBanner  = 0;
    public const int SlotTome    = 1;
    public const int SlotBattle1 = 2;
    public const int SlotBattle2 = 3;
    public const int SlotArtifact1 = 4;
    public const int SlotArtifact2 = 5;
    public const int SlotBoots   = 6;

    public const int SlotCount = 7;

    /// <summary>Умение, без которого категория не одевается, и причина отказа при его отсутствии.</summary>
    private static readonly IReadOnlyDictionary<ItemCategory, (int Ability, EquipRefusal Refusal)> Gate =
        new Dictionary<ItemCategory, (int, EquipRefusal)>
        {
            // The numbers are leader ability ids, looked up in the abilities set that Check
            // receives.
            [ItemCategory.Armor]      = (8,  EquipRefusal.NeedWeaponArmorUse),
            [ItemCategory.Weapon]     = (8,  EquipRefusal.NeedWeaponArmorUse),
            [ItemCategory.Jewel]      = (10, EquipRefusal.NeedJewelryUse),
            [ItemCategory.Banner]     = (9,  EquipRefusal.NeedBannerUse),
            [ItemCategory.Orb]        = (14, EquipRefusal.NeedOrbUse),
            [ItemCategory.Talisman]   = (15, EquipRefusal.NeedTalismanUse),
            [ItemCategory.TravelItem] = (16, EquipRefusal.NeedTravelItemUse),
        };

    /// <summary>Умение, без которого категория не одевается; <c>null</c>, если умение не требуется.</summary>
    public static int? RequiredAbility(ItemCategory category) =>
        Gate.TryGetValue(category, out var gate) ? gate.Ability : null;

    /// <summary>Одеваются категории с умением-допуском и зелья.</summary>
    public static bool Equippable(Item item) => Gate.ContainsKey(item.Category) || item.IsPotion;

    /// <summary>Во что какая категория одевается.</summary>
    /// <remarks>
    /// В боевые слоты кладутся зелья, орбы и талисманы; в слоты артефактов — доспехи и оружие.
    /// </remarks>
    public static bool SlotAccepts(ItemCategory category, int slot) => slot switch
    {
        SlotBanner  => category == ItemCategory.Banner,
        SlotTome    => category == ItemCategory.Jewel,
        SlotBattle1 or SlotBattle2 => category is ItemCategory.PotionBoost or ItemCategory.PotionHeal
            or ItemCategory.PotionRevive or ItemCategory.PotionPermanent
            or ItemCategory.Orb or ItemCategory.Talisman,
        SlotArtifact1 or SlotArtifact2 =>
            category is ItemCategory.Armor or ItemCategory.Weapon,
        SlotBoots   => category == ItemCategory.TravelItem,
        _           => false,
    };

    /// <summary>Можно ли одеть предмет в слот, и если нет — почему.</summary>
    /// <remarks>
    /// Проверки по порядку:
    /// <list type="bullet">
    /// <item>категория одевается вообще (<see cref="Equippable"/>);</item>
    /// <item>лидер жив (<see cref="EquipRefusal.DeadLeader"/>);</item>
    /// <item>есть нужное умение (<see cref="Gate"/>);</item>
    /// <item>вещь дала бы носителю что-то новое (<see cref="EquipRefusal.NoEffect"/>);</item>
    /// <item>категория попадает в этот слот (<see cref="SlotAccepts"/>).</item>
    /// </list>
    ///
    /// Умения лидера приходят готовым набором <paramref name="abilities"/>.
    /// </remarks>
    public static EquipRefusal Check(
        Item item, int slot, IReadOnlySet<int> abilities, bool leaderAlive,
        IReadOnlyDictionary<string, Rules.Units.Modifier>? modifiers = null, LeaderEffects? has = null)
    {
        if (!Equippable(item)) return EquipRefusal.NotEquippable;
        if (!leaderAlive)      return EquipRefusal.DeadLeader;
        // Only categories listed in Gate need an ability, so potions pass this step with no
        // ability at all. The refusal comes from the category's entry, which is why armor and
        // weapons report the same reason.
        if (Gate.TryGetValue(item.Category, out var gate) && !abilities.Contains(gate.Ability)) return gate.Refusal;
        // This runs before the slot test, so an item that would add nothing is refused as NoEffect
        // even where the slot would also reject it. A null has counts as a leader with no move
        // grounds and no immunities.
        if (GivesNothing(item, abilities, has ?? LeaderEffects.None, modifiers)) return EquipRefusal.NoEffect;
        return SlotAccepts(item.Category, slot) ? EquipRefusal.Ok : EquipRefusal.NoWearing;
    }

    /// <inheritdoc cref="Check"/>
    public static bool CanEquip(
        Item item, int slot, IReadOnlySet<int> abilities, bool leaderAlive,
        IReadOnlyDictionary<string, Rules.Units.Modifier>? modifiers = null, LeaderEffects? has = null) =>
        Check(item, slot, abilities, leaderAlive, modifiers, has) == EquipRefusal.Ok;

    /// <summary>Вещь ничего не дала бы носителю, у которого уже есть её эффект.</summary>
    /// <remarks>
    /// Проверяются только драгоценности, знамёна и вещи для путешествий с модификатором надевания.
    /// </remarks>
    private static bool GivesNothing(Item item, IReadOnlySet<int> abilities, LeaderEffects has,
        IReadOnlyDictionary<string, Rules.Units.Modifier>? modifiers)
    {
        // With no catalogue, an empty modifier id, or another category, redundancy is not checked,
        // and the item is never refused as NoEffect.
        if (modifiers is null || item.EquipModifierId.Length == 0
            || item.Category is not (ItemCategory.Jewel or ItemCategory.Banner or ItemCategory.TravelItem))
        {
            return false;
        }

        if (!modifiers.TryGetValue(item.EquipModifierId, out var modifier))
        {
            // A modifier id that the item names but the catalogue lacks is treated as bad data,
            // not as a reason to allow or refuse.
            throw new InvalidDataException($"MOD_EQUIP \"{item.EquipModifierId}\" в Gmodif не найден");
        }

        // A single redundant element is enough to refuse the whole item, even if its other
        // elements would add something new.
        return modifier.Elements.Any(e => e.Type switch
        {
            Rules.Units.ModifierElementType.MoveAbility => e.Move is { } move && has.MoveGrounds.Contains(move),
            Rules.Units.ModifierElementType.LeaderAbility => e.Ability is { } a && abilities.Contains(a),
            Rules.Units.ModifierElementType.Immunity => Redundant(e, has.BySource),
            Rules.Units.ModifierElementType.Immunityclass => Redundant(e, has.ByClass),
            _ => false,
        });
    }

    /// <summary>Иммунитет лишний, если у носителя уже есть не меньший к той же категории.</summary>
    /// <remarks>
    /// Постоянный иммунитет лишний только при уже постоянном; однократный — при любом имеющемся.
    /// </remarks>
    private static bool Redundant(Rules.Units.ModifierElement e, IReadOnlyList<Rules.Units.ImmunityGrant> have)
    {
        if (e.Immunity is not { } category)
        {
            return false;
        }

        // Max compares the enum's underlying values, so this relies on Always ranking above Once
        // and Once above NotImmune. With no grant for the category, NotImmune is used.
        var current = have.Where(g => g.Category == category)
            .Select(g => g.Level).DefaultIfEmpty(Rules.Units.ImmunityLevel.NotImmune).Max();
        // Any level other than Always or Once never makes the element redundant.
        return (Rules.Units.ImmunityLevel?)e.ImmuneCat switch
        {
            Rules.Units.ImmunityLevel.Always => current == Rules.Units.ImmunityLevel.Always,
            Rules.Units.ImmunityLevel.Once => current != Rules.Units.ImmunityLevel.NotImmune,
            _ => false,
        };
    }

    /// <summary>Кто несёт эффект одетого предмета: знамя — весь отряд, остальное — один лидер.</summary>
    public static IReadOnlyList<string> Bearers(Item item, D2.Rules.Map.MapStack stack) =>
        item.Category == ItemCategory.Banner ? stack.UnitIds : [stack.LeaderId];

    /// <summary>Лежит ли предмет в инвентаре или снаряжении отряда.</summary>
    public static bool Carried(D2.Rules.Map.MapStack stack, string instanceId) =>
        stack.Items.Concat(stack.Equipment)
            .Any(i => i.Equals(instanceId, StringComparison.OrdinalIgnoreCase));

    /// <summary>Одеть предмет в свободный слот.</summary>
    public static EquipOutcome Equip(
        D2.Rules.Map.MapStack stack, Item item, string instanceId, int slot, IReadOnlySet<int> abilities,
        bool leaderAlive, IReadOnlyDictionary<string, Rules.Units.Modifier>? modifiers = null,
        IReadOnlyList<string>? slots = null, LeaderEffects? has = null)
    {
        // Slots passed in by the caller take precedence over the stack's own and are not checked
        // for length.
        slots ??= Slots(stack);
        var refusal = Check(item, slot, abilities, leaderAlive, modifiers, has);
        if (refusal != EquipRefusal.Ok)
        {
            return new EquipOutcome(refusal, slots, [], "");
        }

        // Check has already returned Ok here, and SlotAccepts refuses any slot outside 0 to 6, so
        // this index is always in range. An occupied slot throws instead of returning a refusal.
        // Callers must call Unequip first.
        if (slots[slot].Length > 0)
        {
            throw new InvalidOperationException($"слот {slot} отряда {stack.Id} занят ({slots[slot]}) — сначала снять");
        }

        // The returned list is a copy, so the stack's own list is left unchanged.
        var list = slots.ToList();
        list[slot] = instanceId;
        return new EquipOutcome(EquipRefusal.Ok, list, Bearers(item, stack), item.EquipModifierId);
    }

    /// <summary>Снять предмет из слота; снимать из пустого слота — ошибка.</summary>
    public static EquipOutcome Unequip(D2.Rules.Map.MapStack stack, int slot, Item item)
    {
        // Unequip always reads the slots from the stack. A slot outside 0 to 6 throws from the
        // indexer, because nothing here checks the range.
        var slots = Slots(stack);
        if (slots[slot].Length == 0)
        {
            throw new InvalidOperationException($"слот {slot} отряда {stack.Id} пуст — снимать нечего");
        }

        var list = slots.ToList();
        list[slot] = "";
        return new EquipOutcome(EquipRefusal.Ok, list, Bearers(item, stack), item.EquipModifierId);
    }

    /// <summary>Слоты отряда ровно <see cref="SlotCount"/>; отряд без вещей — пустые.</summary>
    public static IReadOnlyList<string> Slots(D2.Rules.Map.MapStack stack)
    {
        // A full list is returned as it is, not copied.
        if (stack.Equipment.Count == SlotCount)
        {
            return stack.Equipment;
        }

        // Zero entries means every slot is empty. Any count other than 0 or 7 is bad data.
        if (stack.Equipment.Count != 0)
        {
            throw new InvalidDataException(
                $"отряд {stack.Id}: слотов снаряжения {stack.Equipment.Count}, а не {SlotCount}");
        }

        // An empty string marks a free slot everywhere in this class.
        return Enumerable.Repeat("", SlotCount).ToList();
    }
}
