// Stand-in for the Godot engine's C# API (GodotSharp 4.5), written from the calls 003_D2Godot makes:
// the node tree (enter/ready/exit dispatch, processing flags, QueueFree) and its Tween.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Godot;

public partial class Node : GodotObject
{
    public const int NotificationWMCloseRequest = 1006;
    public const int NotificationCrash = 2012;

    public enum InternalMode { Disabled = 0, Front = 1, Back = 2 }
    public enum ProcessModeEnum { Inherit = 0, Pausable = 1, WhenPaused = 2, Always = 3, Disabled = 4 }

    private static readonly ConcurrentDictionary<(Type, string), bool> OverrideCache = new();
    private static long _nodeCount;

    private readonly List<Node> _children = new();
    private StringName _name = new("");
    private Node? _parent;
    private SceneTree? _tree;
    private bool _readyFirst = true;
    private bool _readyNotified;
    private bool _queued;
    private bool _freeing;
    internal bool Processing;
    internal bool ProcessingInput;
    internal bool ProcessingUnhandledInput;

    public Node() => Interlocked.Increment(ref _nodeCount);

    internal static long NodeCount => Interlocked.Read(ref _nodeCount);

    public event Action? TreeExiting;

    public StringName Name
    {
        get => _name;
        set
        {
            _name = value ?? new StringName("");
            if (_parent != null) _name = _parent.UniqueName(this, _name);
        }
    }

    public ProcessModeEnum ProcessMode { get; set; } = ProcessModeEnum.Inherit;

    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _UnhandledInput(InputEvent @event) { }

    public SceneTree GetTree() => _tree!;
    public bool IsInsideTree() => _tree != null;
    public bool IsNodeReady() => !_readyFirst;
    public Node GetParent() => _parent!;

    public Viewport GetViewport()
    {
        for (Node? n = this; n != null; n = n._parent)
            if (n is Viewport v) return v;
        return null!;
    }

    public Window GetWindow()
    {
        for (Node? n = this; n != null; n = n._parent)
            if (n is Window w) return w;
        return null!;
    }

    public void SetProcess(bool enable) => Processing = enable;
    public void SetProcessUnhandledInput(bool enable) => ProcessingUnhandledInput = enable;
    public bool IsProcessingUnhandledInput() => ProcessingUnhandledInput;

    public Tween CreateTween() => SceneTree.AddTween(new Tween(this));

    /// <summary>
    /// The internal mode is ignored, so every child is an ordinary one. GetChildren, GetChild,
    /// GetChildCount and GetIndex count it whatever includeInternal says. Godot keeps Front and
    /// Back children out of those unless includeInternal is true.
    /// </summary>
    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        ArgumentNullException.ThrowIfNull(node);
        if (node._parent != null)
            throw new InvalidOperationException($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent.Name}'.");
        if (node == this) throw new InvalidOperationException("Can't add a node as its own child.");
        if (node.Freed) throw new ObjectDisposedException(node.GetType().Name);
        node._name = node._name.IsEmpty ? UniqueName(node, forceReadableName ? node.GetType().Name : $"@{node.GetType().Name}@{node.GetHashCode()}") : UniqueName(node, node._name);
        node._parent = this;
        _children.Add(node);
        if (_tree != null) node.SetTree(_tree);
    }

    public void RemoveChild(Node node)
    {
        ArgumentNullException.ThrowIfNull(node);
        if (node._parent != this) throw new InvalidOperationException($"Cannot remove child '{node.Name}' as it is not a child of '{Name}'.");
        if (node._tree != null) node.PropagateExitTree();
        _children.Remove(node);
        node._parent = null;
    }

    public void QueueFree()
    {
        if (_queued || Freed) return;
        _queued = true;
        SceneTree.QueueDelete(this);
    }

    public bool IsQueuedForDeletion() => _queued;

    public Collections.Array<Node> GetChildren(bool includeInternal = false) => new(_children);
    public Node GetChild(int idx, bool includeInternal = false) => _children[idx < 0 ? _children.Count + idx : idx];
    public int GetChildCount(bool includeInternal = false) => _children.Count;
    public int GetIndex(bool includeInternal = false) => _parent?._children.IndexOf(this) ?? -1;

    public void MoveChild(Node childNode, int toIndex)
    {
        if (childNode._parent != this) throw new InvalidOperationException("Child is not a child of this node.");
        _children.Remove(childNode);
        if (toIndex < 0) toIndex += _children.Count + 1;
        _children.Insert(Math.Clamp(toIndex, 0, _children.Count), childNode);
    }

    public void Reparent(Node newParent, bool keepGlobalTransform = true)
    {
        ArgumentNullException.ThrowIfNull(newParent);
        var global = (this as CanvasItem)?.GetGlobalTransform();
        _parent?.RemoveChild(this);
        newParent.AddChild(this);
        if (keepGlobalTransform && global is { } g && this is CanvasItem item)
            item.SetLocalOrigin((item.ParentTransform().AffineInverse() * g).Origin);
    }

    public Node? FindChild(string pattern, bool recursive = true, bool owned = true)
    {
        var regex = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$");
        foreach (var child in _children)
        {
            // Nodes have no owner here, so with the default owned of true nothing ever matches and
            // only owned false finds a node. Godot checks the descendants whose owner is set.
            if (!owned && regex.IsMatch(child.Name!)) return child;
            if (recursive && child.FindChild(pattern, true, owned) is { } found) return found;
        }
        return null;
    }

    public T? GetNodeOrNull<T>(NodePath path) where T : class
    {
        Node? node = this;
        // Only plain names, '.' and '..' are walked. A leading slash is dropped by the split, so
        // "/root/X" is looked up below this node. '%' unique names and ':' subpaths match no
        // child, while Godot resolves all of these.
        foreach (var part in ((string)path).Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            node = part switch
            {
                "." => node,
                ".." => node?._parent,
                _ => node?._children.FirstOrDefault(c => (string)c.Name! == part),
            };
            if (node == null) return null;
        }
        return node as T;
    }

    /// <summary>This node and its descendants in tree order.</summary>
    internal List<Node> Subtree()
    {
        var result = new List<Node>();
        var stack = new Stack<Node>();
        stack.Push(this);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            result.Add(node);
            for (int i = node._children.Count - 1; i >= 0; i--) stack.Push(node._children[i]);
        }
        return result;
    }

    private StringName UniqueName(Node node, string name)
    {
        if (!_children.Any(c => c != node && (string)c._name! == name)) return name;
        for (int i = 2; ; i++)
        {
            var candidate = $"@{name}@{i}";
            if (!_children.Any(c => c != node && (string)c._name! == candidate)) return candidate;
        }
    }

    internal bool Overrides(string method)
        => OverrideCache.GetOrAdd((GetType(), method), key =>
            key.Item1.GetMethod(method, BindingFlags.Public | BindingFlags.Instance)?.DeclaringType is { } t
            && t != typeof(Node) && t.Assembly != typeof(Node).Assembly);

    internal void EnterAsRoot(SceneTree tree) => SetTree(tree);

    /// <summary>Engine shutdown: every child leaves the tree (last first) before any is freed.</summary>
    internal void ExitChildren()
    {
        foreach (var child in Enumerable.Reverse(_children.ToList()))
            if (child._tree != null) child.PropagateExitTree();
    }

    private void SetTree(SceneTree tree)
    {
        PropagateEnterTree(tree);
        if (_parent == null || _parent._readyNotified) PropagateReady();
    }

    private void PropagateEnterTree(SceneTree tree)
    {
        _tree = tree;
        EnteredTree();
        SceneTree.Guard(_EnterTree);
        tree.OnNodeAdded(this);
        foreach (var child in _children.ToList())
            if (child._parent == this && child._tree == null) child.PropagateEnterTree(tree);
    }

    private void PropagateReady()
    {
        _readyNotified = true;
        foreach (var child in _children.ToList())
            if (child._parent == this && child._tree != null) child.PropagateReady();
        if (_readyFirst && _tree != null)
        {
            _readyFirst = false;
            if (Overrides(nameof(_Process))) Processing = true;
            if (Overrides(nameof(_Input))) ProcessingInput = true;
            if (Overrides(nameof(_UnhandledInput))) ProcessingUnhandledInput = true;
            SceneTree.Guard(_Ready);
        }
    }

    private void PropagateExitTree()
    {
        foreach (var child in Enumerable.Reverse(_children.ToList()))
            if (child._tree != null) child.PropagateExitTree();
        SceneTree.Guard(_ExitTree);
        SceneTree.Guard(() => TreeExiting?.Invoke());
        ExitingTree();
        var tree = _tree;
        _tree = null;
        _readyNotified = false;
        tree?.OnNodeRemoved(this);
    }

    /// <summary>Hooks for the stand-in's own subclasses (viewports, cameras, timers).</summary>
    private protected virtual void EnteredTree() { }
    private protected virtual void ExitingTree() { }

    /// <summary>Engine-side deletion: predelete notification, leave the parent, then free the children.</summary>
    internal void Free()
    {
        if (Freed || _freeing) return;
        _freeing = true;
        SceneTree.Guard(() => _Notification((int)NotificationPredelete));
        _parent?.RemoveChild(this);
        while (_children.Count > 0)
        {
            var child = _children[^1];
            child.Free();
            if (_children.Count > 0 && _children[^1] == child) _children.RemoveAt(_children.Count - 1);
        }
        MarkFreed(notify: false);
        Interlocked.Decrement(ref _nodeCount);
    }

    public new class MethodName : GodotObject.MethodName
    {
        public static readonly StringName AddChild = "add_child";
    }
}

/// <summary>Animates a property over time; bound to the node that created it.</summary>
public class Tween : RefCounted
{
    private readonly Node? _bound;
    private readonly List<PropertyTweener> _steps = new();
    private int _current;
    private bool _killed;
    private bool _finished;

    internal Tween(Node? bound) => _bound = bound;

    public event Action? Finished;

    internal bool Done => _killed || _finished;

    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration)
    {
        var step = new PropertyTweener(@object, property, finalVal, duration);
        _steps.Add(step);
        return step;
    }

    public void Kill() => _killed = true;

    public bool IsRunning() => !Done;

    internal void Step(double delta)
    {
        if (Done) return;
        if (_bound != null && !GodotObject.IsInstanceValid(_bound)) { _killed = true; return; }
        while (_current < _steps.Count && delta >= 0)
        {
            delta = _steps[_current].Step(delta);
            if (delta < 0) return;
            _current++;
            if (_killed) return;
        }
        if (_current >= _steps.Count)
        {
            _finished = true;
            SceneTree.Guard(() => Finished?.Invoke());
            ResumeAwaiters("finished");
        }
    }
}

/// <summary>Linear interpolation of one float property (e.g. "volume_db" of an audio player).</summary>
public class PropertyTweener : RefCounted
{
    private readonly GodotObject _target;
    private readonly PropertyInfo _property;
    private readonly float _final;
    private readonly double _duration;
    private double _elapsed;
    private float _initial;
    private bool _started;

    internal PropertyTweener(GodotObject target, string property, Variant finalVal, double duration)
    {
        _target = target;
        // The snake_case name becomes a C# property name found by reflection, e.g. "volume_db"
        // gives VolumeDb. A subpath such as "position:x", which Godot accepts, finds no property
        // and throws.
        string name = string.Concat(property.Split('_').Select(p => p.Length == 0 ? p : char.ToUpperInvariant(p[0]) + p[1..]));
        _property = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)
            ?? throw new ArgumentException($"Property '{property}' not found on {target.GetType().Name}.");
        // Only float values are tweened, since the final value is read as a float and written back
        // as a float. Godot also interpolates vectors, colors and other Variant types.
        _final = finalVal.AsSingle();
        _duration = duration;
    }

    /// <returns>The time left over after this step finished, or -1 while it still runs.</returns>
    internal double Step(double delta)
    {
        if (!GodotObject.IsInstanceValid(_target)) return delta;
        if (!_started) { _initial = System.Convert.ToSingle(_property.GetValue(_target)); _started = true; }
        _elapsed += delta;
        double t = _duration <= 0 ? 1 : Math.Min(1, _elapsed / _duration);
        _property.SetValue(_target, (float)(_initial + (_final - _initial) * t));
        return _elapsed >= _duration ? _elapsed - _duration : -1;
    }
}
