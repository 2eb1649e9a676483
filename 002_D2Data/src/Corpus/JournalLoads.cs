using System.Runtime.CompilerServices;
using D2.Data.Diagnostics;

namespace D2.Data.Corpus;

/// Отмечает строку журнала, открывающую загрузку: первая встреченная нить — нить интерфейса; первая же
/// строка другой нити, кроме уже открывшей и кроме диагностических строк, открывает загрузку и запоминает
/// свою нить.
public sealed class JournalLoads
{
    /// <summary>
    /// Both stay null until lines arrive. The UI thread is fixed by the very first line.
    /// </summary>
    private long? _ui;
    private long? _game;

    /// Диагностическая строка (<see cref="AvJournal"/>) загрузку не открывает.
    public static bool IsAvLine(string line)
    {
        var ev = CorpusReader.EvOf(line);
        return ev is not null && AvJournal.Events.Contains(ev);
    }

    /// Открывает ли событие этой нити загрузку.
    public bool Opens(long tid, bool av) => Other(tid) && !av && Take(tid);

    public bool Opens(CorpusEvent e)
    {
        ArgumentNullException.ThrowIfNull(e);
        return Opens(e.Tid, e is AvProbeEvent);
    }

    /// <summary>
    /// Other runs first, so even a diagnostic first line claims the UI thread. A diagnostic line
    /// from another thread opens nothing and leaves the game thread unchanged.
    /// </summary>
    public bool Opens(long tid, string line) => Other(tid) && !IsAvLine(line) && Take(tid);

    private bool Other(long tid)
    {
        // Lines from the UI thread or the thread that opened the current load never open another.
        if (_ui is { } ui) return tid != ui && tid != _game;
        _ui = tid;
        return false;
    }

    /// Запоминает нить, открывшую загрузку.
    private bool Take(long tid)
    {
        _game = tid;
        return true;
    }
}
