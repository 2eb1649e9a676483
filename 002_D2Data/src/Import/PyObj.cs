using System.Collections;

namespace D2.Data.Import;

/// <summary>
/// Словарь в духе Python: ключи в порядке вставки, значение отсутствующего ключа — <c>null</c>.
/// Из него <see cref="PyJson"/> пишет объекты JSON в том же порядке.
/// </summary>
public sealed class PyObj : IEnumerable<KeyValuePair<string, object?>>
{
    private readonly OrderedDictionary<string, object?> _items = new(StringComparer.Ordinal);

    /// <summary>
    /// Reading a missing key gives null instead of throwing; writing an existing key keeps its
    /// place in the order.
    /// </summary>
    public object? this[string key]
    {
        get => _items.GetValueOrDefault(key);
        set => _items[key] = value;
    }

    public int Count => _items.Count;

    public IEnumerable<string> Keys => _items.Keys;

    public bool ContainsKey(string key) => _items.ContainsKey(key);

    public bool Remove(string key) => _items.Remove(key);

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
