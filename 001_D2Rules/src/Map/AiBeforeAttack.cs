using D2.Rules.Magic;

namespace D2.Rules.Map;

/// <summary>
/// Подготовка компьютера к атаке: по отношению сил <c>p</c> решается, готовиться ли заранее,
/// атаковать ли одному и какие категории заклинаний применить перед атакой.
/// </summary>
public static class AiBeforeAttack
{
    /// <summary>Порог подготовки, если цель — человек или нейтральная раса.</summary>
    public const double PrepareBelowGuarded = 0.75;

    /// <summary>Обычный порог подготовки.</summary>
    public const double PrepareBelow = 0.7;

    /// <summary>Порог слабости.</summary>
    public const double WeakStrength = 0.6;

    /// <summary>Шаг оценки.</summary>
    public const double ScoreStep = 1e-4f;

    /// <summary>Готовится ли компьютер: <c>p</c> ниже порога (<see cref="PrepareBelowGuarded"/> для человека
    /// или нейтральной расы, иначе <see cref="PrepareBelow"/>).</summary>
    public static bool Prepares(double p, bool targetHuman, bool targetRaceNeutral) =>
        p < (targetHuman || targetRaceNeutral ? PrepareBelowGuarded : PrepareBelow);

    /// <summary>Атакует ли в одиночку: без подготовки — всегда, иначе при <c>p</c> не ниже порога
    /// (<see cref="PrepareBelow"/> для нейтральной расы, не человека; иначе <see cref="WeakStrength"/>).</summary>
    public static bool AttackAlone(double p, bool passed, bool targetHuman, bool targetRaceNeutral) =>
        !passed || p >= (!targetHuman && targetRaceNeutral ? PrepareBelow : WeakStrength);

    /// <summary>Категории заклинаний перед атакой. Слабый подготовленный компьютер — только атакующие и
    /// лишь против отряда вне укрытия; иначе атакующие (отряд вне укрытия), призыв и, если подготовлен
    /// и сам вне укрытия, ослабление и усиление.</summary>
    public static IReadOnlyList<SpellCategory> SpellCategories(double p, bool passed, bool targetStackOutside, bool attackerOutside)
    {
        // A weak computer that prepared casts only attack spells, and none at all when the target
        // stack is under cover.
        if (p < WeakStrength && passed)
            return targetStackOutside ? [SpellCategory.Attack] : [];

        var categories = new List<SpellCategory>();
        // Attack spells need the target stack outside. Summoning is always included.
        if (targetStackOutside) categories.Add(SpellCategory.Attack);
        categories.Add(SpellCategory.Summon);
        // Lowering and boosting need both preparation and the attacker being outside.
        if (attackerOutside && passed) categories.AddRange([SpellCategory.Lower, SpellCategory.Boost]);
        return categories;
    }

    /// <summary>Запасной диапазон уровней <c>(1, minLevel − 1)</c> при подготовке и <c>minLevel ≥ 2</c>; иначе <c>null</c>.</summary>
    public static (int Min, int Max)? Fallback(int minLevel, bool passed) =>
        minLevel >= 2 && passed ? (1, minLevel - 1) : null;
}
