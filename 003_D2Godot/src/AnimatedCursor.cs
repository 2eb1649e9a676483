/*
 * Shows a mouse cursor by handing one frame at a time to Godot's custom mouse cursor. Frame
 * textures and hotspots come from graphics archives or UI assets and are held in a static cache
 * that all instances share. Each Show method builds a key and returns early if this instance
 * already shows it. Otherwise it loads the frames, resets the frame index and clock, and calls
 * Apply, which makes this instance the active one. Only the active instance animates in _Process
 * or resets the cursor when it leaves the tree.
 */
using System.Collections.Generic;
using D2.Data.Gfx;
using D2.Data.Ui;
using Godot;

namespace D2.Godot;

/// <summary>
/// Анимированный курсор мыши из архива IsoCursr и других наборов кадров.
/// Кадры кэшируются, меняется только set_custom_mouse_cursor.
/// </summary>
public partial class AnimatedCursor : Node
{
    /// <summary>
    /// Length of one animation frame in milliseconds; _Process compares the accumulated clock
    /// against it.
    /// </summary>
    private const double FrameMs = 66;
    /// <summary>
    /// The instance that last called Apply, shared by all instances, so a newer instance silently
    /// takes over the cursor.
    /// </summary>
    private static AnimatedCursor? _active;

    /// <summary>
    /// Keys are case-insensitive, and failed loads are stored as empty lists, so a missing cursor
    /// is not looked up again.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyList<(Texture2D Texture, Vector2 Hotspot)>> Cache = new(System.StringComparer.OrdinalIgnoreCase);

    private double _clock;
    private int _frame;
    private IReadOnlyList<(Texture2D Texture, Vector2 Hotspot)> _frames = [];
    public string? Current { get; private set; }

    public int Frames => _frames.Count;

    /// <summary>
    /// A matching name alone is not enough: if another instance took over the cursor, this one must
    /// reapply even an unchanged name.
    /// </summary>
    private bool Shown(string name) =>
        _active == this && string.Equals(name, Current, System.StringComparison.OrdinalIgnoreCase);

    public void Show(string name)
    {
        if (Shown(name)) return;
        Current = name;
        // A null name gives no frames, which Apply turns into the default system cursor; an empty
        // overlay key lets this share cache entries with FirstFrame.
        _frames = name is null ? [] : Load("IsoCursr", name, null, "");
        _frame = 0;
        _clock = 0;
        Apply();
        PortProbe.Av?.Cursor(Current ?? "-", PortProbe.Top);
    }

    /// <remarks>overlayKey — ключ оверлея для кэша кадров.</remarks>
    public void ShowWith(string archive, string name, Image overlay, string overlayKey, bool animated = true)
    {
        System.ArgumentNullException.ThrowIfNull(overlay);
        var gfx = GameData.Content.Gfx;
        // The "A" variant is used only when the archive has an animation or an image under that
        // name.
        var anim = animated && (gfx.Anim(archive, name + "A") is not null || gfx.Image(archive, name + "A") is not null)
            ? name + "A"
            : name;
        // The overlay key is part of the key, so one base cursor with different overlays counts as
        // different cursors.
        var key = $"{archive}:{anim}+{overlayKey}";
        if (Shown(key)) return;
        Current = key;
        _frames = Load(archive, anim, overlay, overlayKey);
        _frame = 0;
        _clock = 0;
        Apply();
        PortProbe.Av?.Cursor(Current ?? "-", PortProbe.Top);
    }

    /// <summary>
    /// Курсор из архива: анимированный вариант (имя + "A"), если его нет — статичный кадр.
    /// </summary>
    public void ShowFrom(string archive, string name, bool animated)
    {
        var anim = animated ? name + "A" : name;
        var key = archive + ":" + anim;
        if (Shown(key)) return;
        Current = key;
        _frames = Load(archive, anim);
        // Falls back to the static frame while Current keeps the "A" key.
        if (_frames.Count == 0 && animated) _frames = Load(archive, name);
        _frame = 0;
        _clock = 0;
        Apply();
        PortProbe.Av?.Cursor(Current ?? "-", PortProbe.Top);
    }

    /// <summary>Курсор окна UI: кадр + точка активирования (hotspot).</summary>
    public void ShowUi(UiCursor cursor)
    {
        // Only the frame name is in this key, so the same frame with another hotspot returns
        // early, while LoadUi caches per hotspot.
        var key = "ui:" + cursor.Frame;
        if (Shown(key)) return;
        Current = key;
        _frames = LoadUi(cursor);
        _frame = 0;
        _clock = 0;
        Apply();
        PortProbe.Av?.Cursor(Current ?? "-", PortProbe.Top);
    }

    public override void _Process(double delta)
    {
        if (_frames.Count < 2 || _active != this) return;
        _clock += delta * 1000;
        if (_clock < FrameMs) return;
        // Leftover time carries over: with a clock at 50 and another 50 ms, it reaches 100,
        // becomes 34, and the frame advances once; one slow tick never skips frames.
        _clock %= FrameMs;
        _frame = (_frame + 1) % _frames.Count;
        Apply();
    }

    public override void _ExitTree()
    {
        if (_active != this) return;
        _active = null;
        Input.SetCustomMouseCursor(null);
    }

    private void Apply()
    {
        // Any Apply, even with no frames, makes this instance active.
        _active = this;
        if (_frames.Count == 0)
        {
            Input.SetCustomMouseCursor(null);
            return;
        }

        var (texture, hotspot) = _frames[_frame];
        Input.SetCustomMouseCursor(texture, Input.CursorShape.Arrow, hotspot);
    }

    /// <summary>Первый кадр набора IsoCursr.</summary>
    public static Texture2D? FirstFrame(string name) =>
        Load("IsoCursr", name)?.Count >= 1 ? Load("IsoCursr", name)![0].Texture : null;

    /// <summary>Кадр курсора окна из UI-ассетов, обрезанный по непрозрачной области.</summary>
    private static IReadOnlyList<(Texture2D Texture, Vector2 Hotspot)> LoadUi(UiCursor cursor)
    {
        var key = $"ui:{cursor.Frame}+{cursor.HotspotX},{cursor.HotspotY}";
        if (Cache.TryGetValue(key, out var ui)) return ui;
        var frames = (IReadOnlyList<(Texture2D, Vector2)>)[];
        if (GameData.Content.AssetsByName.TryGetValue(cursor.Frame, out var a))
        {
            var path = Data.Ui.UiAssets.PathOf(a, GameData.UiAssetsRoot);
            if (System.IO.File.Exists(path))
            {
                var image = Image.LoadFromFile(path);
                image.Convert(Image.Format.Rgba8);
                // GetUsedRect bounds the non-transparent pixels; a fully transparent image has
                // zero size and is kept whole.
                var used = image.GetUsedRect();
                var crop = used.Size == Vector2I.Zero ? image : image.GetRegion(used);
                // Точка активирования сдвигается вместе с обрезкой прозрачных полей.
                var hotspot = new Vector2(cursor.HotspotX, cursor.HotspotY) - (Vector2)used.Position;
                frames = [(ImageTexture.CreateFromImage(crop),
                     hotspot.Clamp(Vector2.Zero, (Vector2)crop.GetSize() - Vector2.One))];
                Cache[key] = frames;
                return frames;
            }
        }

        GD.PrintErr("AnimatedCursor: нет кадра курсора окна " + cursor.Frame + " (python tools/ui-assets/build_ui_assets.py)");
        // The empty result is cached too, so the error prints once per key.
        Cache[key] = frames;
        return frames;
    }

    /// <summary>
    /// Точка активирования текущего кадра; null, если кадров нет.
    /// </summary>
    public Vector2? Hotspot => _frames.Count == 0 ? null : _frames[_frame].Hotspot;

    private static IReadOnlyList<(Texture2D Texture, Vector2 Hotspot)> Load(string archive, string name,
        Image? overlay = null, string overlayKey = "")
    {
        var key = $"{archive}:{name}+{overlayKey}";
        if (Cache.TryGetValue(key, out var done)) return done;
        var gfx = GameData.Content.Gfx;
        // A single image wins over an animation of the same name.
        var paths = gfx.Image(archive, name) is { } g
            ? (IReadOnlyList<string>)[GfxAssets.PathOf(g, GameData.GfxRoot)]
            : gfx.Anim(archive, name) is { } anim
                ? GfxAssets.FramePaths(anim, GameData.GfxRoot)
                : [];
        var frames = new List<(Texture2D, Vector2)>();
        foreach (var path in paths)
        {
            // Missing files are skipped, so the list can hold fewer frames than the animation
            // lists.
            if (!System.IO.File.Exists(path)) continue;
            // Оверлей накладывается по центру каждого кадра.
            var src = GfxTextures.Canvas(path);
            if (overlay is not null)
            {
                // Duplicates only when formats differ, so the caller's overlay is never converted
                // in place.
                var ov = overlay.GetFormat() == src.GetFormat() ? overlay : (Image)overlay.Duplicate(false);
                if (ov != overlay) ov.Convert(src.GetFormat());
                // Example: a 64x64 frame with a 32x32 overlay places it at (16,16).
                var at = new Vector2I((src.GetWidth() - ov.GetWidth()) / 2, (src.GetHeight() - ov.GetHeight()) / 2);
                src.BlendRect(ov, new Rect2I(Vector2I.Zero, ov.GetSize()), at);
            }

            var used = src.GetUsedRect();
            var crop = used.Size == Vector2I.Zero ? src : src.GetRegion(used);
            // hotspot — центр холста, сдвинутый на величину обрезки прозрачных полей.
            var hotspot = new Vector2(src.GetWidth(), src.GetHeight()) / 2 - (Vector2)used.Position;
            frames.Add((ImageTexture.CreateFromImage(crop), hotspot.Clamp(Vector2.Zero, (Vector2)crop.GetSize() - Vector2.One)));
        }

        Cache[key] = frames;
        return frames;
    }
}
