namespace D2.Data.Map;

/// <summary>Шаг отряда на карте: частота тика <see cref="AnimClock.StackWalk"/>.</summary>
public static class StackWalk
{
    /// <summary>Пиксели за тик на дефолтной скорости.</summary>
    public const int BasePixels = 14;

    public const bool SmoothScroll = true;

    public static int KeyframeMs(bool smooth = true) => AnimClock.PeriodMs(AnimClock.StackWalk(smooth));

    /// <summary>Пиксельный прошаг за ключевой кадр: speedFactor * 14 px, и вдвое меньше при сглаживании.</summary>
    public static int PixelsPerKeyframe(float speedFactor, bool smooth = true)
    {
        // Clamping to 0.01 keeps a zero or negative speed from producing a negative step. Example:
        // speed 1.5 gives round(21.0) = 21, or 10 when smoothed.
        int raw = (int)Math.Round(BasePixels * Math.Max(0.01f, speedFactor));
        if (smooth)
        {
            raw /= 2;
        }

        // Floor of 1 keeps the step nonzero. Example: speed 0.05 gives round(0.7) = 1, halved to
        // 0, and raised back to 1.
        return Math.Max(1, raw);
    }

    /// <summary>
    /// Ключевые смещения пути: каждая <paramref name="pixelsPerKeyframe"/>-я точка из <see cref="PixelLine"/>
    /// среди первых <c>max(|dx|,|dy|)</c>.
    /// </summary>
    public static IReadOnlyList<(int Dx, int Dy)> Keyframes(int dx, int dy, int pixelsPerKeyframe)
    {
        // A period of 0 or less would stall the loop, so it is forced to at least 1.
        int period = Math.Max(1, pixelsPerKeyframe);
        int major = Math.Max(Math.Abs(dx), Math.Abs(dy));
        if (major == 0)
        {
            return [(0, 0)];
        }

        (int Dx, int Dy)[] path = PixelLine.Points(0, 0, dx, dy);
        // Capacity is the key count rounded up. Example: major 10, period 3 gives keys at steps 0,
        // 3, 6 and 9, so (10 + 2) / 3 = 4.
        var keys = new List<(int, int)>((major + period - 1) / period);
        for (int step = 0; step < major; step += period)
        {
            keys.Add(path[step]);
        }

        return keys;
    }
}
