using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using D2.Data.Gfx;
using D2.Data.Ui;
using D2.Data.Ui.Windows;
using Godot;

namespace D2.Godot;

public partial class UiScreenView : Node2D
{
    /// <summary>Указатель сдвинулся, нажат или отпущен (и после клавиши): владелец разбирает просьбы логики.</summary>
    public event Action? Pointed;

    /// <summary>Левая кнопка отпущена; точка — в координатах экрана.</summary>
    public event Action<int, int>? Released;

    /// <summary>Курсор инструмента или картинка переноса сменились; аргумент — курсор инструмента.</summary>
    public event Action<string?>? DragCursorChanged;

    /// <summary>Курсор инструмента окна под указателем; null — обычный.</summary>
    public string? DragCursor { get; private set; }

    /// <summary>Картинка, которую окно тащит под курсором; null — ничего не тащится.</summary>
    public Image? DragImage { get; private set; }

    /// <summary>Элементы, чей кадр не нашёлся при последней перерисовке: «id:кадр».</summary>
    public IReadOnlyCollection<string> MissingFrames =>
        [.. _missing.Select(p => $"{p.Key}:{p.Value}").Order(StringComparer.Ordinal)];

    /// <summary>Видимые рамки переноса (DRAGDROP_…): «id:кадр».</summary>
    public IReadOnlyList<string> DropFrameSprites() =>
        [.. _sprites.Where(p => p.Value.Visible && ((string)p.Value.GetMeta(FrameMeta, "")).Contains("DRAGDROP_", StringComparison.Ordinal))
            .Select(p => $"{p.Key}:{(string)p.Value.GetMeta(FrameMeta, "")}")
            .Order(StringComparer.Ordinal)];

    /// <summary>Логика поменяла состояние — перерисовать.</summary>
    public void Sync() => Refresh();

    /// <summary>
    /// Вписывает холст <paramref name="design"/> в <paramref name="host"/> одним масштабом по меньшей
    /// стороне и по центру. Example: 1000×600 for 800×600 gives scale 1 at (100, 0).
    /// </summary>
    public static (Vector2 At, float Scale) Letterbox(Vector2 host, Vector2 design)
    {
        if (design.X <= 0 || design.Y <= 0)
            return (Vector2.Zero, 1f);
        var scale = Mathf.Min(host.X / design.X, host.Y / design.Y);
        return ((host - design * scale) / 2f, scale);
    }

    /// <summary>Угол экрана в его координатах: прямоугольники элементов заданы от угла описания.</summary>
    private static Vector2I Origin(UiScreen screen) => new(screen.Design.X, screen.Design.Y);

    /// <summary>Кадры одного экрана в порядке рисования и отказы.</summary>
    private struct FrameBatch
    {
        public List<Frame> frames;
        public List<string> skipped;
        public Vector2I origin;
    }

    // ---------------------------------------------------------------------
    //  Ввод
    // ---------------------------------------------------------------------

    public override void _UnhandledInput(InputEvent @event)
    {
        if (_root == null || !IsVisibleInTree())
            return;
        var window = Logic as IWindowLogic;
        var handled = false;
        switch (@event)
        {
            case InputEventKey { Pressed: true } key:
            {
                IReadOnlyList<UiEvent> events = [];
                var c = (char)key.Unicode;
                // A printable character goes to the focused field; a bare character (scripted
                // "type") always does. Everything else is a virtual key.
                if (key.Unicode > 0 && !char.IsControl(c) && (_state.Focused != null || VirtualKey(key.Keycode) is null))
                    events = _state.Type(c);
                else if (VirtualKey(key.Keycode) is { } vk)
                {
                    // A window that takes the key keeps it from the hotkeys.
                    var taken = false;
                    if (window != null) Guarded(() => taken = window.Key(vk, _state), "клавиша");
                    if (!taken) events = _state.Key(vk);
                    handled = taken;
                }
                handled |= events.Count > 0;
                Dispatch(events, true);
                break;
            }
            case InputEventMouseMotion motion:
            {
                var (x, y) = ToUi(motion.Position);
                _state.Move(x, y);
                TipMove(x, y);
                if (window != null) Guarded(() => window.Motion(x, y, _state), "движение");
                Refresh();
                UpdateDrag(x, y);
                break;
            }
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } button:
            {
                var (x, y) = ToUi(button.Position);
                handled = Inside(x, y, window);
                HideTip();
                if (button.Pressed)
                {
                    var events = _state.Press(x, y, button.DoubleClick);
                    if (window != null)
                        Guarded(() => { if (button.DoubleClick) window.DoubleClick(x, y, _state); else window.Press(x, y, _state); }, "нажатие");
                    Dispatch(events);
                }
                else
                {
                    var events = _state.Release(x, y);
                    if (window != null) Guarded(() => window.Release(x, y, _state), "отпускание");
                    Dispatch(events);
                    Released?.Invoke(x, y);
                }
                UpdateDrag(x, y);
                break;
            }
            case InputEventMouseButton { ButtonIndex: MouseButton.Right } button:
            {
                var (x, y) = ToUi(button.Position);
                handled = Inside(x, y, window);
                if (window != null)
                    Guarded(() => { if (button.Pressed) window.RightPress(x, y, _state); else window.RightRelease(x, y, _state); }, "правая кнопка");
                Refresh();
                break;
            }
            case InputEventMouseButton { ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown, Pressed: true } wheel:
            {
                // A wheel notch acts as the Up/Down key: lists scroll through their arrow buttons'
                // hotkeys.
                var (x, y) = ToUi(wheel.Position);
                var events = _state.Key(wheel.ButtonIndex == MouseButton.WheelUp ? VkUp : VkDown);
                handled = events.Count > 0 && Inside(x, y, window);
                Dispatch(events);
                break;
            }
            default:
                return;
        }
        Pointed?.Invoke();
        if (handled && IsInsideTree())
            GetViewport().SetInputAsHandled();
    }

    /// <summary>Точка окна → координаты экрана (с углом описания).</summary>
    private (int X, int Y) ToUi(Vector2 at)
    {
        var local = (_root!.GetGlobalTransformWithCanvas().AffineInverse() * at).Floor();
        var origin = Origin(_state.Screen);
        return ((int)local.X + origin.X, (int)local.Y + origin.Y);
    }

    /// <summary>Нажатие принадлежит экрану: под ним живой элемент, а у окна — любая его точка.</summary>
    private bool Inside(int x, int y, IWindowLogic? window)
    {
        var design = _state.Screen.Design;
        return _state.ElementAt(x, y) != null
            || (window != null && x >= design.X && x < design.Right && y >= design.Y && y < design.Bottom);
    }

    /// <summary>События экрана: в журнал, в логику, перерисовка и подписчикам.</summary>
    private void Dispatch(IReadOnlyList<UiEvent> events, bool hotkey = false)
    {
        if (events.Count == 0)
        {
            Refresh();
            return;
        }
        _events.AddRange(events);
        TraceClicks(events, hotkey);
        // Allows is the owner's business (a refused element takes no transition); the logic
        // still sees every event.
        foreach (var e in events)
        {
            if (Logic is { } logic)
                Guarded(() => logic.Handle(e, _state), "событие " + e.Element);
        }
        Refresh();
        Fired?.Invoke(events);
    }

    /// <summary>Курсор инструмента и тащимая картинка окна; при смене — DragCursorChanged.</summary>
    private void UpdateDrag(int x, int y)
    {
        if (Logic is not IWindowLogic window)
            return;
        string? cursor = null;
        string key = "";
        Guarded(() => { cursor = window.ToolCursor(x, y, _state); key = window.DragImage ?? ""; }, "курсор");
        if (cursor == DragCursor && key == DragImageKey)
            return;
        DragCursor = cursor;
        if (key != DragImageKey)
        {
            DragImageKey = key;
            DragImage = key.Length == 0 ? null : FrameImage(key, out _);
        }
        DragCursorChanged?.Invoke(cursor);
    }

    // ---------------------------------------------------------------------
    //  Узлы экрана
    // ---------------------------------------------------------------------

    private void BuildNodes(UiScreen screen, List<Frame> frames)
    {
        _root = new Node2D { Name = "Screen" };
        AddChild(_root);
        BuildSprites(_root, screen, frames);
        BuildCards(_root, screen);
        BuildTexts(_root, screen);
        Place();
        if (!_sizeHooked && IsInsideTree())
        {
            GetViewport().SizeChanged += Place;
            _sizeHooked = true;
        }
        // A hosted view is refreshed after its logic opened; a command-line render needs its
        // texts and frames now.
        if (Hosted == null)
            Refresh();
    }

    public override void _ExitTree()
    {
        if (!_sizeHooked)
            return;
        GetViewport().SizeChanged -= Place;
        _sizeHooked = false;
    }

    /// <summary>
    /// Экран вписывается в окно: холст хозяина <see cref="SlotHost"/> вписан целиком, экран стоит на
    /// нём в <see cref="SlotAt"/>, а без места — в углу своего описания. Экран больше хозяина
    /// расширяет холст. Example: an 800×600 host in a 1000×600 window, a window at (200,150) lands at
    /// (300,150) with scale 1.
    /// </summary>
    private void Place()
    {
        if (_root == null || !IsInsideTree())
            return;
        var view = GetViewport().GetVisibleRect().Size;
        var origin = Origin(_state.Screen);
        var slot = SlotAt ?? new Vector2(origin.X, origin.Y);
        var host = new Vector2(Math.Max(SlotHost.X, slot.X + _design.X), Math.Max(SlotHost.Y, slot.Y + _design.Y));
        var (corner, scale) = Letterbox(view, host);
        _root.Position = corner + slot * scale;
        _root.Scale = new Vector2(scale, scale);
    }

    /// <summary>Кадры экрана для снимка: подложка, фон, затем элементы в порядке описания.</summary>
    private void Collect(UiScreen screen, List<Frame> frames, List<string> skipped)
    {
        var origin = Origin(screen);
        var batch = new FrameBatch { frames = frames, skipped = skipped, origin = origin };
        AddFrame(UnderlayId, _state.Underlay ?? "", origin, null, ref batch);
        AddFrame("BACKGROUND", _state.Background ?? "", origin, null, ref batch);
        foreach (var e in screen.Elements.Where(e => e.Kind is UiKind.Image or UiKind.Button or UiKind.Toggle))
            AddFrame(e.Id, _state.Frame(e.Id) ?? "", new Vector2I(e.Rect.X, e.Rect.Y), e, ref batch);
    }

    /// <summary>Счёт текстов экрана: ссылки на строки, найденные, нарисованные подписи и неизвестное разметке.</summary>
    private TextStats CollectText(UiScreen screen, List<Caption> captions)
    {
        int ids = 0, resolved = 0;
        var missing = new List<string>();
        var unknown = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var e in screen.Elements)
        {
            if (e.TextId is not { Length: > 0 } id)
                continue;
            ids++;
            if (!_strings.TryGetValue(id, out var markup))
            {
                missing.Add(id);
                continue;
            }
            resolved++;
            var style = UiTextStyle.Parse(markup, UiTextStyle.Parse(e.Style ?? ""));
            unknown.UnionWith(style.Unknown);
            if (!_fonts.Knows(style.Font))
                unknown.Add(style.Font);
            if (e.Kind == UiKind.Text && style.Text.Length > 0)
                captions.Add(new Caption(e, style, style.Text));
        }
        return new TextStats(ids, resolved, missing, captions.Count, [.. unknown]);
    }

    /// <summary>Снимок экрана из кадров: обычные ложатся поверх, «+» — сложением.</summary>
    private static Image Compose(UiScreen screen, List<Frame> frames)
    {
        var canvas = Image.CreateEmpty(Math.Max(1, screen.Design.Width), Math.Max(1, screen.Design.Height), false, Image.Format.Rgba8);
        foreach (var frame in frames)
        {
            var art = frame.Image.GetFormat() == Image.Format.Rgba8 ? frame.Image : Converted(frame.Image);
            if (frame.Additive)
                canvas = Added(canvas, art, frame.At);
            else
                canvas.BlendRect(art, new Rect2I(Vector2I.Zero, art.GetSize()), frame.At);
        }
        return canvas;
    }

    /// <summary>Доли пикселей: чистого пурпура (фон без кадра) и непрозрачных.</summary>
    private static (double Magenta, double Opaque) Shares(Image image)
    {
        var data = (image.GetFormat() == Image.Format.Rgba8 ? image : Converted(image)).GetData();
        var pixels = data.Length / 4;
        if (pixels == 0)
            return (0, 0);
        long magenta = 0, opaque = 0;
        for (var i = 0; i < data.Length; i += 4)
        {
            if (data[i + 3] == 0)
                continue;
            opaque++;
            if (data[i] == 255 && data[i + 1] == 0 && data[i + 2] == 255)
                magenta++;
        }
        return ((double)magenta / pixels, (double)opaque / pixels);
    }

    /// <summary>
    /// Сверка чернил: каждая гарнитура рисует образец в картинку через <see cref="UiTextRaster"/>;
    /// ноль закрашенных пикселей — провал. «--ink текст» задаёт свой образец.
    /// </summary>
    private void InkCheck(string[] args)
    {
        var sample = MapSource.Arg(args, "--ink") is { Length: > 0 } given && !given.StartsWith("--", StringComparison.Ordinal)
            ? given : LineSample;
        var ok = true;
        foreach (var (face, font) in GameData.Fonts.Faces.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            var settings = UiArt.Settings(font, Colors.Black);
            var label = new Label { Text = sample, LabelSettings = settings, AutowrapMode = TextServer.AutowrapMode.Off };
            AddChild(label);
            var size = label.GetMinimumSize();
            var canvas = Image.CreateEmpty(Math.Max(1, Mathf.CeilToInt(size.X)), Math.Max(1, Mathf.CeilToInt(size.Y)), false, Image.Format.Rgba8);
            label.Size = new Vector2(canvas.GetWidth(), canvas.GetHeight());
            var drawn = UiTextRaster.Draw(canvas, label, Vector2I.Zero);
            ok &= drawn > 0;
            GD.Print(string.Create(CultureInfo.InvariantCulture,
                $"ink face={face} size={font.Size} box={canvas.GetWidth()}x{canvas.GetHeight()} drawn={drawn}"));
            label.QueueFree();
        }
        GetTree().Quit(ok ? 0 : 1);
    }

    // ---------------------------------------------------------------------
    //  Кадры по имени
    // ---------------------------------------------------------------------

    /// <summary>
    /// Картинка кадра по его имени (<see cref="UiFrameRef"/>: «+», «a&amp;b», «[x,y,w,h]», «|»,
    /// «архив:имя#rrggbb@pp~маска» или имя UI-ассета), всегда RGBA8; null — кадра нет, why — почему.
    /// Удачи и отказы запоминаются в <see cref="UiArt"/>.
    /// </summary>
    private Image? FrameImage(string frame, out string? why)
    {
        if (UiArt.TryImage(frame, out var known, out why))
            return known;
        var image = Decode(frame, out why);
        if (image == null)
            why ??= " (нет кадра)";
        return UiArt.Remember(frame, image, image == null ? why : null);
    }

    private Image? Decode(string frame, out string? why)
    {
        why = null;
        // Additive drawing is the sprite's business; the picture is the frame's own.
        if (frame.Length > 1 && frame[0] == UiFrameRef.Add)
            return FrameImage(frame[1..], out why);
        if (UiFrameRef.Layers(frame) is var (bottom, top))
        {
            var under = FrameImage(bottom, out why);
            return under == null ? null : Layered(under, FrameImage(top, out why));
        }
        if (UiFrameRef.Crop(frame) is var (whole, region))
        {
            var source = FrameImage(whole, out why);
            if (source == null)
                return null;
            var x0 = Math.Max(0, region.X);
            var y0 = Math.Max(0, region.Y);
            var x1 = Math.Min(source.GetWidth(), region.X + region.Width);
            var y1 = Math.Min(source.GetHeight(), region.Y + region.Height);
            if (x1 <= x0 || y1 <= y0)
            {
                why = " (область вне кадра)";
                return null;
            }
            return source.GetRegion(new Rect2I(x0, y0, x1 - x0, y1 - y0));
        }
        if (frame.Length > 1 && frame[^1] == UiFrameRef.Mirror)
        {
            var source = FrameImage(frame[..^1], out why);
            return source == null ? null : Mirrored(source);
        }
        if (UiFrameRef.Parse(frame) is { } reference)
        {
            var art = ArchiveFrame(reference.Archive, reference.Name, out why);
            if (art == null)
                return null;
            if (reference.Mask is { Length: > 0 } maskId)
            {
                var mask = FrameImage(maskId, out why);
                if (mask == null)
                    return null;
                art = Masked(art, mask);
            }
            return reference.Tint is { } tint ? Tinted(art, tint, reference.FromPercent) : art;
        }
        return AssetFrame(frame, out why);
    }

    /// <summary>Кадр архива графики: одиночная картинка или первый кадр анимации, на полном холсте.</summary>
    private static Image? ArchiveFrame(string archive, string name, out string? why)
    {
        why = null;
        var gfx = GameData.Content.Gfx;
        var path = gfx.Image(archive, name) is { } single
            ? GfxAssets.PathOf(single, GameData.GfxRoot)
            : gfx.Anim(archive, name) is { } anim && GfxAssets.FramePaths(anim, GameData.GfxRoot) is { Count: > 0 } paths
                ? paths[0] : null;
        if (path == null)
        {
            why = $" (нет в архиве {archive})";
            return null;
        }
        if (!File.Exists(path))
        {
            why = $" (нет файла {path})";
            return null;
        }
        return GfxTextures.Canvas(path) is { } image ? Rgba(image) : null;
    }

    /// <summary>UI-ассет по имени.</summary>
    private Image? AssetFrame(string name, out string? why)
    {
        why = null;
        if (!_assets.TryGetValue(name, out var asset) && !GameData.Content.AssetsByName.TryGetValue(name, out asset))
        {
            why = " (нет в ассетах)";
            return null;
        }
        var path = UiAssets.PathOf(asset, GameData.UiAssetsRoot);
        if (!File.Exists(path))
        {
            why = $" (нет файла {path} — картинки приносит шаг импорта ui)";
            return null;
        }
        return Image.LoadFromFile(path) is { } image ? Rgba(image) : null;
    }

    private static Image Rgba(Image image)
    {
        if (image.GetFormat() != Image.Format.Rgba8)
            image.Convert(Image.Format.Rgba8);
        return image;
    }

    /// <summary>Кадр, отражённый слева направо.</summary>
    private static Image Mirrored(Image source)
    {
        int width = source.GetWidth(), height = source.GetHeight();
        var data = source.GetData();
        var flipped = new byte[data.Length];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                Array.Copy(data, (y * width + x) * 4, flipped, (y * width + width - 1 - x) * 4, 4);
        return Image.CreateFromData(width, height, false, Image.Format.Rgba8, flipped);
    }

    /// <summary>
    /// Перекраска: канал — середина своего и оттенка (<see cref="UiFrameRef.Blend"/>); с
    /// <paramref name="fromPercent"/> — только строки ниже этой доли высоты.
    /// Example: 40 on a 50-row frame tints rows 20..49.
    /// </summary>
    private static Image Tinted(Image source, UiColor tint, int fromPercent)
    {
        int width = source.GetWidth(), height = source.GetHeight();
        var data = source.GetData();
        for (var y = height * fromPercent / 100; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var i = (y * width + x) * 4;
                data[i] = UiFrameRef.Blend(data[i], tint.R);
                data[i + 1] = UiFrameRef.Blend(data[i + 1], tint.G);
                data[i + 2] = UiFrameRef.Blend(data[i + 2], tint.B);
            }
        return Image.CreateFromData(width, height, false, Image.Format.Rgba8, data);
    }

    /// <summary>Кадр остаётся только там, где маска (от того же угла) непрозрачна.</summary>
    private static Image Masked(Image source, Image mask)
    {
        int width = source.GetWidth(), height = source.GetHeight();
        int maskWidth = mask.GetWidth(), maskHeight = mask.GetHeight();
        var data = source.GetData();
        var cover = mask.GetData();
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                if (x >= maskWidth || y >= maskHeight || cover[(y * maskWidth + x) * 4 + 3] == 0)
                    data[(y * width + x) * 4 + 3] = 0;
        return Image.CreateFromData(width, height, false, Image.Format.Rgba8, data);
    }

    /// <summary>Кадр, сложенный с холстом: цвет прибавляется с весом своей альфы, до 255.</summary>
    private static Image Added(Image canvas, Image art, Vector2I at)
    {
        int width = canvas.GetWidth(), height = canvas.GetHeight();
        int artWidth = art.GetWidth(), artHeight = art.GetHeight();
        var data = canvas.GetData();
        var add = art.GetData();
        for (var y = Math.Max(0, -at.Y); y < artHeight && at.Y + y < height; y++)
            for (var x = Math.Max(0, -at.X); x < artWidth && at.X + x < width; x++)
            {
                var s = (y * artWidth + x) * 4;
                var d = ((at.Y + y) * width + at.X + x) * 4;
                var alpha = add[s + 3];
                if (alpha == 0)
                    continue;
                for (var c = 0; c < 3; c++)
                    data[d + c] = (byte)Math.Min(255, data[d + c] + add[s + c] * alpha / 255);
                data[d + 3] = Math.Max(data[d + 3], alpha);
            }
        return Image.CreateFromData(width, height, false, Image.Format.Rgba8, data);
    }
}
