/*
 * Computes a unit's effective characteristics and attack by folding a chain of modifiers, whose
 * elements are visited in chain order and then in element order within each modifier. Of starts
 * from the unit type's hit points and armor, takes move allowance, scouting and leadership from
 * OfStack, then walks the elements itself. OfAttack separately applies the attack-related elements
 * to a copy of the attack. Both Of and OfAttack reject element types they do not list, while
 * OfStack silently skips anything it does not sum. Percent changes go through Boost with integer
 * arithmetic, and Need checks required element fields, throwing when one is missing.
 */
using System.Runtime.CompilerServices;

namespace D2.Rules.Units;

/// <summary>Характеристики юнита после применения цепочки модификаторов</summary>
public sealed record EffectiveStats
{
    /// <summary>
    /// Power, initiative and armor are clamped to these bounds after every single element, not once
    /// at the end, so the order of elements can change the result.
    /// </summary>
    private const int PowerMin = 0;
    private const int PowerMax = 100;
    private const int InitiativeMin = 1;
    private const int InitiativeMax = 150;
    public const int ArmorMin = 0;
    public const int ArmorMax = 90;
    /// <summary>
    /// An HP element whose Number equals this value adds its Percent as a flat amount instead of as
    /// a percentage.
    /// </summary>
    private const int HpValueIsNumber = 2;

    public required int HitPoints { get; init; }
    public required int Armor { get; init; }
    public int Regeneration { get; init; }
    public int MoveAllowance { get; init; }
    public int ScoutingRange { get; init; }
    public int Leadership { get; init; }
    public bool FastRetreat { get; init; }
    public int LowerCostPercent { get; init; }
    /// <summary>
    /// Empty arrays by default keep these lists non-null for records built without them; Of always
    /// fills them with fresh lists.
    /// </summary>
    public IReadOnlyList<int> MoveAbilities { get; init; } = Array.Empty<int>();
    public IReadOnlyList<int> LeaderAbilities { get; init; } = Array.Empty<int>();
    public IReadOnlyList<ImmunityGrant> Immunities { get; init; } = Array.Empty<ImmunityGrant>();
    public IReadOnlyList<ImmunityGrant> ClassImmunities { get; init; } = Array.Empty<ImmunityGrant>();

    /// <summary>Характеристики типа юнита с учётом модификаторов</summary>
    public static EffectiveStats Of(D2.Rules.Battle.UnitType type, IReadOnlyList<Modifier> chain,
        int regeneration = 0, int moveAllowance = 0, int scoutingRange = 0, int leadership = 0)
    {
        var hitPoints = type.HitPoints;
        var armor = type.Armor;
        var regen = regeneration;
        // OfStack is seeded with the passed base values and produces move allowance, scouting and
        // leadership, which is why the loop below skips those three types.
        var (move, scouting, lead) = OfStack(chain, moveAllowance, scoutingRange, leadership);
        var lowerCost = 0;
        var fastRetreat = false;
        var moveAbilities = new List<int>();
        var leaderAbilities = new List<int>();
        var immunities = new List<ImmunityGrant>();
        var classImmunities = new List<ImmunityGrant>();

        foreach (var e in Elements(chain))
        {
            switch (e.Type)
            {
                case ModifierElementType.Hp:
                    hitPoints = ApplyHp(hitPoints, e);
                    break;
                case ModifierElementType.Armor:
                    // Clamping per element makes order matter: armor 85 with +10 then -10 gives 90
                    // then 80, while -10 then +10 gives 75 then 85.
                    armor = Math.Clamp(armor + Need(e.Number, e), ArmorMin, ArmorMax);
                    break;
                case ModifierElementType.Regeneration:
                    // Regeneration and lower cost are plain sums of Percent with no bounds.
                    regen += Need(e.Percent, e);
                    break;
                case ModifierElementType.ScoutingRange:
                case ModifierElementType.Leadership:
                case ModifierElementType.MoveAllowance:
                    // уже учтены в OfStack
                    break;
                case ModifierElementType.LowerCost:
                    lowerCost += Need(e.Percent, e);
                    break;
                case ModifierElementType.FastRetreat:
                    fastRetreat = true;
                    break;
                case ModifierElementType.MoveAbility:
                    moveAbilities.Add(Need(e.Move, e));
                    break;
                case ModifierElementType.LeaderAbility:
                    leaderAbilities.Add(Need(e.Ability, e));
                    break;
                case ModifierElementType.Immunity:
                    // ImmuneCat is cast to ImmunityLevel without a range check, and duplicate
                    // grants are kept as separate entries.
                    immunities.Add(new ImmunityGrant(Need(e.Immunity, e), (ImmunityLevel)Need(e.ImmuneCat, e)));
                    break;
                case ModifierElementType.Immunityclass:
                    classImmunities.Add(new ImmunityGrant(Need(e.Immunity, e), (ImmunityLevel)Need(e.ImmuneCat, e)));
                    break;
                case ModifierElementType.Power:
                case ModifierElementType.QtyDamage:
                case ModifierElementType.Initiative:
                case ModifierElementType.AttackDrain:
                    // относятся к атаке, см. OfAttack
                    break;
                // Any element type not named above aborts the whole computation rather than being
                // ignored.
                default:
                    throw Unsupported(e);
            }
        }

        return new EffectiveStats
        {
            HitPoints = hitPoints,
            Armor = armor,
            Regeneration = regen,
            MoveAllowance = move,
            ScoutingRange = scouting,
            Leadership = lead,
            FastRetreat = fastRetreat,
            LowerCostPercent = lowerCost,
            MoveAbilities = moveAbilities,
            LeaderAbilities = leaderAbilities,
            Immunities = immunities,
            ClassImmunities = classImmunities
        };
    }

    /// <summary>Ход, обзор и лидерство — то, что складывается по всему отряду</summary>
    public static (int MoveAllowance, int ScoutingRange, int Leadership) OfStack(IReadOnlyList<Modifier> chain,
        int moveAllowance = 0, int scoutingRange = 0, int leadership = 0)
    {
        foreach (var e in Elements(chain))
        {
            // Element types not listed here are ignored without error, unlike in Of and OfAttack.
            switch (e.Type)
            {
                case ModifierElementType.MoveAllowance:
                    // Boosts compound in chain order: 20 with +10% twice gives 22, then 24, while
                    // scouting and leadership add flat Numbers.
                    moveAllowance = Boost(moveAllowance, Need(e.Percent, e));
                    break;
                case ModifierElementType.ScoutingRange:
                    scoutingRange += Need(e.Number, e);
                    break;
                case ModifierElementType.Leadership:
                    leadership += Need(e.Number, e);
                    break;
            }
        }

        return (moveAllowance, scoutingRange, leadership);
    }

    /// <summary>Атака с учётом модификаторов</summary>
    public static EffectiveAttack OfAttack(D2.Rules.Battle.AttackType attack, IReadOnlyList<Modifier> chain)
    {
        // An empty chain returns the attack as given with zero drain; otherwise a modified copy is
        // built with a with expression.
        if (chain.Count == 0) return new EffectiveAttack(attack, 0);

        var power = attack.Power;
        var qtyDamage = attack.QtyDamage;
        var initiative = attack.Initiative;
        var drain = 0;
        foreach (var e in Elements(chain))
        {
            switch (e.Type)
            {
                case ModifierElementType.Power:
                    // Power stays within 0..100 and initiative within 1..150 after each step; qty
                    // damage has no bounds and drain is a plain sum.
                    power = Math.Clamp(Boost(power, Need(e.Percent, e)), PowerMin, PowerMax);
                    break;
                case ModifierElementType.Initiative:
                    initiative = Math.Clamp(Boost(initiative, Need(e.Percent, e)), InitiativeMin, InitiativeMax);
                    break;
                case ModifierElementType.AttackDrain:
                    drain += Need(e.Percent, e);
                    break;
                case ModifierElementType.QtyDamage:
                    // Poison, frostbite and blister attacks keep their damage; since Need is only
                    // reached for other classes, a missing Percent on this element goes unreported
                    // for them.
                    if (!DamageIsFixed(attack.Class)) qtyDamage = Boost(qtyDamage, Need(e.Percent, e));
                    break;
                case ModifierElementType.ScoutingRange:
                case ModifierElementType.Leadership:
                case ModifierElementType.Armor:
                case ModifierElementType.Hp:
                case ModifierElementType.MoveAllowance:
                case ModifierElementType.MoveAbility:
                case ModifierElementType.LeaderAbility:
                case ModifierElementType.Immunity:
                case ModifierElementType.Regeneration:
                case ModifierElementType.Immunityclass:
                case ModifierElementType.FastRetreat:
                case ModifierElementType.LowerCost:
                    break;
                default:
                    throw Unsupported(e);
            }
        }

        return new EffectiveAttack(attack with { Power = power, QtyDamage = qtyDamage, Initiative = initiative }, drain);
    }

    /// <summary>Урон этих классов атаки не усиливается модификаторами</summary>
    private static bool DamageIsFixed(D2.Rules.Battle.AttackClass cls) =>
        cls is D2.Rules.Battle.AttackClass.Poison
            or D2.Rules.Battle.AttackClass.Frostbite
            or D2.Rules.Battle.AttackClass.Blister;

    private static int ApplyHp(int hp, ModifierElement e)
    {
        var percent = Need(e.Percent, e);
        // Both Number and Percent are required. Example: hp 120 with Percent 25 gives 150 as a
        // percentage, or 145 when Number equals HpValueIsNumber; the result is not clamped.
        return Need(e.Number, e) == HpValueIsNumber ? hp + percent : Boost(hp, percent);
    }

    private static IEnumerable<ModifierElement> Elements(IReadOnlyList<Modifier> chain) =>
        chain.SelectMany(m => m.Elements);

    /// <summary>
    /// Integer division truncates toward zero: 7 with +15% gives 7 + 105/100 = 8, and 40 with -15%
    /// gives 40 - 600/100 = 34.
    /// </summary>
    private static int Boost(int value, int percent) => value + value * percent / 100;

    /// <summary>
    /// CallerArgumentExpression captures the argument text, such as e.Percent, and the Replace
    /// strips the "e." prefix so the message names only the field.
    /// </summary>
    private static int Need(int? value, ModifierElement e, [CallerArgumentExpression(nameof(value))] string field = "")
    {
        if (value is not { } result)
            throw new InvalidDataException($"модификатор {e.Type}: поле {field.Replace("e.", "")} не задано, а тип его требует");
        return result;
    }

    /// <summary>
    /// Returns the exception instead of throwing it so callers can write throw Unsupported(e)
    /// inside a switch; the message includes the type's numeric value.
    /// </summary>
    private static NotSupportedException Unsupported(ModifierElement e) =>
        new($"элемент модификатора {e.Type} ({(int)e.Type}) движок не читает ни в одном классе модификатора "
            + "(отказ загрузки «Invalid type», 0x5a918e)");
}
