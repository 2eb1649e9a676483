using D2.Rules.Battle;
using D2.Rules.Map;

namespace D2.Rules.Units;

/// <summary>
/// Динамическое улучшение юнита: прибавки к характеристикам, которые юнит
/// получает за каждый шаг уровня. Поле, равное нулю, улучшение не даёт.
/// </summary>
public sealed record DynUpgrade(
    string Id,
    Bank EnrollCost,
    int HitPoints, int Armor, int Regen,
    int XpKilled, int XpNext, int Move, int Negotiate,
    int Damage, int Heal, int Initiative, int Power);

/// <summary>
/// Число шагов роста: сколько уровней юнит прошёл с первым улучшением
/// (до уровня динамического улучшения) и сколько — со вторым (выше него).
/// </summary>
public readonly record struct GrowthSteps(int First, int Second);

/// <summary>
/// Юнит с учётом динамических улучшений. <c>Type</c> — профиль с выросшими
/// характеристиками; регенерация и запас хода растут отдельно.
/// </summary>
public sealed record GrownUnit(
    UnitType Type,
    int Level,
    int Regeneration,
    int MoveAllowance);

/// <summary>
/// Построение <see cref="GrownUnit"/>: к родному профилю добавляется прибавка
/// каждого из двух улучшений, помноженная на число соответствующих шагов.
/// </summary>
public static class UnitGrowth
{
    /// <summary>
    /// Levels up to and including dynUpgLevel count toward the first upgrade, later ones toward the
    /// second. Example: base level 1, dynUpgLevel 5, level 8 gives second = 3 and first = 8 - 1 - 3
    /// = 4.
    /// </summary>
    public static GrowthSteps StepsFor(int baseLevel, int dynUpgLevel, int level)
    {
        // A level below the base level would make the first step count negative and shrink the
        // stats.
        if (level < baseLevel)
            throw new ArgumentOutOfRangeException(nameof(level),
                $"уровень {level} ниже собственного уровня типа ({baseLevel}): " +
                "движок такой юнит не порождает, вызывающий обязан ограничить уровень снизу");

        var second = level > dynUpgLevel ? level - dynUpgLevel : 0;
        return new GrowthSteps(level - baseLevel - second, second);
    }

    /// <summary>
    /// Профиль вызванного юнита на данном уровне: первое улучшение действует
    /// до <paramref name="dynUpgLevel"/>, второе — выше него.
    /// </summary>
    public static GrownUnit Of(UnitType type, int dynUpgLevel, int level,
        DynUpgrade? first, DynUpgrade? second, int regeneration = 0, int moveAllowance = 0)
    {
        var steps = StepsFor(type.Level, dynUpgLevel, level);

        // Only these four fields grow; every other field is copied unchanged from the type.
        var unit = type with
        {
            HitPoints = Grow(type.HitPoints, steps, first?.HitPoints, second?.HitPoints),
            Armor     = Grow(type.Armor,     steps, first?.Armor,     second?.Armor),
            XpKilled  = Grow(type.XpKilled,  steps, first?.XpKilled,  second?.XpKilled),
            XpNext    = Grow(type.XpNext,    steps, first?.XpNext,    second?.XpNext)
        };
        // Regeneration and move allowance are not in the type, so they grow from the given
        // arguments, which default to zero.
        return new GrownUnit(unit, level,
            Grow(regeneration, steps, first?.Regen, second?.Regen),
            Grow(moveAllowance, steps, first?.Move, second?.Move));
    }

    /// <summary>
    /// Атака юнита с учётом улучшений: инициатива растёт всегда, сила и урон —
    /// только если они положительны, лечение — если оно ненулевое.
    /// </summary>
    public static AttackType OfAttack(AttackType attack, GrowthSteps steps,
        DynUpgrade? first, DynUpgrade? second) => attack with
    {
        Initiative = Grow(attack.Initiative, steps, first?.Initiative, second?.Initiative),
        Power      = attack.Power > 0
            ? Grow(attack.Power, steps, first?.Power, second?.Power)
            : attack.Power,
        QtyDamage  = attack.QtyDamage > 0
            ? Grow(attack.QtyDamage, steps, first?.Damage, second?.Damage)
            : attack.QtyDamage,
        QtyHeal    = attack.QtyHeal != 0
            ? Grow(attack.QtyHeal, steps, first?.Heal, second?.Heal)
            : attack.QtyHeal
    };

    /// <summary>
    /// A missing upgrade adds nothing, so one or both may be null.
    /// </summary>
    private static int Grow(int value, GrowthSteps steps, int? first, int? second) =>
        value + steps.First * (first ?? 0) + steps.Second * (second ?? 0);
}
