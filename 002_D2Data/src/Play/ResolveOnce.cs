namespace D2.Data.Play;

/// <summary>Исход, вычисляемый один раз.</summary>
public sealed class ResolveOnce<T> where T : class
{
    /// <summary>Признак: исход уже выбран.</summary>
    public bool Done => _ready.IsSet;

    /// <summary>Сигнал готовности исхода.</summary>
    private readonly ManualResetEventSlim _ready = new(false);

    private int _claimed;
    private T? _value;

    /// <summary>Готовый исход или null.</summary>
    public T? Value => _ready.IsSet ? _value : null;

    /// <summary>Задаёт исход, если право на него ещё никто не занял.</summary>
    public bool TrySet(T value)
    {
        // Run and TrySet share this claim, so only the first caller across both sets the outcome.
        // Later TrySet calls return false.
        if (Interlocked.CompareExchange(ref _claimed, 1, 0) != 0) return false;
        // The value is stored before the signal, so anyone who sees it set reads the value.
        _value = value;
        _ready.Set();
        return true;
    }

    /// <summary>Возвращает готовый исход или вычисляет его первый блокирующий вызов.</summary>
    public T Run(Func<T> make)
    {
        ArgumentNullException.ThrowIfNull(make);
        // Losers block until the winner signals.
        if (Interlocked.CompareExchange(ref _claimed, 1, 0) != 0) { _ready.Wait(); return _value!; }
        try { _value = make(); } finally { _ready.Set(); }
        return _value;
    }
}
