// Stand-in for the Godot engine's C# API (GodotSharp 4.5), written from the calls 003_D2Godot makes:
// Godot.Collections.Array, Array<T> and Dictionary.
using System.Collections;

namespace Godot.Collections;

public sealed class Array : IEnumerable<Variant>
{
    private readonly List<Variant> _items = new();

    public Array() { }

    public int Count => _items.Count;
    public Variant this[int index] { get => _items[index]; set => _items[index] = value; }
    public void Add(Variant item) => _items.Add(item);
    public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A typed array; here a plain list of the elements.</summary>
public sealed class Array<T> : IList<T>, IReadOnlyList<T>
{
    private readonly List<T> _items;

    public Array() => _items = new();
    public Array(IEnumerable<T> items) => _items = new(items);

    public int Count => _items.Count;
    public bool IsReadOnly => false;
    public T this[int index] { get => _items[index]; set => _items[index] = value; }
    public void Add(T item) => _items.Add(item);
    public void Clear() => _items.Clear();
    public bool Contains(T item) => _items.Contains(item);
    public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
    public int IndexOf(T item) => _items.IndexOf(item);
    public void Insert(int index, T item) => _items.Insert(index, item);
    public bool Remove(T item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Keys keep their insertion order, as in the engine.</summary>
public sealed class Dictionary : IEnumerable<KeyValuePair<Variant, Variant>>
{
    private readonly List<Variant> _order = new();
    private readonly System.Collections.Generic.Dictionary<Variant, Variant> _map = new();

    public Dictionary() { }

    public int Count => _map.Count;
    public IEnumerable<Variant> Keys => _order;

    public Variant this[Variant key]
    {
        get => _map.TryGetValue(key, out var v) ? v : throw new KeyNotFoundException($"Key not found: {key}");
        set
        {
            if (!_map.ContainsKey(key)) _order.Add(key);
            _map[key] = value;
        }
    }

    public bool ContainsKey(Variant key) => _map.ContainsKey(key);
    public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator()
        => _order.Select(k => new KeyValuePair<Variant, Variant>(k, _map[k])).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
