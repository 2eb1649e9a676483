using System.Collections.Generic;
using Godot;
using D2.Data.Gfx;
using D2.Data.Map;

namespace D2.Godot;

// The whole map at reduced scale, a panel the player can focus rather
// than squinting at the micro-pixels of the main view. The level's real
// preset art is drawn into a small viewport and enlarged crisply, so the
// chrome and the terrain are the game's own pixels rather than swatches.
// Clicking walks to the spot; the map scrolls under a fixed, centred frame.
public partial class MiniMapView : SubViewportContainer
{
    // the frame box
    static readonly Vector2 FrameSize = new(40f, 34f);
    public static readonly Color Backdrop = Colors.Black;

    SubViewport _viewport;
    Sprite2D    _raster;
    Line2D      _frame;
    readonly Dictionary<string, RgbaImage> _art
        = new(System.StringComparer.OrdinalIgnoreCase);
    MiniMap     _mini;
    Vector2     _window;

    // the player's cell
    public (int X, int Y) Centre { get; set; }
    // a click asks to walk to the reduced cell under it
    public event System.Action<(int, int)> Picked;

    // a click on a point this reports as covered is left alone
    public System.Func<Vector2, bool> Covered { get; set; }

    public void Build(MapLooks looks, GfxAssets gfx, string root,
        System.Func<int, int, bool> hidden, Vector2 window)
    {
        System.ArgumentNullException.ThrowIfNull(looks);
        _window = window;
        // The art cache is keyed by name alone and never cleared, so a rebuild with another gfx or
        // root reuses art loaded earlier.
        _mini = new MiniMap(looks, name => Art(gfx, root, name), hidden);
        Stretch = false;
        Size    = window;

        // Only the first Build creates the viewport, raster and frame; later builds reuse them, so
        // the viewport keeps the first window's size.
        _viewport ??= Create(window);
        var raster = _mini.Render();
        // Rgba8 takes four bytes per pixel, so a 64x64 raster needs 16384 bytes.
        var texture = ImageTexture.CreateFromImage(Image.CreateFromData(
            raster.Width, raster.Height, false,
            Image.Format.Rgba8, raster.Pixels));
        _raster.Texture = texture;
        Place();
    }

    /// <summary>Scroll the map so the player sits in the centred frame.</summary>
    public void Place()
    {
        if (_raster == null) return;
        var point = _mini.PointOf(Centre.X, Centre.Y);
        // Shift the raster so the player's point lands at the window centre: a 200x160 window with
        // the player at (300, 50) gives (-200, 30).
        _raster.Position = new Vector2(_window.X / 2f - point.X,
            _window.Y / 2f - point.Y);
        var half = FrameSize / 2f;
        var centre = _window / 2f;
        _frame.Points = new[]
        {
            centre - half,
            new Vector2(centre.X + half.X, centre.Y - half.Y),
            centre + half,
            new Vector2(centre.X - half.X, centre.Y + half.Y),
            centre - half
        };
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is not InputEventMouseButton button
            || button.ButtonIndex != MouseButton.Left) return;
        // Checked before the press state, so neither a press nor a release over a covered point is
        // accepted here.
        if (Covered?.Invoke(button.Position) == true) return;
        // left is a walk order, not a rectangle to drag from
        if (!button.Pressed) { AcceptEvent(); return; }
        // Stretch is off and the viewport matches the window, so removing the scroll offset gives
        // raster pixels directly.
        var local = button.Position - _raster.Position;
        var cell = _mini.CellAt((int)local.X, (int)local.Y);
        // A point off the map picks nothing, but the click is still consumed.
        if (cell.X >= 0 && cell.Y >= 0 && cell.X < _mini.Size && cell.Y < _mini.Size)
            Picked?.Invoke(cell);
        AcceptEvent();
    }

    SubViewport Create(Vector2 window)
    {
        var sub = new SubViewport
        {
            Size = new Vector2I((int)window.X, (int)window.Y),
            TransparentBg = true
        };
        AddChild(sub);
        var backing = new ColorRect { Color = Backdrop, Size = window, MouseFilter = MouseFilterEnum.Ignore };
        sub.AddChild(backing);
        // Nearest filtering keeps the enlarged art pixel-sharp.
        _raster = new Sprite2D { Centered = false, TextureFilter = CanvasItem.TextureFilterEnum.Nearest };
        sub.AddChild(_raster);
        _frame = new Line2D { Width = 1f, DefaultColor = Colors.White };
        sub.AddChild(_frame);
        // clicks are handled here and also passed on to the parent
        MouseFilter = MouseFilterEnum.Pass;
        return sub;
    }

    // memoised per name; missing preset art is remembered as null
    RgbaImage Art(GfxAssets gfx, string root, string name)
    {
        if (_art.TryGetValue(name, out var cached)) return cached;
        RgbaImage art = null;
        var asset = gfx.Image("PalMap", name);
        if (asset != null)
        {
            var path = GfxAssets.PathOf(asset, root);
            if (path != null && System.IO.File.Exists(path))
            {
                var image = GfxTextures.Canvas(path);
                image.Convert(Image.Format.Rgba8);
                art = new RgbaImage(image.GetWidth(), image.GetHeight(), image.GetData());
            }
        }
        return _art[name] = art;
    }
}
