// Stand-in for the Godot engine's C# API (GodotSharp 4.5), written from the calls 003_D2Godot makes:
// GodotObject (meta, deferred calls, awaitable signals, freeing), RefCounted, Resource, GD printing,
// and the 4.5 Logger / ScriptBacktrace.
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Godot;

public class GodotObject : IDisposable
{
    public const long NotificationPredelete = 1;

    private static long _live;
    private Dictionary<StringName, Variant>? _meta;
    private List<(StringName Signal, SignalAwaiter Awaiter)>? _awaiters;

    internal bool Freed;

    public GodotObject() => Interlocked.Increment(ref _live);

    internal static long LiveCount => Interlocked.Read(ref _live);

    public static bool IsInstanceValid(GodotObject? instance) => instance is not null && !instance.Freed;

    public virtual void _Notification(int what) { }

    public void SetMeta(StringName name, Variant value) => (_meta ??= new())[name] = value;
    public Variant GetMeta(StringName name, Variant @default = default)
        => _meta != null && _meta.TryGetValue(name, out var v) ? v : @default;
    public bool HasMeta(StringName name) => _meta != null && _meta.ContainsKey(name);

    /// <summary>An awaitable that the object resumes the next time it emits <paramref name="signal"/>.</summary>
    public SignalAwaiter ToSignal(GodotObject source, StringName signal)
    {
        var awaiter = new SignalAwaiter();
        lock (source) (source._awaiters ??= new()).Add((signal, awaiter));
        return awaiter;
    }

    /// <summary>Resumes the awaiters of a signal (called by the stand-in where the engine emits it).</summary>
    internal void ResumeAwaiters(StringName signal, params Variant[] args)
    {
        List<SignalAwaiter> ready;
        lock (this)
        {
            if (_awaiters == null || _awaiters.Count == 0) return;
            ready = _awaiters.Where(a => a.Signal == signal).Select(a => a.Awaiter).ToList();
            _awaiters.RemoveAll(a => a.Signal == signal);
        }
        foreach (var awaiter in ready) awaiter.Complete(args);
    }

    /// <summary>Calls a method by its engine (snake_case) name at the end of the frame.</summary>
    public void CallDeferred(StringName method, params Variant[] args)
    {
        string name = string.Concat(((string)method!).Split('_').Select(p => p.Length == 0 ? p : char.ToUpperInvariant(p[0]) + p[1..]));
        var target = GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .Where(m => m.Name == name && m.GetParameters().Length >= args.Length
                && m.GetParameters().Skip(args.Length).All(p => p.HasDefaultValue))
            .OrderBy(m => m.GetParameters().Length).FirstOrDefault()
            ?? throw new MissingMethodException(GetType().Name, name);
        var parameters = target.GetParameters();
        var values = parameters.Select((p, i) => i < args.Length ? Convert(args[i], p.ParameterType) : p.DefaultValue).ToArray();
        SceneTree.Defer(() => { if (!Freed) target.Invoke(this, values); });
    }

    private static object? Convert(Variant value, Type type) => value.Obj switch
    {
        null => null,
        var o when type.IsInstanceOfType(o) => o,
        long l when type == typeof(int) => (int)l,
        double d when type == typeof(float) => (float)d,
        var o => System.Convert.ChangeType(o, type, System.Globalization.CultureInfo.InvariantCulture),
    };

    /// <summary>The engine's handle is released here; the stand-in holds none.</summary>
    public void Dispose() => GC.SuppressFinalize(this);

    internal void MarkFreed(bool notify = true)
    {
        if (Freed) return;
        if (notify) _Notification((int)NotificationPredelete);
        Freed = true;
        Interlocked.Decrement(ref _live);
    }

    public class MethodName
    {
        protected MethodName() { }
    }

    public class SignalName
    {
        protected SignalName() { }
    }
}

public class RefCounted : GodotObject { }

public class Resource : RefCounted
{
    /// <summary>A member-wise copy; types holding buffers (Image) copy them deeply.</summary>
    public virtual Resource Duplicate(bool subresources = false) => (Resource)MemberwiseClone();
}

/// <summary>The awaitable returned by <see cref="GodotObject.ToSignal"/>; the frame pump resumes it on the main thread.</summary>
public sealed class SignalAwaiter : INotifyCompletion
{
    private Action? _continuation;
    private Variant[] _result = System.Array.Empty<Variant>();
    private bool _completed;

    public SignalAwaiter GetAwaiter() => this;
    public bool IsCompleted => _completed;
    public Variant[] GetResult() => _result;

    public void OnCompleted(Action continuation)
    {
        if (_completed) continuation();
        else _continuation += continuation;
    }

    internal void Complete(Variant[] args)
    {
        _result = args;
        _completed = true;
        var next = _continuation;
        _continuation = null;
        if (next != null) SceneTree.Guard(next);
    }
}

public static class GD
{
    private static readonly object Gate = new();

    /// <summary>Where Print goes (the host may redirect it).</summary>
    internal static TextWriter Out = Console.Out;
    /// <summary>Where PrintErr, PushError and PushWarning go.</summary>
    internal static TextWriter Err = Console.Error;

    public static void Print(string what)
    {
        lock (Gate) Out.WriteLine(what);
        foreach (var logger in OS.Loggers) logger._LogMessage(what + "\n", false);
    }

    public static void PrintErr(string what)
    {
        lock (Gate) Err.WriteLine(what);
        foreach (var logger in OS.Loggers) logger._LogMessage(what + "\n", true);
    }

    public static void PushError(string message) => Push(message, Logger.ErrorType.Error, "ERROR");

    public static void PushWarning(string message) => Push(message, Logger.ErrorType.Warning, "WARNING");

    private static void Push(string message, Logger.ErrorType type, string label)
    {
        var frame = new System.Diagnostics.StackTrace(2, true).GetFrame(0);
        string function = frame?.GetMethod()?.Name ?? "";
        string file = frame?.GetFileName() ?? "";
        int line = frame?.GetFileLineNumber() ?? 0;
        lock (Gate)
        {
            Err.WriteLine($"{label}: {message}");
            Err.WriteLine($"   at: {function} ({file}:{line})");
        }
        var trace = new Collections.Array<ScriptBacktrace> { new ScriptBacktrace(Environment.StackTrace) };
        foreach (var logger in OS.Loggers)
            logger._LogError(function, file, line, message, "", false, (int)type, trace);
    }
}

/// <summary>Godot 4.5: receives the engine's messages and errors once registered with <see cref="OS.AddLogger"/>.</summary>
public class Logger : RefCounted
{
    public enum ErrorType
    {
        Error = 0,
        Warning = 1,
        Script = 2,
        Shader = 3,
    }

    public virtual void _LogError(string function, string file, int line, string code, string rationale,
        bool editorNotify, int errorType, Collections.Array<ScriptBacktrace> scriptBacktraces) { }

    public virtual void _LogMessage(string message, bool error) { }
}

/// <summary>Godot 4.5: a script call stack; here the C# stack at the point of the error.</summary>
public class ScriptBacktrace : RefCounted
{
    private readonly string _stack;

    internal ScriptBacktrace(string stack) => _stack = stack;

    public string Format(int indentAll = 0, int indentFrames = 4)
        => string.Join("\n", _stack.Split('\n').Select(l => new string(' ', indentAll + indentFrames) + l.Trim()));
}
