namespace D2.Rules.Map;

/// <summary>
/// A null leadership makes units &gt;= leadership false, so moving into an empty cell is then never
/// refused by count.
/// </summary>
public static class GroupExchange
{
    /// <summary>Обмен разрешён.</summary>
    public const int Allowed = 0;
    /// <summary>Обмен запрещён.</summary>
    public const int Refused = 11;

    /// <summary>
    /// Проверка обмена: лидера не перемещают; в пустую ячейку (occupantIsLeader == null)
    /// нельзя, если число юнитов уже достигло лидерства.
    /// </summary>
    public static int Check(bool movedIsLeader, bool? occupantIsLeader, int? leadership, int units)
        => movedIsLeader || occupantIsLeader == true || (occupantIsLeader is null && units >= leadership) ? Refused : Allowed;
}
