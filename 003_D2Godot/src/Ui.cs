using System;
using System.Collections.Generic;
using System.IO;
using D2.Data.Ui;
using Godot;

namespace D2.Godot;

public partial class StageHub : Node
{
    public Action<InputEvent>? OnInput { get; set; }
    public Action<InputEvent>? OnUnhandled { get; set; }

    public override void _Input(InputEvent @event) => OnInput?.Invoke(@event);

    public override void _UnhandledInput(InputEvent @event)
        => OnUnhandled?.Invoke(@event);
}

// Ресурсы ui.json: один декод и один FontFile на файл на весь пробег.
public static class UiArt
{
    // Бюджет кэша картинок в байтах.
    public const long ImageLimitBytes = 256L * 1024 * 1024;

    private static readonly Dictionary<string, (Image? Image, string? Problem)> _images
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by image reference and cleared with the images, so a texture never outlives its entry
    /// in the budget.
    /// </summary>
    private static readonly Dictionary<Image, ImageTexture> _textures = [];
    private static readonly Dictionary<string, FontFile> _faces
        = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<(string Path, int Size, int Line, Color Color), LabelSettings> _settings = [];
    private static readonly Dictionary<(string File, int Size, Color Color, Color Outline), LabelSettings>
        _outlined = [];
    private static long _bytes;

    // Забыть кэш картинок и текстур.
    public static void ForgetImages()
    {
        _images.Clear();
        _textures.Clear();
        _bytes = 0;
    }

    public static int Images => _images.Count;

    public static bool TryImage(string frame, out Image? image, out string? problem)
    {
        // True also for a cached failure, where the image is null and the problem is set.
        var found = _images.TryGetValue(frame, out var known);
        (image, problem) = known;
        return found;
    }

    // Запоминает кадр (или отказ); при переходе за бюджет сначала
    // сбрасывает кэш.
    public static Image? Remember(string frame, Image? image, string? problem)
    {
        long size = image?.GetDataSize() ?? 0;
        // Over budget, both images and textures are dropped, then this frame is stored alone. A
        // single frame larger than the limit is still kept, so the byte count can exceed the
        // budget until the next reset.
        if (_bytes + size > ImageLimitBytes)
        {
            _images.Clear();
            _textures.Clear();
            _bytes = 0;
        }
        // A failure is cached too, with a null image and zero size, so a missing frame is not
        // decoded again.
        _images[frame] = (image, problem);
        _bytes += size;
        return image;
    }

    public static ImageTexture Texture(Image image)
    {
        if (!_textures.TryGetValue(image, out var texture))
            _textures[image] = texture = ImageTexture.CreateFromImage(image);
        return texture;
    }

    // Начертание из ui.json, общее для всех строк с тем же файлом.
    public static FontFile Face(UiFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        // Keyed by file name only: a fallback face is cached under the main file, and all sizes
        // share one face.
        return _faces.TryGetValue(font.File, out var known)
            ? known
            : _faces[font.File] = LoadFace(font);
    }

    // Нет файла шрифта, но задан запасной — сообщаем и грузим запасной.
    public static FontFile LoadFace(UiFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        var path = FontPath(font.File);
        // The fallback is used only when the file is missing. Any other load error throws
        // IOException from LoadFile.
        if (!File.Exists(path) && font.Fallback is { } clause)
        {
            GD.PrintErr($"шрифт {font.File}: нет файла {path} — рисуется запасным {clause} "
                      + "(шрифты приносит шаг импорта fonts)");
            return LoadFile(clause);
        }
        return LoadFile(font.File);
    }

    // Битмапный атлас: «.fnt» или «.font».
    public static bool IsBitmap(string file)
        => file.EndsWith(".fnt", StringComparison.OrdinalIgnoreCase)
        || file.EndsWith(".font", StringComparison.OrdinalIgnoreCase);

    // Путь «assets/…» ведёт в каталог ресурсов, если он задан; прочее — от корня.
    public static string FontPath(string file)
    {
        ArgumentNullException.ThrowIfNull(file);
        const string Prefix = "assets/";
        var normalized = file.Replace(Path.DirectorySeparatorChar, '/');
        // For example, with an assets root set, "assets/fonts/a.fnt" resolves to fonts/a.fnt under
        // that root.
        return normalized.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) && GameData.AssetsRoot.Length > 0
            ? Path.GetFullPath(Path.Combine(GameData.AssetsRoot, normalized[Prefix.Length..]))
            : GameData.FromRoot(file);
    }

    private static FontFile LoadFile(string file)
    {
        var face = new FontFile();
        var path = FontPath(file);
        if (IsBitmap(file))
        {
            var error = face.LoadBitmapFont(path);
            if (error != Error.Ok)
                throw new IOException($"шрифт {file}: {error}");
            // Битмапный атлас рисуется без субпиксельных сдвигов.
            face.SubpixelPositioning = TextServer.SubpixelPositioning.Disabled;
            return face;
        }
        var code = face.LoadDynamicFont(path);
        if (code != Error.Ok)
            throw new IOException($"шрифт {file}: {code}");
        return face;
    }

    public static LabelSettings Settings(UiFont font, Color color)
    {
        ArgumentNullException.ThrowIfNull(font);
        var key = (font.File, font.Size, font.Line, color);
        if (_settings.TryGetValue(key, out var known)) return known;
        var face = Face(font);
        return _settings[key] = new LabelSettings
        {
            Font = face,
            FontSize = font.Size,
            FontColor = color,
            LineSpacing = LineSpacing(face, font),
        };
    }

    // Настройки с обводкой: восемь теней со сдвигом на пиксель вокруг
    // строки, по одной на каждое направление.
    public static LabelSettings Outlined(UiFont font, Color color, Color outline)
    {
        ArgumentNullException.ThrowIfNull(font);
        // Line is not in the key and no line spacing is set, unlike the plain settings.
        var key = (font.File, font.Size, color, outline);
        if (_outlined.TryGetValue(key, out var known)) return known;
        var settings = new LabelSettings
        {
            Font = Face(font),
            FontSize = font.Size,
            FontColor = color,
        };
        var slot = 0;
        for (var dy = -1; dy <= 1; dy++)
            for (var dx = -1; dx <= 1; dx++)
            {
                if (dx == 0 && dy == 0)
                    continue;
                // Adding with -1 appends, so slot matches the new shadow's index. Offsets run from
                // (-1,-1) to (1,1), with (0,0) skipped, giving eight shadows.
                settings.AddStackedShadow(-1);
                settings.SetStackedShadowOffset(slot, new Vector2(dx, dy));
                settings.SetStackedShadowColor(slot, outline);
                settings.SetStackedShadowOutlineSize(slot, 0);
                slot++;
            }
        return _outlined[key] = settings;
    }

    // Шаг строки в пикселях: 0 — прямой из шрифта, иначе как задано.
    public static int LineStep(UiFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        // For example, a font height of 13.4 gives a step of 14.
        return font.Line > 0
            ? font.Line
            : (int)Mathf.Ceil(Face(font).GetHeight(font.Size));
    }

    // Ставит метку в рамку с выравниванием по вертикали и возвращает
    // выставленный сдвиг сверху.
    public static int Place(Label label, Rect2 box, UiVAlign v, int step)
    {
        ArgumentNullException.ThrowIfNull(label);
        // Width is set before counting lines so wrapping follows the box. Empty text counts as
        // zero lines.
        label.VerticalAlignment = VerticalAlignment.Top;
        label.Size = new Vector2(box.Size.X, box.Size.Y);
        var lines = label.Text.Length == 0 ? 0 : label.GetLineCount();
        var top = UiTextBlock.Top((int)box.Size.Y, lines, step, v);
        label.Position = box.Position + new Vector2(0, top);
        // Never shorter than the text block, so a block taller than what remains of the box is not
        // clipped.
        label.Size = new Vector2(box.Size.X, Math.Max(box.Size.Y - top,
            UiTextBlock.Height(lines, step)));
        return top;
    }

    // Добавка к межстрочному расстоянию: заданный шаг минус высота шрифта,
    // 0 — если шаг не задан.
    public static float LineSpacing(Font face, UiFont font)
    {
        ArgumentNullException.ThrowIfNull(face);
        ArgumentNullException.ThrowIfNull(font);
        // For example, a step of 18 with a font height of 14.5 adds 3.5.
        return font.Line > 0 ? font.Line - face.GetHeight(font.Size) : 0;
    }
}

// Блок строк в рамке: сдвиг сверху по выравниванию и высота.
public static class UiTextBlock
{
    // Сдвиг блока из lines строк по step пикселей в рамке высотой boxHeight; не выше верха рамки.
    // For example, a 100 px box with 3 lines of 20 gives 0, 20 and 40 for Top, Center and Bottom.
    public static int Top(int boxHeight, int lines, int step, UiVAlign v)
    {
        var free = boxHeight - Height(lines, step);
        return Math.Max(0, v switch
        {
            UiVAlign.Center => free / 2,
            UiVAlign.Bottom => free,
            _ => 0,
        });
    }

    // Высота блока: строки по шагу.
    public static int Height(int lines, int step) => Math.Max(0, lines) * step;
}
