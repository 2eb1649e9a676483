namespace D2.Rules.Map;

/// <summary>Одна попытка лечения/воскрешения: выживший HP плюс остаток казны.</summary>
public sealed record HealResult(int Hp, Bank Purse, string? Refused = null);

/// <summary>
/// Лечение и воскрешение юнитов в Храме.
/// </summary>
public static class Healing
{
    /// <summary>Категория Храма в таблице построек.</summary>
    public const int TempleCategory = 1;

    /// <summary>Есть ли среди построек игрока Храм.</summary>
    public static bool HasTemple(IEnumerable<string> buildings, IReadOnlyDictionary<string, BuildingType> catalog)
        => buildings.Any(b => catalog.TryGetValue(b, out var t) && t.Category == TempleCategory);

    /// <summary>
    /// Проверка возможности воскрешения: юнит мёртв, казны хватает, есть Храм и отряд в укреплении.
    /// </summary>
    public static ReviveCheck CheckRevive(int hp, Bank purse, Bank price, bool hasTemple, bool insideFort)
    {
        // The checks run in this order and the first failure is returned. A dead unit with no
        // money reports NotEnoughBank even without a temple.
        if (hp > 0) return ReviveCheck.Alive;
        if (Treasury.Affordable(purse, price) < 1) return ReviveCheck.NotEnoughBank;
        if (!hasTemple) return ReviveCheck.NoTemple;
        return insideFort ? ReviveCheck.Ok : ReviveCheck.NotInFort;
    }

    /// <summary>Воскрешение с 1 HP за указанную цену.</summary>
    public static HealResult Revive(int hp, Bank price, Bank purse, bool hasTemple, bool insideFort)
    {
        var code = CheckRevive(hp, purse, price, hasTemple, insideFort);
        // A refusal returns the HP and purse unchanged. Success sets HP to 1 and charges the
        // price.
        return code is ReviveCheck.Ok
            ? new HealResult(1, Treasury.Pay(purse, price))
            : new HealResult(hp, purse, $"воскрешение отказано: код {(int)code} ({code})");
    }

    /// <summary>
    /// Лечение живого юнита на столько HP, на сколько хватает казны, но не выше максимума.
    /// </summary>
    public static HealResult Heal(int hp, int hpMax, Bank rate, Bank purse, bool hasTemple, bool insideFort)
    {
        if (hp <= 0) return new HealResult(hp, purse, "мёртвого не лечат — сначала воскрешение");
        if (hp >= hpMax) return new HealResult(hp, purse, "юнит здоров");
        if (!hasTemple) return new HealResult(hp, purse, "у игрока нет Храма");
        if (!insideFort) return new HealResult(hp, purse, "отряд не в укреплении");
        // The missing HP is passed as the most that may be bought; for example, a unit at 7 of 10
        // asks for at most 3.
        var buy = Treasury.Heal(rate, hpMax - hp, purse);
        // Money is not checked up front, so a purse that cannot pay shows up as zero points
        // bought.
        return buy.Points == 0
            ? new HealResult(hp, purse, "казны не хватает ни на один HP")
            : new HealResult(hp + buy.Points, Treasury.Pay(purse, buy.Cost));
    }
}
