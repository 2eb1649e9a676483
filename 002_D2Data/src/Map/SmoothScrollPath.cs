namespace D2.Data.Map;

/// <summary>Пиксельные смещения плавного перехода камеры по линии
/// <see cref="PixelLine"/>: камера разгоняется от начала и замедляется у цели.</summary>
public static class SmoothScrollPath
{
    /// <summary>Нарастание шага после каждого взятого смещения.</summary>
    public const int StepGrowth = 4;
    /// <summary>Предел шага.</summary>
    public const int MaxStep = 128;
    /// <summary>Расстояние в клетках, от которого перелёт считается дальним.</summary>
    public const int FarCells = 2;

    /// <summary>Нужен ли перелёт из <paramref name="centre"/> к <paramref name="target"/>:
    /// при <paramref name="onlyIfFar"/> — лишь когда клетки удалены хотя бы на
    /// <see cref="FarCells"/> по одной из осей, иначе всегда.</summary>
    public static bool Wanted((int Cx, int Cy) centre, (int Cx, int Cy) target, bool onlyIfFar) =>
        !onlyIfFar ||
        Math.Abs(centre.Cx - target.Cx) >= FarCells ||
        Math.Abs(centre.Cy - target.Cy) >= FarCells;

    /// <summary>Смещения от (<paramref name="dx"/>; <paramref name="dy"/>) к нулю:
    /// первая половина линии берётся от начала, вторая — от конца, обе с шагом,
    /// нарастающим на <see cref="StepGrowth"/> до <see cref="MaxStep"/>.</summary>
    public static IReadOnlyList<(int Dx, int Dy)> Offsets(int dx, int dy)
    {
        // The line runs from the start offset to the origin, so the last point is always (0, 0).
        var all = PixelLine.Points(dx, dy, 0, 0);
        int total = all.Length;
        // For example, 11 points give a half of 5. The front pass covers indices 0 to 4 and the
        // back pass covers 5 to 10.
        int half = total / 2;
        var reading = new List<(int Dx, int Dy)>();
        int step = 0;
        int position = 0;
        // Index 0 is always taken. The step then grows 4, 8, 12, so the indices taken are 0, 4, 12
        // and so on.
        while (position < half)
        {
            reading.Add(all[position]);
            // Growth stops once the step reaches MaxStep. 128 is a multiple of 4, so the step
            // never goes past it.
            if (step < MaxStep) step += StepGrowth;
            position += step;
        }
        var writing = new List<(int Dx, int Dy)>();
        // The back pass starts at the last point, so the scroll always ends exactly on the target.
        position = total - 1;
        step = 0;
        while (position >= half)
        {
            writing.Add(all[position]);
            if (step < MaxStep) step += StepGrowth;
            position -= step;
        }
        // The back pass was collected from the target backwards, so it is reversed. With 11 points
        // the result is indices 0, 4, 6 and 10.
        writing.Reverse();
        return [.. reading, .. writing];
    }
}
