// Stand-in for the Godot engine's C# API (GodotSharp 4.5), written from the calls 003_D2Godot makes:
// viewports (root Window, SubViewport), their input routing (_Input → GUI → _UnhandledInput) and texture.
namespace Godot;

public abstract partial class Viewport : Node
{
    public enum DefaultCanvasItemTextureFilter { Nearest = 0, Linear = 1, LinearWithMipmaps = 2, NearestWithMipmaps = 3 }
    public enum DefaultCanvasItemTextureRepeat { Disabled = 0, Enabled = 1, Mirror = 2 }
    public enum Msaa { Disabled = 0, Msaa2X = 1, Msaa4X = 2, Msaa8X = 3 }

    private readonly Rid _rid = Rid.Next();
    private Vector2 _mouse;
    private bool _handled;
    private Control? _mouseFocus;
    private readonly HashSet<MouseButton> _buttons = new();

    public event Action? SizeChanged;

    public DefaultCanvasItemTextureFilter CanvasItemDefaultTextureFilter { get; set; } = DefaultCanvasItemTextureFilter.Linear;
    public DefaultCanvasItemTextureRepeat CanvasItemDefaultTextureRepeat { get; set; }
    public bool Snap2DTransformsToPixel { get; set; }
    public bool Snap2DVerticesToPixel { get; set; }
    public bool GuiEmbedSubwindows { get; set; } = true;
    public Msaa Msaa2D { get; set; }
    public bool TransparentBg { get; set; }
    public bool HandleInputLocally { get; set; } = true;

    /// <summary>The viewport's size in pixels (Window.Size or SubViewport.Size).</summary>
    internal abstract Vector2I ViewSize { get; }

    /// <summary>The current Camera2D of this viewport, if any.</summary>
    internal Camera2D? Camera { get; set; }

    public Rid GetViewportRid() => _rid;
    public Rect2 GetVisibleRect() => new(Vector2.Zero, ViewSize);
    public Vector2 GetMousePosition() => _mouse;
    public ViewportTexture GetTexture() => new(this);

    /// <summary>A viewport that doesn't handle input locally (one in a SubViewportContainer) marks its parent's event.</summary>
    public void SetInputAsHandled() => InputOwner()._handled = true;
    public bool IsInputHandled() => InputOwner()._handled;

    private Viewport InputOwner()
    {
        Viewport vp = this;
        while (!vp.HandleInputLocally && vp.GetParent()?.GetViewport() is { } parent) vp = parent;
        return vp;
    }

    private protected void OnSizeChanged()
    {
        SizeChanged?.Invoke();
        ResumeAwaiters("size_changed");
    }

    /// <summary>Canvas transform of the default canvas: the current camera's view.</summary>
    internal Transform2D CanvasTransform()
    {
        // Only the camera's zoom, screen center and offset are applied. Camera rotation is never
        // applied in this stub, unlike Godot when the camera's IgnoreRotation is off.
        if (Camera is not { } cam || !cam.IsInsideTree()) return Transform2D.Identity;
        var zoom = cam.Zoom;
        var center = cam.GetScreenCenterPosition() + cam.Offset;
        var half = (Vector2)ViewSize / 2f;
        return new Transform2D(new Vector2(zoom.X, 0), new Vector2(0, zoom.Y), half - center * zoom);
    }

    /// <summary>Delivers an event as the engine does: _Input, then the control under the pointer, then _UnhandledInput.</summary>
    public void PushInput(InputEvent @event, bool inLocalCoords = false)
    {
        ArgumentNullException.ThrowIfNull(@event);
        _handled = false;
        if (@event is InputEventMouse mouse) _mouse = mouse.Position;
        if (this is Window) Input.Track(@event);
        if (@event is InputEventMouseButton { Pressed: true } down && !IsWheel(down)) _buttons.Add(down.ButtonIndex);
        else if (@event is InputEventMouseButton up) _buttons.Remove(up.ButtonIndex);
        var nodes = OwnNodes().ToList();
        for (int i = nodes.Count - 1; i >= 0 && !IsInputHandled(); i--)
        {
            var node = nodes[i];
            if (node.Freed || !node.IsInsideTree()) continue;
            if (node.ProcessingInput) SceneTree.Guard(() => node._Input(@event));
            if (!IsInputHandled() && node is SubViewportContainer box && @event is not InputEventMouse && box.IsVisibleInTree())
                box.Forward(@event);
        }
        if (!IsInputHandled()) GuiInput(@event);
        // Godot also calls _ShortcutInput and _UnhandledKeyInput between GUI input and
        // _UnhandledInput. This stub skips both, so handlers written there never run.
        for (int i = nodes.Count - 1; i >= 0 && !IsInputHandled(); i--)
        {
            var node = nodes[i];
            if (!node.Freed && node.IsInsideTree() && node.ProcessingUnhandledInput) SceneTree.Guard(() => node._UnhandledInput(@event));
        }
    }

    /// <summary>Nodes of this viewport in tree order (not those of nested viewports).</summary>
    internal IEnumerable<Node> OwnNodes()
    {
        var result = new List<Node>();
        Walk(this);
        return result;

        void Walk(Node node)
        {
            result.Add(node);
            foreach (var child in node.GetChildren())
                if (child is not Viewport) Walk(child);
        }
    }

    private void GuiInput(InputEvent @event)
    {
        if (@event is not InputEventMouse mouse) return;
        Control? target;
        var button = @event as InputEventMouseButton;
        if (_mouseFocus != null && (!IsInstanceValid(_mouseFocus) || !_mouseFocus.IsInsideTree())) _mouseFocus = null;
        if (button is { Pressed: true } && !IsWheel(button))
        {
            if (_mouseFocus == null || _buttons.Count <= 1) _mouseFocus = ControlAt(mouse.Position);
            target = _mouseFocus;
        }
        else if (_mouseFocus != null && (button is { Pressed: false } || (@event is InputEventMouseMotion && _buttons.Count > 0)))
        {
            target = _mouseFocus;
            if (button is { Pressed: false } && _buttons.Count == 0) _mouseFocus = null;
        }
        else target = ControlAt(mouse.Position);
        if (target == null) return;
        var local = @event.XformedBy(target.GetGlobalTransformWithCanvas().AffineInverse());
        CanvasItem? item = target;
        while (item != null)
        {
            if (item is Control control)
            {
                if (control.MouseFilter != Control.MouseFilterEnum.Ignore)
                {
                    control.Accepted = false;
                    var ev = local;
                    SceneTree.Guard(() => control._GuiInput(ev));
                    if (control.Accepted) SetInputAsHandled();
                    if (!IsInputHandled() && control is SubViewportContainer box) box.Forward(local);
                }
                if (IsInputHandled() || !control.IsInsideTree()) break;
                if (control.MouseFilter == Control.MouseFilterEnum.Stop && !(button != null && IsWheel(button)))
                {
                    SetInputAsHandled();
                    break;
                }
            }
            local = local.XformedBy(item.LocalTransform());
            item = item.GetParent() as CanvasItem;
        }
    }

    private static bool IsWheel(InputEventMouseButton b) => b.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown
        or MouseButton.WheelLeft or MouseButton.WheelRight;

    /// <summary>The topmost visible control under a viewport point (higher canvas layers first, later siblings first).</summary>
    internal Control? ControlAt(Vector2 point)
    {
        var layers = new List<(int Layer, int Order, Node Root)> { (0, 0, this) };
        int order = 0;
        foreach (var node in OwnNodes())
        {
            order++;
            if (node is CanvasLayer layer && layer.IsVisibleLayer()) layers.Add((layer.Layer, order, layer));
        }
        foreach (var (_, _, root) in layers.OrderByDescending(l => l.Layer).ThenByDescending(l => l.Order))
            if (Pick(root, point) is { } found) return found;
        return null;
    }

    private static Control? Pick(Node node, Vector2 point)
    {
        var children = node.GetChildren();
        for (int i = children.Count - 1; i >= 0; i--)
        {
            var child = children[i];
            if (child is Viewport or CanvasLayer) continue;
            if (child is CanvasItem item && !item.Visible) continue;
            var control = child as Control;
            bool inside = control != null && control.HasGlobalPoint(point);
            if (control is { ClipContents: true } && !inside) continue;
            if (Pick(child, point) is { } found) return found;
            if (control != null && inside && control.MouseFilter != Control.MouseFilterEnum.Ignore) return control;
        }
        return null;
    }
}

public partial class Window : Viewport
{
    public enum ContentScaleModeEnum { Disabled = 0, CanvasItems = 1, Viewport = 2 }

    private Vector2I _size = new(800, 600);
    private SceneTree? _ownTree;

    public ContentScaleModeEnum ContentScaleMode { get; set; }
    public Vector2I Position { get; set; }

    public Vector2I Size
    {
        get => _size;
        set
        {
            if (_size == value) return;
            _size = value;
            OnSizeChanged();
        }
    }

    internal override Vector2I ViewSize => _size;

    /// <summary>A headless window never has the focus.</summary>
    public bool HasFocus() => false;

    internal void SetRootSize(Vector2I size) => _size = size;

    internal void AttachAsRoot(SceneTree tree)
    {
        _ownTree = tree;
        tree.AttachRoot(this);
    }

    internal void DetachRoot() => _ownTree = null;
}

public partial class SubViewport : Viewport
{
    public enum UpdateMode { Disabled = 0, Once = 1, WhenVisible = 2, WhenParentVisible = 3, Always = 4 }

    private Vector2I _size = new(512, 512);

    public UpdateMode RenderTargetUpdateMode { get; set; } = UpdateMode.WhenVisible;

    public Vector2I Size
    {
        get => _size;
        set
        {
            if (_size == value) return;
            _size = value;
            OnSizeChanged();
        }
    }

    internal override Vector2I ViewSize => _size;
}
