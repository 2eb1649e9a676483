namespace D2.Data.Map;

/// <summary>Растровая линия по алгоритму Брезенхейма.</summary>
public static class PixelLine
{
    /// <summary>Пиксельные смещения непрерывной линии единичной ширины от
    /// (<paramref name="x0"/>; <paramref name="y0"/>) до (<paramref name="x1"/>;
    /// <paramref name="y1"/>). Число смещений — <c>max(|dx|; |dy|) + 1</c>;
    /// смещения упорядочены от начала к концу при любом направлении линии.</summary>
    public static (int X, int Y)[] Points(int x0, int y0, int x1, int y1)
    {
        // Gives one point per step of the longer axis, plus the start. For example, (0,0) to (5,2)
        // gives 6 points.
        int total = Math.Max(Math.Abs(x0 - x1), Math.Abs(y0 - y1)) + 1;
        var points = new (int X, int Y)[total];
        int index = 0;
        int step = 1;
        int x = x0, y = y0, endX = x1, endY = y1;
        // The loops below only step y upward. A line that goes up is walked from its end instead,
        // and the array is filled backwards so it still reads from start to end.
        if (y0 > y1) // рисуем от конца к началу, заполняя массив с хвоста
        {
            (index, step, x, y, endX, endY) = (total - 1, -1, x1, y1, x0, y0);
        }
        int dx = endX - x;
        int dy = endY - y;
        int xStep = 1;
        // With dx of zero the x step never fires, because the error term stays negative. So the
        // sign chosen here does not matter in that case.
        if (dx <= 0)
        {
            xStep = -1;
            dx = -dx;
        }
        // The start point is written before the loop. Each loop runs exactly total - 1 times and
        // fills the rest.
        points[index] = (x, y);
        index += step;
        // When dx equals dy, the y-major branch is taken.
        if (dx > dy)
        {
            for (int d = 2 * dy - dx, i = 0; i < dx; ++i, index += step)
            {
                if (d >= 0)
                {
                    y += 1;
                    d += 2 * dy - 2 * dx;
                }
                else
                {
                    d += 2 * dy;
                }
                x += xStep;
                points[index] = (x, y);
            }
        }
        else
        {
            for (int d = 2 * dx - dy, i = 0; i < dy; ++i, index += step)
            {
                if (d >= 0)
                {
                    x += xStep;
                    d += 2 * dx - 2 * dy;
                }
                else
                {
                    d += 2 * dx;
                }
                y += 1;
                points[index] = (x, y);
            }
        }
        return points;
    }
}
