// Stand-in for the Godot engine's C# API (GodotSharp 4.5), written from the calls 003_D2Godot makes:
// canvas items kept as data (position, scale, visibility, z), their transforms for hit-testing and
// mouse positions, Camera2D, controls and materials. Nothing is drawn.
namespace Godot;

public abstract partial class CanvasItem : Node
{
    public enum TextureFilterEnum { ParentNode = 0, Nearest = 1, Linear = 2, NearestWithMipmaps = 3, LinearWithMipmaps = 4 }
    public enum TextureRepeatEnum { ParentNode = 0, Disabled = 1, Enabled = 2, Mirror = 3 }

    public bool Visible { get; set; } = true;
    public Color Modulate { get; set; } = new(1, 1, 1, 1);
    public int ZIndex { get; set; }
    public bool ZAsRelative { get; set; } = true;
    public TextureFilterEnum TextureFilter { get; set; }
    public TextureRepeatEnum TextureRepeat { get; set; }
    public Material? Material { get; set; }

    /// <summary>Raised when the item would be redrawn; the stand-in draws nothing.</summary>
    public event Action? Draw;

    public bool IsVisibleInTree()
    {
        if (!IsInsideTree()) return false;
        for (Node? n = this; n != null; n = n.GetParent())
        {
            if (n is CanvasItem { Visible: false } or CanvasLayer { Visible: false }) return false;
            if (n is Viewport) break;
        }
        return true;
    }

    public Rect2 GetViewportRect() => GetViewport().GetVisibleRect();

    /// <summary>The item's own transform relative to its parent.</summary>
    internal abstract Transform2D LocalTransform();

    internal abstract void SetLocalOrigin(Vector2 origin);

    internal Transform2D GetGlobalTransform()
        => GetParent() is CanvasItem parent ? parent.GetGlobalTransform() * LocalTransform() : LocalTransform();

    internal Transform2D ParentTransform()
        => GetParent() is CanvasItem parent ? parent.GetGlobalTransform() : Transform2D.Identity;

    /// <summary>Transform of the canvas this item is drawn on: its CanvasLayer, else the viewport's camera.</summary>
    internal Transform2D CanvasTransform()
    {
        for (Node? n = GetParent(); n != null; n = n.GetParent())
        {
            if (n is CanvasLayer) return Transform2D.Identity;
            if (n is Viewport v) return v.CanvasTransform();
        }
        return Transform2D.Identity;
    }

    public Transform2D GetGlobalTransformWithCanvas() => CanvasTransform() * GetGlobalTransform();

    public Vector2 GetGlobalMousePosition() => CanvasTransform().AffineInverse() * GetViewport().GetMousePosition();

    public Vector2 GetLocalMousePosition() => GetGlobalTransformWithCanvas().AffineInverse() * GetViewport().GetMousePosition();
}

public partial class Node2D : CanvasItem
{
    public Vector2 Position { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;

    internal override Transform2D LocalTransform() => new(0f, Scale, 0f, Position);
    internal override void SetLocalOrigin(Vector2 origin) => Position = origin;
}

public partial class CanvasLayer : Node
{
    public int Layer { get; set; } = 1;
    public bool Visible { get; set; } = true;

    internal bool IsVisibleLayer() => Visible;
}

public partial class Sprite2D : Node2D
{
    public Texture2D? Texture { get; set; }
    public bool Centered { get; set; } = true;
    public bool RegionEnabled { get; set; }
    public Rect2 RegionRect { get; set; }
    public bool FlipH { get; set; }
}

public partial class SpriteFrames : Resource
{
    private sealed class Anim
    {
        public readonly List<(Texture2D Texture, float Duration)> Frames = new();
        public double Speed = 5.0;
        public bool Loop = true;
    }

    private readonly Dictionary<string, Anim> _anims = new() { ["default"] = new Anim() };

    public void AddAnimation(StringName anim) => _anims[anim!] = new Anim();

    public void AddFrame(StringName anim, Texture2D texture, float duration = 1f, int atPosition = -1)
    {
        var frames = Get(anim).Frames;
        if (atPosition < 0 || atPosition > frames.Count) frames.Add((texture, duration));
        else frames.Insert(atPosition, (texture, duration));
    }

    public void SetAnimationSpeed(StringName anim, double fps) => Get(anim).Speed = fps;
    public void SetAnimationLoop(StringName anim, bool loop) => Get(anim).Loop = loop;
    public int GetFrameCount(StringName anim) => _anims.TryGetValue(anim!, out var a) ? a.Frames.Count : 0;

    private Anim Get(StringName anim)
        => _anims.TryGetValue(anim!, out var a) ? a : throw new ArgumentException($"Animation '{anim}' doesn't exist.");
}

public partial class AnimatedSprite2D : Node2D
{
    public SpriteFrames? SpriteFrames { get; set; }
    public string Autoplay { get; set; } = "";
    internal StringName Animation { get; private set; } = "default";
    internal bool Playing { get; private set; }

    /// <summary>
    /// This stub ignores customSpeed and fromEnd and never checks the name against SpriteFrames,
    /// unlike Godot, which applies both arguments and reports an error for an animation the frames
    /// don't contain.
    /// </summary>
    public void Play(StringName? name = null, float customSpeed = 1f, bool fromEnd = false)
    {
        if (name is { IsEmpty: false }) Animation = name;
        Playing = true;
    }

    private protected override void EnteredTree()
    {
        // Here autoplay starts on each tree entry while not already playing, with no check that
        // SpriteFrames holds the animation. Godot starts it once, when the node becomes ready, and
        // only if the frames contain it.
        if (Autoplay.Length > 0 && !Playing) Play(Autoplay);
    }
}

public partial class Line2D : Node2D
{
    public Vector2[] Points { get; set; } = System.Array.Empty<Vector2>();
    public float Width { get; set; } = 10f;
    public Color DefaultColor { get; set; } = new(1, 1, 1, 1);
}

/// <summary>The view of its viewport's default canvas: the screen centre follows its position, scaled by Zoom.</summary>
public partial class Camera2D : Node2D
{
    private bool _wantCurrent;

    public Vector2 Offset { get; set; }
    public Vector2 Zoom { get; set; } = Vector2.One;
    internal bool Enabled { get; set; } = true;

    public void MakeCurrent()
    {
        _wantCurrent = true;
        if (IsInsideTree()) GetViewport().Camera = this;
    }

    /// <summary>No limits or smoothing are set, so the screen centre is the camera's position.</summary>
    public Vector2 GetScreenCenterPosition() => GetGlobalTransform().Origin;

    private protected override void EnteredTree()
    {
        var viewport = GetViewport();
        if (Enabled && (_wantCurrent || viewport.Camera == null || !viewport.Camera.IsInsideTree())) viewport.Camera = this;
    }

    private protected override void ExitingTree()
    {
        var viewport = GetViewport();
        if (viewport?.Camera == this) viewport.Camera = null;
    }
}

public partial class Control : CanvasItem
{
    public enum MouseFilterEnum { Stop = 0, Pass = 1, Ignore = 2 }

    private Vector2 _size;
    private readonly Dictionary<string, Variant> _themeOverrides = new();

    public Control() => MouseFilter = DefaultMouseFilter;

    private protected virtual MouseFilterEnum DefaultMouseFilter => MouseFilterEnum.Stop;

    public Vector2 Position { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;
    public MouseFilterEnum MouseFilter { get; set; }
    public bool ClipContents { get; set; }

    /// <summary>Never smaller than the minimum size, as in the engine.</summary>
    public Vector2 Size
    {
        get => _size;
        set
        {
            var old = _size;
            _size = value;
            var min = GetMinimumSize();
            _size = new Vector2(Math.Max(value.X, min.X), Math.Max(value.Y, min.Y));
            if (_size != old) Resized();
        }
    }

    /// <summary>Grows the control to its minimum size, as the engine does when that size changes inside the tree.</summary>
    private protected void Reclamp()
    {
        var min = GetMinimumSize();
        var size = new Vector2(Math.Max(_size.X, min.X), Math.Max(_size.Y, min.Y));
        if (size == _size) return;
        _size = size;
        Resized();
    }

    private protected override void EnteredTree() => Reclamp();

    internal bool Accepted;

    public virtual void _GuiInput(InputEvent @event) { }

    public void AcceptEvent()
    {
        Accepted = true;
        GetViewport()?.SetInputAsHandled();
    }

    public Vector2 GetMinimumSize() => MinimumSize();

    private protected virtual Vector2 MinimumSize() => Vector2.Zero;

    private protected virtual void Resized() { }

    /// <summary>The size used for hit-testing.</summary>
    internal virtual Vector2 HitSize => _size;

    internal bool HasGlobalPoint(Vector2 point)
    {
        var local = GetGlobalTransformWithCanvas().AffineInverse() * point;
        var size = HitSize;
        return local.X >= 0 && local.Y >= 0 && local.X < size.X && local.Y < size.Y;
    }

    public void AddThemeColorOverride(StringName name, Color color) => _themeOverrides["color/" + name] = color;
    public void AddThemeConstantOverride(StringName name, int constant) => _themeOverrides["constant/" + name] = constant;
    public void AddThemeFontSizeOverride(StringName name, int fontSize) => _themeOverrides["font_size/" + name] = fontSize;

    internal Variant? ThemeOverride(string kind, string name)
        => _themeOverrides.TryGetValue(kind + "/" + name, out var v) ? v : (Variant?)null;

    internal override Transform2D LocalTransform() => new(0f, Scale, 0f, Position);
    internal override void SetLocalOrigin(Vector2 origin) => Position = origin;
}

public partial class ColorRect : Control
{
    public Color Color { get; set; } = new(1, 1, 1, 1);
}

public partial class ReferenceRect : Control
{
    public Color BorderColor { get; set; } = new(1, 0, 0, 1);
    public float BorderWidth { get; set; } = 1f;
    public bool EditorOnly { get; set; } = true;
}

public partial class Container : Control
{
    private protected override MouseFilterEnum DefaultMouseFilter => MouseFilterEnum.Pass;
}

/// <summary>Shows its SubViewport children and forwards input to them (with Stretch, sized to the container).</summary>
public partial class SubViewportContainer : Container
{
    private bool _stretch;

    public bool Stretch
    {
        get => _stretch;
        set { _stretch = value; Resized(); }
    }

    public int StretchShrink { get; set; } = 1;

    private IEnumerable<SubViewport> Viewports() => GetChildren().OfType<SubViewport>();

    private protected override Vector2 MinimumSize()
        => _stretch ? Vector2.Zero : Viewports().Aggregate(Vector2.Zero, (m, v) => new Vector2(Math.Max(m.X, v.Size.X), Math.Max(m.Y, v.Size.Y)));

    /// <summary>A container nobody sized shows (and takes input over) its viewports at their own size.</summary>
    internal override Vector2 HitSize
        => Size != Vector2.Zero ? Size : Viewports().Aggregate(Vector2.Zero, (m, v) => new Vector2(Math.Max(m.X, v.Size.X), Math.Max(m.Y, v.Size.Y)));

    private protected override void Resized()
    {
        if (!_stretch || Size == Vector2.Zero) return;
        var size = new Vector2I((int)(Size.X / Math.Max(1, StretchShrink)), (int)(Size.Y / Math.Max(1, StretchShrink)));
        foreach (var viewport in Viewports()) viewport.Size = size;
    }

    /// <summary>As in the engine: its viewports update always and pass handled input up to this one's viewport.</summary>
    private protected override void EnteredTree()
    {
        base.EnteredTree();
        foreach (var viewport in Viewports())
        {
            // The update mode is set only here, on entering the tree, unlike Godot, which also
            // switches it when the container's visibility changes.
            viewport.RenderTargetUpdateMode = IsVisibleInTree() ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.Disabled;
            viewport.HandleInputLocally = false;
        }
    }

    internal void Forward(InputEvent @event)
    {
        if (!IsVisibleInTree()) return;
        var ev = _stretch && StretchShrink > 1
            ? @event.XformedBy(new Transform2D(0f, new Vector2(1f / StretchShrink, 1f / StretchShrink), 0f, Vector2.Zero))
            : @event;
        foreach (var viewport in Viewports().ToList()) viewport.PushInput(ev, true);
    }
}

public partial class Material : Resource { }

public partial class CanvasItemMaterial : Material
{
    public enum BlendModeEnum { Mix = 0, Add = 1, Sub = 2, Mul = 3, PremultAlpha = 4 }

    public BlendModeEnum BlendMode { get; set; }
}

public partial class Shader : Resource
{
    public string Code { get; set; } = "";
}

public partial class ShaderMaterial : Material
{
    public Shader? Shader { get; set; }
}
