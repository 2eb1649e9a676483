// Stand-in for the Godot engine's C# API (GodotSharp 4.5), written from the calls 003_D2Godot makes:
// Variant (a tagged box), StringName, NodePath, Rid, Callable, Error, Godot.Collections and Json.
using System.Collections;
using System.Globalization;
using System.Text;

namespace Godot;

/// <summary>
/// Only some of Godot's error codes are declared here, and the ones declared keep Godot's numbers.
/// </summary>
public enum Error
{
    Ok = 0,
    Failed = 1,
    FileNotFound = 7,
    FileCantOpen = 12,
    FileCantWrite = 13,
    FileCantRead = 14,
    FileUnrecognized = 15,
    FileCorrupt = 16,
    InvalidData = 30,
    InvalidParameter = 31,
}

/// <summary>A value of any engine type, kept as the boxed C# value.</summary>
public readonly struct Variant : IEquatable<Variant>
{
    internal readonly object? Obj;

    private Variant(object? value) => Obj = value;

    internal static Variant From(object? value) => value switch
    {
        Variant v => v,
        null => default,
        int i => (long)i,
        float f => (double)f,
        _ => new Variant(value),
    };

    public static implicit operator Variant(string from) => new(from);
    public static implicit operator Variant(int from) => new((long)from);
    public static implicit operator Variant(long from) => new(from);
    public static implicit operator Variant(float from) => new((double)from);
    public static implicit operator Variant(double from) => new(from);
    public static implicit operator Variant(Vector2 from) => new(from);
    public static implicit operator Variant(Rid from) => new(from);
    public static implicit operator Variant(Color from) => new(from);
    public static implicit operator Variant(GodotObject from) => new(from);
    public static implicit operator Variant(Collections.Array from) => new(from);
    public static implicit operator Variant(Collections.Dictionary from) => new(from);

    public static explicit operator string(Variant from) => from.AsString();
    public static explicit operator int(Variant from) => from.AsInt32();
    public static explicit operator long(Variant from) => from.AsInt64();
    public static explicit operator float(Variant from) => from.AsSingle();
    public static explicit operator double(Variant from) => from.AsDouble();
    public static explicit operator Vector2(Variant from) => from.AsVector2();

    /// <summary>
    /// In this stub, any non-null value other than a bool or a number converts to true, so an empty
    /// string or a zero vector also gives true. In Godot, those values convert to false.
    /// </summary>
    internal bool AsBool() => Obj switch { bool b => b, long l => l != 0, double d => d != 0, _ => Obj is not null };

    public string AsString() => Obj switch
    {
        null => "<null>",
        string s => s,
        bool b => b ? "true" : "false",
        double d => Json.Number(d),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => Obj.ToString() ?? "",
    };

    public int AsInt32() => (int)AsInt64();
    internal long AsInt64() => Obj switch
    {
        long l => l,
        double d => (long)d,
        bool b => b ? 1 : 0,
        string s => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0,
        _ => 0,
    };
    public float AsSingle() => (float)AsDouble();
    internal double AsDouble() => Obj switch
    {
        double d => d,
        long l => l,
        bool b => b ? 1 : 0,
        string s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0,
        _ => 0,
    };
    public Vector2 AsVector2() => Obj switch { Vector2 v => v, Vector2I v => v, _ => default };
    public Rid AsRid() => Obj is Rid r ? r : default;

    public bool Equals(Variant other) => Equals(Obj, other.Obj);
    public override bool Equals(object? obj) => obj is Variant v && Equals(v);
    public override int GetHashCode() => Obj?.GetHashCode() ?? 0;
    public override string ToString() => AsString();
}

public sealed class StringName : IEquatable<StringName>
{
    private readonly string _name;

    public StringName() => _name = "";
    public StringName(string name) => _name = name ?? "";

    public static implicit operator StringName(string from) => new(from);
    public static implicit operator string?(StringName? from) => from?._name;

    public bool IsEmpty => _name.Length == 0;
    public bool Equals(StringName? other) => other is not null && other._name == _name;
    public override bool Equals(object? obj) => obj is StringName s && Equals(s);
    public override int GetHashCode() => _name.GetHashCode();
    public static bool operator ==(StringName? a, StringName? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(StringName? a, StringName? b) => !(a == b);
    public override string ToString() => _name;
}

public sealed class NodePath
{
    private readonly string _path;

    public NodePath(string path) => _path = path ?? "";

    public static implicit operator NodePath(string from) => new(from);
    public static implicit operator string(NodePath from) => from._path;
    public override string ToString() => _path;
}

/// <summary>An opaque handle of an engine-side object (viewport, font, shaped line).</summary>
public readonly struct Rid : IEquatable<Rid>
{
    private static long _next;

    public ulong Id { get; }

    private Rid(ulong id) => Id = id;

    internal static Rid Next() => new((ulong)Interlocked.Increment(ref _next));

    public bool IsValid => Id != 0;
    public bool Equals(Rid other) => Id == other.Id;
    public override bool Equals(object? obj) => obj is Rid r && Equals(r);
    public override int GetHashCode() => Id.GetHashCode();
    public static bool operator ==(Rid a, Rid b) => a.Id == b.Id;
    public static bool operator !=(Rid a, Rid b) => a.Id != b.Id;
    public override string ToString() => $"RID({Id})";
}

/// <summary>A method to call later: here a C# delegate queued on the scene tree's deferred calls.</summary>
public readonly struct Callable
{
    private readonly Delegate? _delegate;

    private Callable(Delegate d) => _delegate = d;

    public static Callable From(Action action) => new(action);
    public static Callable From<TResult>(Func<TResult> func) => new(func);

    /// <summary>Runs at the end of the current frame (the deferred-call flush of the frame pump).</summary>
    public void CallDeferred(params Variant[] args)
    {
        var target = _delegate ?? throw new InvalidOperationException("Callable is null.");
        SceneTree.Defer(() => target.DynamicInvoke(target.Method.GetParameters().Length == 0 ? null
            : args.Select(a => a.Obj).ToArray()));
    }
}

public static class Json
{
    /// <summary>JSON text of a Variant tree; keys are sorted as the engine does by default.</summary>
    public static string Stringify(Variant data, string indent = "", bool sortKeys = true, bool fullPrecision = false)
    {
        // fullPrecision is never read here, so doubles are always written in round-trip form.
        // Godot adds the unreliable digits only when fullPrecision is true.
        var sb = new StringBuilder();
        Write(sb, data.Obj, indent, "", sortKeys);
        return sb.ToString();
    }

    internal static string Number(double d)
    {
        if (double.IsNaN(d) || double.IsInfinity(d)) return d.ToString(CultureInfo.InvariantCulture);
        var text = d.ToString("R", CultureInfo.InvariantCulture);
        return text.Contains('.') || text.Contains('E') ? text : text + ".0";
    }

    private static void Write(StringBuilder sb, object? value, string indent, string current, bool sortKeys)
    {
        string colon = indent.Length == 0 ? ":" : ": ";
        string end = indent.Length == 0 ? "" : "\n";
        switch (value)
        {
            case null: sb.Append("null"); break;
            case bool b: sb.Append(b ? "true" : "false"); break;
            case long l: sb.Append(l.ToString(CultureInfo.InvariantCulture)); break;
            case double d: sb.Append(Number(d)); break;
            case string s: sb.Append(System.Text.Json.JsonSerializer.Serialize(s)); break;
            case StringName n: sb.Append(System.Text.Json.JsonSerializer.Serialize(n.ToString())); break;
            case Collections.Array a:
                if (a.Count == 0) { sb.Append("[]"); break; }
                sb.Append('[').Append(end);
                for (int i = 0; i < a.Count; i++)
                {
                    sb.Append(current + indent);
                    Write(sb, a[i].Obj, indent, current + indent, sortKeys);
                    if (i < a.Count - 1) sb.Append(',');
                    sb.Append(end);
                }
                sb.Append(current).Append(']');
                break;
            case Collections.Dictionary dict:
                if (dict.Count == 0) { sb.Append("{}"); break; }
                sb.Append('{').Append(end);
                var keys = dict.Keys.ToList();
                if (sortKeys) keys.Sort((x, y) => string.CompareOrdinal(x.AsString(), y.AsString()));
                for (int i = 0; i < keys.Count; i++)
                {
                    sb.Append(current + indent);
                    sb.Append(System.Text.Json.JsonSerializer.Serialize(keys[i].AsString())).Append(colon);
                    Write(sb, dict[keys[i]].Obj, indent, current + indent, sortKeys);
                    if (i < keys.Count - 1) sb.Append(',');
                    sb.Append(end);
                }
                sb.Append(current).Append('}');
                break;
            default: sb.Append(System.Text.Json.JsonSerializer.Serialize(Variant.From(value).AsString())); break;
        }
    }
}
