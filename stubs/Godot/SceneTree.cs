// Stand-in for the Godot engine's C# API (GodotSharp 4.5), written from the calls 003_D2Godot makes:
// the SceneTree main loop — the frame pump, deferred calls, timers, tweens, the delete queue — and Timer.
using System.Collections.Concurrent;

namespace Godot;

public class MainLoop : GodotObject
{
    public new class SignalName : GodotObject.SignalName { }
}

public partial class SceneTree : MainLoop
{
    private static SceneTree? _current;
    private static readonly ConcurrentQueue<Action> Deferred = new();
    private static readonly ConcurrentQueue<Node> DeleteQueue = new();

    private readonly List<SceneTreeTimer> _timers = new();
    private readonly List<Tween> _tweens = new();
    private readonly List<Timer> _nodeTimers = new();
    private int _quitCode = -1;

    public SceneTree(Vector2I windowSize)
    {
        _current = this;
        Root = new Window { Name = "root" };
        Root.SetRootSize(windowSize);
        Root.AttachAsRoot(this);
    }

    internal static SceneTree? Current => _current;

    public Window Root { get; }

    public event Action<Node>? NodeAdded;
    public event Action<Node>? NodeRemoved;

    internal long FrameCount { get; private set; }
    internal long NodesInTree { get; private set; }
    internal bool QuitRequested => _quitCode >= 0;
    internal int ExitCode => Math.Max(0, _quitCode);

    /// <summary>Stops the main loop after the current frame with the given process exit code.</summary>
    public void Quit(int exitCode = 0)
    {
        if (_quitCode < 0) _quitCode = exitCode;
    }

    /// <summary>
    /// The three flags are ignored: the timer counts plain frame deltas and always runs in the
    /// process pass. Godot honours processAlways, processInPhysics and ignoreTimeScale.
    /// </summary>
    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        var timer = new SceneTreeTimer(timeSec);
        _timers.Add(timer);
        return timer;
    }

    internal void AttachRoot(Window root) => root.EnterAsRoot(this);

    internal static void Defer(Action action) => Deferred.Enqueue(action);

    /// <summary>Runs an engine callback; an exception is printed and the engine goes on, as in the engine.</summary>
    internal static void Guard(Action action)
    {
        try { action(); }
        catch (Exception e)
        {
            GD.PrintErr($"ERROR: {e.GetType().FullName}: {e.Message}");
            GD.PrintErr($"   at: {e.StackTrace?.Trim()}");
        }
    }

    internal static void Reset()
    {
        Deferred.Clear();
        DeleteQueue.Clear();
        _current = null;
    }

    internal static void QueueDelete(Node node) => DeleteQueue.Enqueue(node);

    internal static Tween AddTween(Tween tween)
    {
        (_current ?? throw new InvalidOperationException("No SceneTree is running.")).AddTweenHere(tween);
        return tween;
    }

    private void AddTweenHere(Tween tween) => _tweens.Add(tween);

    internal void OnNodeAdded(Node node)
    {
        NodesInTree++;
        if (node is Timer t) _nodeTimers.Add(t);
        NodeAdded?.Invoke(node);
        ResumeAwaiters("node_added", node);
    }

    internal void OnNodeRemoved(Node node)
    {
        NodesInTree--;
        if (node is Timer t) _nodeTimers.Remove(t);
        NodeRemoved?.Invoke(node);
        ResumeAwaiters("node_removed", node);
    }

    /// <summary>One frame of the main loop; false once Quit was called.</summary>
    internal bool Iterate(double delta)
    {
        FrameCount++;
        MainThreadContext.RunPending();
        ResumeAwaiters(SignalName.ProcessFrame);
        FlushDeferred();
        var nodes = Root.Subtree();
        // Only the Processing flag is checked. ProcessMode is never read and there is no pause,
        // while Godot skips Pausable nodes while the tree is paused.
        foreach (var node in nodes)
            if (node.Processing && node.IsInsideTree() && !node.Freed)
                Guard(() => node._Process(delta));
        FlushDeferred();
        foreach (var timer in _timers.ToList())
            if (timer.Step(delta)) _timers.Remove(timer);
        foreach (var timer in _nodeTimers.ToList()) timer.Step(delta);
        foreach (var tween in _tweens.ToList())
        {
            tween.Step(delta);
            if (tween.Done) _tweens.Remove(tween);
        }
        foreach (var node in nodes)
            if (node is IPlaybackClock player && node.IsInsideTree() && !node.Freed) player.Advance(delta);
        FlushDeferred();
        FlushDeletes();
        return !QuitRequested;
    }

    internal static void FlushDeferred()
    {
        for (int guard = 0; guard < 100_000; guard++)
        {
            bool ran = MainThreadContext.RunPending() > 0;
            if (Deferred.TryDequeue(out var action)) Guard(action);
            else if (!ran) return;
        }
    }

    private static void FlushDeletes()
    {
        while (DeleteQueue.TryDequeue(out var node)) node.Free();
    }

    /// <summary>Engine shutdown: the tree's nodes leave it (children first) and are freed.</summary>
    internal void Finish()
    {
        FlushDeferred();
        FlushDeletes();
        var children = Root.GetChildren().ToList();
        Root.ExitChildren();
        foreach (var child in Enumerable.Reverse(children)) child.Free();
        Root.DetachRoot();
        if (_current == this) _current = null;
    }

    public new class SignalName : MainLoop.SignalName
    {
        public static readonly StringName ProcessFrame = "process_frame";
        public static readonly StringName NodeAdded = "node_added";
        public static readonly StringName NodeRemoved = "node_removed";
    }
}

/// <summary>A one-shot timer of the scene tree.</summary>
public class SceneTreeTimer : RefCounted
{
    internal SceneTreeTimer(double time) => TimeLeft = time;

    public double TimeLeft { get; set; }

    public event Action? Timeout;

    internal bool Step(double delta)
    {
        TimeLeft -= delta;
        if (TimeLeft > 0) return false;
        SceneTree.Guard(() => Timeout?.Invoke());
        ResumeAwaiters("timeout");
        return true;
    }
}

/// <summary>A repeating timer node, started by Autostart when it enters the tree.</summary>
public class Timer : Node
{
    private double _left;
    private bool _running;

    public double WaitTime { get; set; } = 1.0;
    public bool Autostart { get; set; }

    public event Action? Timeout;

    private void Start()
    {
        _left = WaitTime;
        _running = true;
    }

    private protected override void EnteredTree()
    {
        if (Autostart && !_running) Start();
    }

    internal void Step(double delta)
    {
        if (!_running) return;
        _left -= delta;
        if (_left > 0) return;
        _left += Math.Max(WaitTime, 1e-6);
        SceneTree.Guard(() => Timeout?.Invoke());
        ResumeAwaiters("timeout");
    }
}

/// <summary>Audio and video players that keep a play clock advanced by the frame pump.</summary>
internal interface IPlaybackClock
{
    void Advance(double delta);
}

/// <summary>Runs async continuations posted on the main thread at the next frame, as the engine's context does.</summary>
internal sealed class MainThreadContext : SynchronizationContext
{
    private static readonly ConcurrentQueue<(SendOrPostCallback, object?)> Pending = new();
    private static MainThreadContext? _instance;
    private static int _thread;

    internal static void Install()
    {
        _instance ??= new MainThreadContext();
        _thread = Environment.CurrentManagedThreadId;
        SetSynchronizationContext(_instance);
    }

    public override void Post(SendOrPostCallback d, object? state) => Pending.Enqueue((d, state));

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (Environment.CurrentManagedThreadId == _thread) d(state);
        else
        {
            using var done = new ManualResetEventSlim();
            Pending.Enqueue((s => { try { d(s); } finally { done.Set(); } }, state));
            done.Wait();
        }
    }

    public override SynchronizationContext CreateCopy() => this;

    /// <returns>How many continuations ran.</returns>
    internal static int RunPending()
    {
        int n = Pending.Count, ran = 0;
        while (n-- > 0 && Pending.TryDequeue(out var item))
        {
            SceneTree.Guard(() => item.Item1(item.Item2));
            ran++;
        }
        return ran;
    }
}
