/*
 * Draws the capital backdrop as one Sprite2D child per layer, steps multi-frame layers on a shared
 * 66 ms clock and tracks which building hotspot the pointer is over. Show rebuilds all children
 * and compares its building names with the previous call's set, so a newly added building flickers
 * in over the next frames. _Process advances the animation and the blink, then sets hover from the
 * mouse unless Active is false or HoverAt has taken over. Mouse buttons arrive through
 * _UnhandledInput, and textures are cached by file path across Show calls.
 */
using Godot;
using D2.Data.Gfx;
using D2.Data.Ui;

namespace D2.Godot;

/// <summary>
/// the capital screen: its building art in layers, animated, with hover and clicks over each building's hotspot.
/// </summary>
public partial class CapitalView : Node2D
{
    /// <summary>
    /// the backdrop's bounds in local coordinates; hover and mouse buttons are only tested inside
    /// 640 by 600.
    /// </summary>
    static readonly Vector2 Size = new(640, 600);

    /// <summary>
    /// set by Show: layers that got a sprite, and layers whose art had no path or whose first file
    /// is absent.
    /// </summary>
    public (int PanesDrawn, int Missing) Counts { get; private set; }

    /// <summary>
    /// the layers _Process re-textures, those with more than one frame path.
    /// </summary>
    public int Animated => _layers.Count(l => l.Frames.Count > 1);

    public string? Hover { get; private set; }

    /// <summary>the pointer moved over a building's hotspot, or off it (null)</summary>
    public event Action<string?>? Hovered;

    /// <summary>the pointer was clicked over any building</summary>
    public event Action? Clicked;

    /// <summary>the pointer right-clicked a building</summary>
    public event Action<string>? RightClicked;

    /// <summary>
    /// checked before mouse hover and mouse buttons; while it returns false, hover stays as it was
    /// and button events pass on.
    /// </summary>
    public Func<bool> Active { get; set; } = () => true;

    /// <summary>
    /// one entry per drawn layer in input order, so later layers are added above earlier ones and
    /// BuildingAt walks them backwards.
    /// </summary>
    readonly List<(CapitalLayer Layer, Sprite2D Node, IReadOnlyList<string> Frames)> _layers = [];
    readonly Dictionary<string, Texture2D> _cache = [];

    /// <summary>
    /// milliseconds per animation frame, about fifteen frames a second.
    /// </summary>
    const double FrameMs = 66;

    double _frameClock, _blinkClock;
    int _frame;
    /// <summary>
    /// starts at BlinkSteps so no blink runs until Show finds a new building.
    /// </summary>
    int _blinkStep = BlinkSteps;
    string? _blinking;
    /// <summary>
    /// building names from the last Show; null before the first call, so the first call never
    /// blinks anything.
    /// </summary>
    HashSet<string>? _buildings;
    /// <summary>
    /// once HoverAt has run, _Process stops following the mouse.
    /// </summary>
    bool _manual;

    public void Show(IReadOnlyList<CapitalLayer> layers, GfxAssets gfx, string root)
    {
        ArgumentNullException.ThrowIfNull(layers);
        ArgumentNullException.ThrowIfNull(gfx);
        foreach (var child in GetChildren())
        {
            // removing first takes the old sprites out of the tree at once; QueueFree frees them
            // later.
            RemoveChild(child);
            child.QueueFree();
        }
        _layers.Clear();
        var drawn = 0;
        var missing = 0;

        foreach (var layer in layers)
        {
            // a still image is taken before an animation of the same name; with neither, the list
            // is empty.
            var paths = gfx.Image("Capital", layer.Image) is { } still
                ? (IReadOnlyList<string>)[GfxAssets.PathOf(still, root)]
                : gfx.Anim("Capital", layer.Image) is { } anim
                    ? GfxAssets.FramePaths(anim, root)
                    : [];
            // only the first frame's file is checked; a missing layer gets no sprite and no
            // hotspot.
            if (paths.Count == 0 || !File.Exists(paths[0])) { missing++; continue; }
            var sprite = new Sprite2D
            {
                Name = $"L{layer.Z}_{layer.Image}",
                Centered = false,
                Position = new Vector2(layer.X, layer.Y),
                Texture = Frame(paths[_frame % paths.Count]),
            };
            AddChild(sprite);
            _layers.Add((layer, sprite, paths));
            drawn++;
        }
        Counts = (drawn, missing);
        var names = layers.Where(l => l.Building is not null).Select(l => l.Building!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // only the first name absent from the previous set blinks, e.g. {Temple} then {Temple,
        // Tower} blinks Tower.
        if (_buildings is not null && names.FirstOrDefault(b => !_buildings.Contains(b)) is { } built)
        {
            _blinking = built;
            _blinkStep = 0;
            _blinkClock = 0;
        }
        _buildings = names;
    }

    /// <summary>the building a point falls on (last layer first) — null off them</summary>
    public string? BuildingAt(Vector2 point)
    {
        for (var i = _layers.Count - 1; i >= 0; i--)
        {
            var layer = _layers[i].Layer;
            // layers without a building or hotspot are skipped; the hotspot edges count as inside.
            if (layer?.Building is { } building
                && layer.Hotspot is { } area
                && point.X >= area.X && point.Y >= area.Y
                && point.X <= area.X + area.Width && point.Y <= area.Y + area.Height)
                return building;
        }
        return null;
    }

    public void Click() => Clicked?.Invoke();

    /// <summary>hover without a mouse — point in backdrop coordinates, or null to clear it</summary>
    public void HoverAt(Vector2? point)
    {
        _manual = true;
        SetHover(point is { } p ? BuildingAt(p) : null);
    }

    public override void _Process(double delta)
    {
        _frameClock += delta * 1000;
        if (_frameClock >= FrameMs)
        {
            // the remainder is kept so timing doesn't drift, though one call advances at most one
            // frame after a long pause.
            _frameClock %= FrameMs;
            _frame++;
            foreach (var (layer, node, frames) in _layers)
                if (frames.Count > 1)
                    node.Texture = Frame(frames[_frame % frames.Count]);
        }
        // a new building flickers back in: hidden / shown, four fifths of a second for the lot
        if (_blinkStep < BlinkSteps)
        {
            _blinkClock += delta * 1000;
            // catches up several 200 ms steps; odd steps hide and even steps show, so four steps
            // take 800 ms and end visible.
            while (_blinkClock >= BlinkMs && _blinkStep < BlinkSteps)
            {
                _blinkClock -= BlinkMs;
                _blinkStep++;
                foreach (var (layer, node, _) in _layers)
                    if (string.Equals(layer.Building, _blinking, StringComparison.OrdinalIgnoreCase))
                        node.Visible = _blinkStep % 2 == 0;
            }
        }
        // the pointer decides what the caption names and the hint offers
        if (!Active() || _manual) return;
        var mouse = GetLocalMousePosition();
        // outside the backdrop hover clears instead of testing hotspots.
        SetHover(mouse.X >= 0 && mouse.Y >= 0 && mouse.X < Size.X && mouse.Y < Size.Y ? BuildingAt(mouse) : null);
    }

    const int BlinkSteps = 4;
    const double BlinkMs = 200;

    public override void _UnhandledInput(InputEvent @event)
    {
        if (!Active() || @event is not InputEventMouseButton button) return;
        var mouse = GetLocalMousePosition();
        if (mouse.X < 0 || mouse.Y < 0 || mouse.X >= Size.X || mouse.Y >= Size.Y) return;
        // a left press anywhere inside fires Clicked, building or not, and is consumed.
        if (button.ButtonIndex == MouseButton.Left && button.Pressed)
        {
            GetViewport().SetInputAsHandled();
            Clicked?.Invoke();
        }
        else if (button.ButtonIndex == MouseButton.Right && button.Pressed && BuildingAt(mouse) is { } building)
        {
            GetViewport().SetInputAsHandled();
            RightClicked?.Invoke(building);
        }
    }

    /// <summary>the right-click verb on a point — also the headless/test path</summary>
    public void RightClickAt(Vector2 point)
    {
        if (BuildingAt(point) is { } building) RightClicked?.Invoke(building);
    }

    void SetHover(string? building)
    {
        // compared case-insensitively so a name differing only in case raises no event.
        if (string.Equals(building, Hover, StringComparison.OrdinalIgnoreCase)) return;
        Hover = building;
        Hovered?.Invoke(building);
    }

    /// <summary>
    /// each path is decoded once and the texture shared between layers and later Show calls.
    /// </summary>
    Texture2D Frame(string path) => _cache.TryGetValue(path, out var t)
        ? t
        : _cache[path] = ImageTexture.CreateFromImage(GfxTextures.Canvas(path));
}
