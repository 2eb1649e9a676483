namespace D2.Data.Ui;

/// <summary>
/// Растяжка логического экрана 800×600 под окно.
/// <paramref name="StageWidth"/>×<paramref name="StageHeight"/> — размер экрана-холста; он рисуется со
/// <see cref="Scale"/> и смещением <paramref name="X"/>, <paramref name="Y"/>; <paramref name="Filtered"/> — растягивать с фильтрацией.
/// </summary>
public readonly record struct ScreenFit(int StageWidth, int StageHeight, float Scale, int X, int Y, bool Filtered)
{
    /// <summary>Логический размер UI-экрана.</summary>
    public const int DesignWidth = 800;
    public const int DesignHeight = 600;
    private const float Epsilon = 1e-4f;
    /// <summary>Потолок растяжки по кратным.</summary>
    public const int MaxStageScale = 6;

    /// <summary>
    /// Example for 1920×1080: raw is 1.8. Integer gives a 1067×600 stage drawn 1:1 at (426, 240).
    /// Sharp gives a 2133×1200 stage drawn at 0.9 from (0, 0), filtered.
    /// </summary>
    public static ScreenFit For(int width, int height, ScreenScaling mode)
    {
        // A zero or negative size gets a stage of at least 1×1 and never reaches the divisions
        // below.
        if (width <= 0 || height <= 0) return new ScreenFit(Math.Max(1, width), Math.Max(1, height), 1f, 0, 0, false);
        if (mode == ScreenScaling.Nearest) return new ScreenFit(width, height, 1f, 0, 0, false);

        var raw = Math.Min(width / (float)DesignWidth, height / (float)DesignHeight);
        // Окно меньше логического экрана: целое кратное не помещается, берём «резкий» режим.
        if (mode == ScreenScaling.Integer && raw < 1f - Epsilon) mode = ScreenScaling.Sharp;

        // Epsilon absorbs float error: 2.00001 stays 2 under Ceiling, and 1.99999 becomes 2 under
        // Floor.
        var scale = mode == ScreenScaling.Sharp
            ? Math.Clamp((int)Math.Ceiling(raw - Epsilon), 1, MaxStageScale)
            : Math.Max(1, (int)Math.Floor(raw + Epsilon));

        // This is an exact integer test, true for 4:3 or taller windows. Width becomes the design
        // multiple and height follows the window's aspect.
        var byWidth = width * DesignHeight <= height * DesignWidth;
        var stageW = byWidth ? DesignWidth * scale : (int)Math.Round((double)width * DesignHeight * scale / height);
        var stageH = byWidth ? (int)Math.Round((double)height * DesignWidth * scale / width) : DesignHeight * scale;
        // Sharp fits the stage to the window along the fixed axis. Integer draws it 1:1, centered.
        var outScale = mode == ScreenScaling.Sharp ? (byWidth ? (float)width / stageW : (float)height / stageH) : 1f;
        var x = (int)Math.Round((width - stageW * outScale) / 2f);
        var y = (int)Math.Round((height - stageH * outScale) / 2f);
        return new ScreenFit(stageW, stageH, outScale, x, y, mode == ScreenScaling.Sharp && Math.Abs(outScale - 1f) > Epsilon);
    }

    /// <summary>Имя режима из настройки; неизвестное — null, вызывающий берёт свой дефолт.</summary>
    public static ScreenScaling? Parse(string? name) => name?.Trim().ToLowerInvariant() switch
    {
        "sharp" => ScreenScaling.Sharp,
        "integer" => ScreenScaling.Integer,
        "nearest" => ScreenScaling.Nearest,
        _ => null
    };
}
