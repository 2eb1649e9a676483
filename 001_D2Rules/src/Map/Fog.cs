using System.Collections.Generic;

namespace D2.Rules.Map;

/// <summary>
/// Туман войны игрока: <c>bool[x, y]</c> размером с карту, <c>true</c> — клетка скрыта.
/// </summary>
public static class Fog
{
    /// <summary>Туман, под которым скрыта вся карта.</summary>
    public static bool[,] Empty(int size)
    {
        var fog = new bool[size, size];
        for (var x = 0; x < size; x++)
            for (var y = 0; y < size; y++)
                fog[x, y] = true;
        return fog;
    }

    /// <summary>
    /// Открывает клетки вокруг (x, y) в радиусе обзора заданной формы; пишет в
    /// <paramref name="fog"/> на месте, клетки за краем карты пропускаются.
    /// </summary>
    public static void Reveal(bool[,] fog, int x, int y, int radius, FogShape shape)
    {
        ArgumentNullException.ThrowIfNull(fog);
        for (var i = Math.Max(0, x - radius); i <= Math.Min(fog.GetLength(0) - 1, x + radius); i++)
            for (var j = Math.Max(0, y - radius); j <= Math.Min(fog.GetLength(1) - 1, y + radius); j++)
                if (InSight(i - x, j - y, radius, shape))
                    fog[i, j] = false;
    }

    /// <summary>
    /// Видна ли клетка со смещением (dx, dy) из точки обзора радиуса <paramref name="radius"/>:
    /// квадрат — по большему из смещений; круг — dx²+dy² ≤ r²; ромб — |dx|+|dy| ≤ r;
    /// квадрат без углов — квадрат без четырёх угловых клеток (при r > 0).
    /// </summary>
    public static bool InSight(int dx, int dy, int radius, FogShape shape)
    {
        int ax = Math.Abs(dx), ay = Math.Abs(dy);
        if (Math.Max(ax, ay) > radius) return false;
        return shape switch
        {
            FogShape.Circle => ax * ax + ay * ay <= radius * radius,
            FogShape.Diamond => ax + ay <= radius,
            FogShape.SquareNoCorners => radius == 0 || ax != radius || ay != radius,
            _ => true,
        };
    }

    /// <summary>
    /// Радиус обзора отряда: обзор типа его лидера (<paramref name="scoutByType"/>) с поправками
    /// модификаторов лидера (<see cref="Units.EffectiveStats.OfStack"/>); без лидера на карте или
    /// без его типа в таблице — <paramref name="fallback"/>.
    /// </summary>
    public static int Radius(MapStack stack, MapState map, IReadOnlyDictionary<string, int> scoutByType, int fallback = 1,
        IReadOnlyDictionary<string, Units.Modifier>? modifiers = null)
    {
        ArgumentNullException.ThrowIfNull(stack);
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(scoutByType);
        return map.Units.TryGetValue(stack.LeaderId, out var leader) && scoutByType.TryGetValue(leader.TypeId, out var scout)
            ? Units.EffectiveStats.OfStack(Movement.Chain(leader, modifiers), 0, scout, 0).ScoutingRange
            : fallback;
    }
}
