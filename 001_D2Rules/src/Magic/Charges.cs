namespace D2.Rules.Magic;

/// <summary>Заряды талисмана: запись <c>CMidTalismanCharges</c> теряет по заряду за сражение, талисман без зарядов уничтожен.</summary>
public static class Charges
{
    /// <summary>Заряды после сражения: −1, если талисман применялся; без зарядов — исключение, записи уже нет.</summary>
    public static int TalismanAfterBattle(int charges, bool applied) => charges switch
    {
        > 0 => applied ? charges - 1 : charges,
        _ => throw new ArgumentOutOfRangeException(nameof(charges), charges,
            "у талисмана без зарядов записи CMidTalismanCharges нет — он уничтожен ещё в прошлом бою"),
    };

    /// <summary>Талисман без зарядов уничтожен.</summary>
    public static bool Destroyed(int charges) => charges <= 0;
}
