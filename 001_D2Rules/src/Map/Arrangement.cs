namespace D2.Rules.Map;

/// <summary>Линия расстановки.</summary>
public enum ArrangeLine { Big, Melee, Back }

/// <summary>Роль при расстановке.</summary>
public enum ArrangeRole { Sideshow, Archer, Support, Other, ShortRanged, Caster }

/// <summary>
/// Юнит в очереди расстановки: id, очки (вес сортировки, см. <see cref="GroupArrange.Sorted"/>),
/// линия и роль. Большой юнит — тот, чья линия <see cref="ArrangeLine.Big"/>: он занимает пару ячеек.
/// </summary>
public sealed record ArrangeUnit(string Id, double Score, ArrangeLine Line, ArrangeRole Role)
{
    public bool Big => Line is ArrangeLine.Big;
}
