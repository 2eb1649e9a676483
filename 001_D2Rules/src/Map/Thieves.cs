using D2.Rules.Rng;

namespace D2.Rules.Map;

/// <summary>
/// Действия вора: какие из них доступны на цели, шанс успеха, сопротивление цели, бросок
/// и списание хода.
/// </summary>
public static class Thieves
{
    /// <summary>Категория лидера.</summary>
    public const int LeaderCategory = 5;

    /// <summary>Способность лидера цели, при которой вор гибнет до диалога.</summary>
    public const int IncorruptibleAbility = 3;

    /// <summary>Строка морали, которая берётся, когда размер деревни не задан.</summary>
    public const int CapitalMoraleIndex = 6;

    /// <summary>Делитель во всех percent-формулах.</summary>
    public const int Hundred = 100;

    /// <summary>
    /// Two cancel charges, matching the nested Cancel calls in NoActions.
    /// </summary>
    public const int NoActionsCharges = 2;

    /// <summary>
    /// Действия, доступные вору на классе цели. Гильдмастер (дипломат) получает добавки
    /// сверх базового набора. Результат упорядочен по значению действия.
    /// </summary>
    public static IReadOnlyList<ThiefAction> Actions(LordCategory lord, ThiefTargetKind kind, bool targetPlayable)
    {
        var actions = new List<ThiefAction>();

        if (lord == LordCategory.Diplomat)
        {
            actions.AddRange(GuildmasterExtras(kind));
        }

        switch (kind)
        {
            case ThiefTargetKind.Stack:
                if (targetPlayable)
                {
                    actions.Add(ThiefAction.Spy);
                }

                actions.Add(ThiefAction.PoisonStack);
                actions.Add(ThiefAction.Duel);
                break;

            case ThiefTargetKind.Fortification:
                if (targetPlayable)
                {
                    actions.Add(ThiefAction.Spy);
                }

                actions.Add(ThiefAction.PoisonCity);
                break;

            case ThiefTargetKind.Ruin:
                actions.Add(ThiefAction.SpyRuin);
                break;

            case ThiefTargetKind.Merchant:
                actions.Add(ThiefAction.StealMerchant);
                break;

            case ThiefTargetKind.MageTower:
                actions.Add(ThiefAction.StealMage);
                break;
        }

        // Guildmaster extras are added first, so the order comes only from this sort by numeric
        // enum value.
        return [.. actions.OrderBy(static a => (int)a)];
    }

    /// <summary>Добавки гильдмастера по классу цели.</summary>
    static IReadOnlyList<ThiefAction> GuildmasterExtras(ThiefTargetKind kind) => kind switch
    {
        ThiefTargetKind.Stack => [ThiefAction.Misfit, ThiefAction.StealItem, ThiefAction.Assassinate],
        ThiefTargetKind.Fortification => [
            ThiefAction.Misfit,
            ThiefAction.Assassinate,
            ThiefAction.StealSpell,
            ThiefAction.StealGold,
            ThiefAction.Bribe,
            ThiefAction.RiotCity,
        ],
        _ => [],
    };

    /// <summary>
    /// Что предложить на конкретной клетке. Против союзного стека или города вор ничего не
    /// предлагает; подкуп доступен, только если на него хватает золота.
    /// </summary>
    public static IReadOnlyList<ThiefAction> Available(LordCategory lord, ThiefTargetState target, int playerGold)
    {
        ArgumentNullException.ThrowIfNull(target);

        var list = new List<ThiefAction>();

        // Only the diplomat lord gets the guildmaster actions below.
        bool visiting = lord == LordCategory.Diplomat;

        // Only allied stacks and cities are closed; ruins, merchants and mage towers are offered
        // regardless of owner.
        if (target.OwnerAllied && target.Kind is ThiefTargetKind.Stack or ThiefTargetKind.Fortification)
        {
            return list;
        }

        switch (target.Kind)
        {
            case ThiefTargetKind.Stack:
                // A unit at 1 HP cannot be poisoned further, since poison damage never takes it
                // below 1 HP.
                Add(target.HasUnitAboveOneHp, ThiefAction.PoisonStack);
                Add(target.OwnerPlayable && !target.OwnerSpied, ThiefAction.Spy);
                Add(target.HasLeader, ThiefAction.Duel);

                Add(visiting, ThiefAction.Assassinate);
                // Misfit needs at least two units in the stack.
                Add(visiting && target.UnitCount > 1, ThiefAction.Misfit);
                Add(visiting && target.ItemCount > 0, ThiefAction.StealItem);
                break;

            case ThiefTargetKind.Fortification:
                // A city already rioting offers nothing, not even riot.
                if (target.Rioting)
                {
                    break;
                }

                // Riot is checked before the visitor test, so a city with a visitor can still be
                // offered a riot and nothing else.
                Add(visiting && target.RiotPossible, ThiefAction.RiotCity);

                if (target.HasVisitor)
                {
                    break;
                }

                // Poison, assassinate and misfit in a city all need at least one unit inside.
                bool wallable = target.UnitCount > 0;
                Add(wallable && target.HasUnitAboveOneHp, ThiefAction.PoisonCity);

                // A non-playable owner's city offers at most poison, riot and bribe. Bribe needs a
                // positive cost no greater than the player's gold, so cost equal to gold is
                // allowed.
                if (!target.OwnerPlayable)
                {
                    Add(visiting && target.BribeCost > 0 && target.BribeCost <= playerGold, ThiefAction.Bribe);
                    break;
                }

                Add(!target.OwnerSpied, ThiefAction.Spy);

                if (visiting)
                {
                    list.Add(ThiefAction.StealGold);
                    Add(target.HasSpellToSteal, ThiefAction.StealSpell);

                    // In a city, assassinate is offered only for a village with a garrison.
                    Add(wallable && target.IsVillage, ThiefAction.Assassinate);

                    Add(wallable, ThiefAction.Misfit);
                }

                break;

            case ThiefTargetKind.Ruin:
                Add(!target.RuinVisited, ThiefAction.SpyRuin);
                break;

            case ThiefTargetKind.Merchant:
                Add(target.Stocked, ThiefAction.StealMerchant);
                break;

            case ThiefTargetKind.MageTower:
                Add(target.Stocked, ThiefAction.StealMage);
                break;
        }

        // Sorted by enum value to match the order of Actions, whatever order Add ran in.
        list.Sort();
        return list;

        void Add(bool condition, ThiefAction action)
        {
            if (condition)
            {
                list.Add(action);
            }
        }
    }

    /// <summary>Доступно ли действие вору на этой цели.</summary>
    public static bool Allowed(LordCategory lord, ThiefTargetState target, int playerGold, ThiefAction action) =>
        Available(lord, target, playerGold).Contains(action);

    /// <summary>Цена отмены: половина запаса хода.</summary>
    public static int CancelCost(int moveAllowance) => MoveCost(moveAllowance);

    /// <summary>Отмена списывает <see cref="CancelCost"/> с остатка хода.</summary>
    public static int Cancel(int moveAllowance, int moveLeft) => Spend(moveLeft, CancelCost(moveAllowance));

    /// <summary>Вору нечего предложить: отмена списывается дважды.</summary>
    public static int NoActions(int moveAllowance, int moveLeft) => Cancel(moveAllowance, Cancel(moveAllowance, moveLeft));

    /// <summary>
    /// Шанс прохода: порог действия минус сопротивление, но не меньше нуля. Порог от ста и
    /// выше сопротивлением не снижается.
    /// </summary>
    public static int Chance(ThiefRules rules, ThiefAction action, int resistance)
    {
        ArgumentNullException.ThrowIfNull(rules);

        int threshold = rules.Chance(action);
        // A threshold of 100 or more ignores resistance. Otherwise resistance is subtracted and
        // clamped at zero: threshold 60 against resistance 25 gives 35, and against resistance 80
        // gives 0.
        return threshold >= Hundred ? threshold : Math.Max(threshold - resistance, 0);
    }

    /// <summary>Сопротивление стека — навык переговоров его лидера.</summary>
    public static int StackResistance(int leaderNegotiate) => leaderNegotiate;

    /// <summary>
    /// Сопротивление города — строка морали по размеру деревни; без размера берётся
    /// строка <see cref="CapitalMoraleIndex"/>.
    /// </summary>
    public static int CityResistance(ThiefRules rules, int? villageSize)
    {
        ArgumentNullException.ThrowIfNull(rules);

        // Morale rows are 1-based: size 3 reads Morale[2], and a missing size reads row 6.
        // Anything outside 1..Morale.Count throws rather than clamping.
        int level = villageSize ?? Thieves.CapitalMoraleIndex;
        if (level < 1 || level > rules.Morale.Count)
        {
            throw new ArgumentException($"в GVars нет MORALE_{level}", nameof(villageSize));
        }

        return rules.Morale[level - 1];
    }

    /// <summary>Сопротивление объекта карты; размер без значения считается единицей.</summary>
    public static int FortResistance(ThiefRules rules, MapSite fort)
    {
        ArgumentNullException.ThrowIfNull(fort);

        // The else branch is (fort.Size ?? 1), so a ruin always uses the capital morale row and a
        // site with no size uses row 1.
        return CityResistance(rules, fort.Kind == SiteKind.Ruin ? null : fort.Size ?? 1);
    }

    /// <summary>Бросок: сначала значение, потом смещение, оба в диапазоне 0..99.</summary>
    public static ThiefRoll Roll(IRng rng, int chance)
    {
        ArgumentNullException.ThrowIfNull(rng);

        // The value is drawn before the bias; swapping the two draws changes every roll for the
        // same seed.
        int value = rng.Next(Hundred);
        int bias = rng.Next(Hundred);
        return new ThiefRoll(chance, value, bias);
    }

    /// <summary>Вор гибнет до диалога, если у лидера цели есть <see cref="IncorruptibleAbility"/>.</summary>
    public static bool DiesBeforeDialog(IEnumerable<int> targetLeaderAbilities)
    {
        ArgumentNullException.ThrowIfNull(targetLeaderAbilities);

        return targetLeaderAbilities.Contains(IncorruptibleAbility);
    }

    /// <summary>Половина запаса хода.</summary>
    public static int MoveCost(int moveAllowance) => Movement.HalfAllowance(moveAllowance);

    /// <summary>Ход списывается только при успехе.</summary>
    public static bool Charged(bool success) => success;

    /// <summary>Списание с остатка хода.</summary>
    public static int Spend(int moveLeft, int cost) => Movement.Spend(moveLeft, cost);

    /// <summary>Урон ядом: процент от здоровья, но юнит остаётся хотя бы с одной единицей.</summary>
    public static int PoisonDamage(int hp, int percent) => Math.Max(Math.Min(hp * percent / Hundred, hp - 1), 0);

    /// <summary>Наибольшая кража золота: процент от казны владельца, свой для игрока и нейтрала.</summary>
    public static int StealGoldMax(ThiefRules rules, int ownerGold, bool ownerPlayable)
    {
        ArgumentNullException.ThrowIfNull(rules);

        int percent = ownerPlayable ? rules.StealRace : rules.StealNeut;
        // Integer division truncates: 250 gold at 15 percent gives 37.
        return ownerGold * percent / Hundred;
    }

    /// <summary>Украденная сумма: от единицы до <paramref name="max"/>.</summary>
    public static int StealGold(IRng rng, int max)
    {
        ArgumentNullException.ThrowIfNull(rng);

        // Adding one means even a zero draw steals one gold, so with max 37 the result runs from 1
        // to 37.
        return rng.Next(max) + 1;
    }

    /// <summary>Цена подкупа: размер × множитель правил × сумма опыта за убитых.</summary>
    public static int BribeCost(ThiefRules rules, int size, int xpKilledSum)
    {
        ArgumentNullException.ThrowIfNull(rules);

        // For example, size 2 with a Bribe multiplier of 10 and 150 XP killed costs 3000.
        return size * rules.Bribe * xpKilledSum;
    }

    /// <summary>Подкуп передаёт город вору.</summary>
    public static MapSite Bribe(MapSite fort, MapStack thief) => Fortifications.Capture(fort, thief);

    /// <summary>
    /// Полный исход одного выбора вора: бросок, списание хода только при успехе и гибель
    /// вора при провале.
    /// </summary>
    public static ThiefOutcome Perform(
        ThiefRules rules,
        IRng rng,
        ThiefAction action,
        int chance,
        int moveAllowance,
        int moveLeft)
    {
        ArgumentNullException.ThrowIfNull(rules);

        ThiefRoll roll = Roll(rng, chance);
        // On failure the cost is zero, so the move is left untouched and the outcome marks the
        // thief as dead instead.
        int cost = Charged(roll.Success) ? MoveCost(moveAllowance) : Thieves.Hundred - Thieves.Hundred;

        return new ThiefOutcome(roll, Spend(moveLeft, cost), cost, !roll.Success);
    }
}
