using D2.Rules.Map;

namespace D2.Data.Gfx;

/// <summary>
/// Геометрия грунта: ромбические клетки 64 на 32 точки в экранных координатах.
/// </summary>
public static class GroundGeometry
{
    /// <summary>Ширина экранного ромба клетки.</summary>
    public const int CellWidth = 64;

    /// <summary>Высота экранного ромба клетки.</summary>
    public const int CellHeight = 32;

    /// <summary>Сторона квадратного фрейма квантора.</summary>
    public const int PatternSize = 192;

    /// <summary>Левый верхний угол экранного прямоугольника клетки (x, y).</summary>
    public static (int X, int Y) CellOrigin(int x, int y) => ((x - y) * CellHeight, (x + y) * 16);

    /// <summary>
    /// Узел карты, чей ромб накрывает точку (<paramref name="worldX"/>, <paramref name="worldY"/>).
    /// Приближение по сетке уточняется проверкой ромбов самой клетки и её соседей.
    /// </summary>
    public static (int X, int Y) CellAt(double worldX, double worldY)
    {
        var u = (worldX - 32) / 64;
        var v = (worldY - 16) / 32;
        // This inverts CellOrigin around the cell centre (32, 16), giving x = u + v and y = v − u.
        // Near a diamond edge, rounding may pick a neighbour, hence the checks below. If none
        // covers the point, the estimate is returned.
        var estimate = ((int)Math.Round(u + v), (int)Math.Round(v - u));
        var px = (int)Math.Floor(worldX);
        var py = (int)Math.Floor(worldY);
        foreach (var (dx, dy) in new[] { (0, 0), (-1, 0), (1, 0), (0, -1), (0, 1) })
        {
            var cx = estimate.Item1 + dx;
            var cy = estimate.Item2 + dy;
            var (ox, oy) = CellOrigin(cx, cy);
            var row = py - oy;
            if (row < 0 || row >= CellHeight)
                continue;
            var (start, length) = Row(row);
            if (px - ox >= start && px - ox < start + length)
                return (cx, cy);
        }
        return estimate;
    }

    /// <summary>
    /// Начало и длина строки ромба клетки по номеру строки 0..31: к середине
    /// строка шире на 4 точки с каждым шагом, к низу так же сужается.
    /// </summary>
    public static (int Start, int Length) Row(int row)
    {
        // Row must be 0..31, and the top and bottom halves mirror each other. Row 0 starts at 30
        // and is 2 points wide, while rows 15 and 16 start at 0 and are 62 wide.
        var k = row < 16 ? row : 31 - row;
        return (30 - 2 * k, 2 + 4 * k);
    }

    /// <summary>Тип грунта тайла по виду поверхности и принадлежности земли.</summary>
    public static GroundType TypeOf(Tile tile) => tile.Ground switch
    {
        Ground.Water => GroundType.Water,
        Ground.Mountain => GroundType.Neutral,
        _ => tile.Terrain switch
        {
            1 => GroundType.Human,
            2 => GroundType.Dwarf,
            3 => GroundType.Heretic,
            4 => GroundType.Undead,
            6 => GroundType.Elf,
            _ => GroundType.Neutral,
        },
    };

    /// <summary>Двухбуквенный префикс изображений грунта по его типу.</summary>
    public static string Prefix(GroundType type) => type switch
    {
        GroundType.Black => "BL",
        GroundType.Water => "WA",
        GroundType.Neutral => "NE",
        GroundType.Heretic => "HE",
        GroundType.Undead => "UN",
        GroundType.Human => "HU",
        GroundType.Elf => "EL",
        _ => "DW",
    };
}

/// <summary>
/// Варианты изображений грунта: таблица 48 на 24 ячейки по 192 точки,
/// заполненная линейным конгруэнтным генератором от зерна карты.
/// </summary>
public sealed class GroundVariants
{
    const int Columns = 48;
    const int Rows = 24;
    readonly byte[] _table = new byte[Columns * Rows];

    public GroundVariants(uint mapSeed)
    {
        var state = mapSeed;
        for (var i = 0; i < _table.Length; i++)
            _table[i] = (byte)(Rand(ref state) % 10);
    }

    /// <summary>Один шаг линейного конгруэнтного генератора: 15 бит результата.</summary>
    public static int Rand(ref uint state)
    {
        // In an unchecked context the arithmetic wraps modulo 2^32, so the same seed always gives
        // the same table.
        state = state * 214_013 + 2_531_011;
        return (int)((state >> 16) & 0x7FFF);
    }

    /// <summary>Вариант изображения для экранной точки (x, y).</summary>
    public int At(int x, int y) => _table[Columns * ((y / 192 + Rows) % Rows) + (x / 192 + Columns) % Columns];
}
