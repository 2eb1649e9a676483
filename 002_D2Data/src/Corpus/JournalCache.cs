using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace D2.Data.Corpus;

/// Кэширует разобранный журнал в памяти ровно на время прогона (SPEC.md §7.6.1). Процесс пакетный: кэш живёт
/// в его статике и кончается с процессом — иного срока жизни не нужно. Ключ — путь, размер и время записи:
/// взгляд на переписанный или оборванный журнал дал бы чужой набор. На диске не копится ничего.
public static partial class JournalCache
{
    /// <summary>
    /// The Lazy makes one Index run per key even when several threads ask at once. A Lazy that
    /// failed keeps its exception, which is why Of removes it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<Journal>> Loaded = new(StringComparer.OrdinalIgnoreCase);

    /// Читает журнал целиком — когда идентификаторы ничего бы не сузили.
    public static IEnumerable<CorpusEvent> Read(string path)
    {
        var journal = Of(path);
        return journal != null ? journal.All() : CorpusReader.Read(path);
    }

    /// Читает только события этого идентификатора — в порядке записи, как по всему журналу. Журнал разобрался
    /// целиком один раз под первый же спрос; каждому следующему идентификатору остаётся его список ссылок.
    public static IEnumerable<CorpusEvent> Read(string path, string ev)
    {
        ArgumentNullException.ThrowIfNull(ev);
        var journal = Of(path);
        if (journal == null)
            return CorpusReader.Read(path, ev);
        // An identifier never seen in the journal yields an empty sequence without touching the
        // file. Parsing starts only when the result is enumerated.
        return journal.Ids.TryGetValue(ev, out int id) ? journal.Only(id) : [];
    }

    /// Читает только события этих идентификаторов одним проходом журнала — в порядке записи; кратные линии
    /// отдадут кратные события.
    public static IEnumerable<CorpusEvent> Read(string path, IReadOnlyCollection<string> evs)
    {
        ArgumentNullException.ThrowIfNull(evs);
        var journal = Of(path);
        if (journal == null)
            return CorpusReader.Read(path, evs);
        // The mask is sized to the named identifiers only, so lines without an identifier, which
        // have the last kind, are never selected here.
        var mask = new bool[journal.Ids.Count];
        foreach (string ev in evs)
            if (journal.Ids.TryGetValue(ev, out int id)) mask[id] = true;
        return journal.Where(mask);
    }

    public static IReadOnlyList<Battle> Battles(string path)
    {
        var journal = Of(path);
        return journal != null ? journal.Battles.Value : CorpusReader.Battles(path);
    }

    /// Сообщает, есть ли хоть одно событие: по разобранному журналу — по длине списка ссылок, не разбирая
    /// ни одной строки; без него — счётом по потоку.
    public static bool Has(string path, string ev) => Count(path, ev) > 0;

    public static int Count(string path, string ev)
    {
        var journal = Of(path);
        // Read from the postings length alone, so counting parses no line.
        return journal != null
            ? journal.Ids.TryGetValue(ev, out int id) ? journal.Postings[id].Length : 0
            : CorpusReader.Read(path, ev).Count();
    }

    /// Разобранный журнал, или <c>null</c>, если взгляд на этот путь кэшировать нельзя: файла нет или он
    /// длиннее массива. Неудавшийся разбор из кэша убирается, чтобы следующий спрос попробовал заново.
    private static Journal? Of(string path)
    {
        var full = Path.GetFullPath(path);
        var info = new FileInfo(full);
        // A missing file or one over Array.MaxLength returns null, and callers then stream the
        // file through CorpusReader instead.
        if (!info.Exists || info.Length > Array.MaxLength) return null;
        // For example "C:\run\j.jsonl|638000000000000000|52311". A rewrite that changes the time
        // or size gets a new key and a fresh index.
        string key = $"{full}|{info.LastWriteTimeUtc.Ticks}|{info.Length}";
        var lazy = Loaded.GetOrAdd(key, _ => new Lazy<Journal>(() => Journal.Index(full, info.LastWriteTimeUtc, info.Length)));
        try
        {
            return lazy.Value;
        }
        catch
        {
            // Removes only this exact Lazy, so a newer entry added under the same key by another
            // caller survives.
            Loaded.TryRemove(new KeyValuePair<string, Lazy<Journal>>(key, lazy));
            throw;
        }
    }

    /// Указатель журнала: где лежит каждая строка и какие строки — какого идентификатора; сами события
    /// разбираются позже — по первому спросу их идентификатора.
    private sealed partial class Journal
    {
        private const int Chunk = 1024;
        private const int SpanLimit = 1 << 20;
        private readonly string _path;
        private readonly DateTime _written;
        private readonly long _length;
        private readonly long[] _starts;
        private readonly int[] _lengths;
        private readonly int[] _kinds;
        private readonly int[] _ranks;   // место строки в списке ссылок своего вида
        private readonly Parsed?[] _parsed;

        public IReadOnlyDictionary<string, int> Ids { get; }
        public int[][] Postings { get; }
        public Lazy<IReadOnlyList<Battle>> Battles { get; }

        private Journal(string path, DateTime written, long length,
            List<long> starts, List<int> lengths, List<int> kinds, Dictionary<string, int> ids)
        {
            _path = path;
            _written = written;
            _length = length;
            _starts = starts.ToArray();
            _lengths = lengths.ToArray();
            Ids = ids;
            int unnamed = ids.Count;
            // Lines without an identifier (-1) take the extra last kind, ids.Count, so every array
            // below has unnamed + 1 slots.
            _kinds = kinds.Select(k => k < 0 ? unnamed : k).ToArray();
            var counts = new int[unnamed + 1];
            foreach (int k in _kinds) counts[k]++;
            Postings = counts.Select(c => new int[c]).ToArray();
            _ranks = new int[_kinds.Length];
            Array.Clear(counts);
            // Counting sort in two passes. For kinds [0,1,0], counts are [2,1], Postings become
            // [[0,2],[1]] and ranks [0,0,1].
            for (int i = 0; i < _kinds.Length; i++)
            {
                int k = _kinds[i];
                _ranks[i] = counts[k];
                Postings[k][counts[k]++] = i;
            }
            _parsed = new Parsed?[unnamed + 1];
            Battles = new Lazy<IReadOnlyList<Battle>>(() => CorpusReader.BattlesOf(All()));
        }

        /// Один проход по файлу: начало и длина каждой непустой строки (без перевода строки) и её вид по
        /// <see cref="KindOf"/>; сами строки не разбираются.
        public static Journal Index(string path, DateTime written, long length)
        {
            var starts = new List<long>();
            var lengths = new List<int>();
            var kinds = new List<int>();
            var ids = new Dictionary<string, int>(StringComparer.Ordinal);
            var names = ids.GetAlternateLookup<ReadOnlySpan<char>>();
            var name = new char[128];
            byte[] buffer = new byte[1 << 16];
            int filled = 0;   // bytes held in buffer
            long origin = 0;  // file offset of buffer[0]
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan))
            {
                int head = 0;  // start of the current line in buffer
                int scan = 0;  // where the search for '\n' resumes
                bool eof = false;
                while (true)
                {
                    int nl = buffer.AsSpan(scan, filled - scan).IndexOf((byte)'\n');
                    if (nl >= 0 || eof)
                    {
                        int end = nl >= 0 ? scan + nl : filled;
                        Add(buffer.AsSpan(head, end - head), origin + head);
                        if (nl < 0) break;
                        head = scan = end + 1;
                        continue;
                    }
                    // No full line in the buffer: move the tail to the front, grow for a line longer than the buffer.
                    if (head > 0)
                    {
                        buffer.AsSpan(head, filled - head).CopyTo(buffer);
                        origin += head;
                        filled -= head;
                        head = 0;
                    }
                    else if (filled == buffer.Length)
                        Array.Resize(ref buffer, (int)Math.Min(Array.MaxLength, (long)buffer.Length * 2));
                    scan = filled;
                    int read = stream.Read(buffer, filled, buffer.Length - filled);
                    if (read == 0) eof = true;
                    filled += read;
                }
            }
            // Смещения годны только для файла той длины, под которую заведён ключ кэша.
            if (origin + filled != length)
                throw new InvalidOperationException($"{path}: журнал переписан, пока строился указатель");
            return new Journal(path, written, length, starts, lengths, kinds, ids);

            void Add(ReadOnlySpan<byte> line, long start)
            {
                // As File.ReadLines: a UTF-8 BOM before the first line, a trailing CR and empty lines are dropped.
                if (start == 0 && line is [0xEF, 0xBB, 0xBF, ..]) { line = line[3..]; start = 3; }
                if (line.EndsWith("\r"u8)) line = line[..^1];
                if (line.Length == 0) return;
                starts.Add(start);
                lengths.Add(line.Length);
                kinds.Add(KindOf(line, ids, names, name));
            }
        }

        /// Разобраны ли уже события этого вида.
        private bool Warm(int kind) => Volatile.Read(ref _parsed[kind]) != null;

        /// Вид строки — номер её идентификатора; новый идентификатор получает следующий номер, строка без него — -1.
        private static int KindOf(ReadOnlySpan<byte> line, Dictionary<string, int> ids,
            Dictionary<string, int>.AlternateLookup<ReadOnlySpan<char>> names, Span<char> buffer)
        {
            int at = line.IndexOf("\"ev\":\""u8);
            if (at < 0) return -1;
            var rest = line[(at + 6)..];
            int end = rest.IndexOf((byte)'"');
            if (end < 0) return -1;
            var raw = rest[..end];
            // Names that fit the caller's buffer decode without allocating. Longer ones fall back
            // to a string.
            var chars = raw.Length <= buffer.Length ? buffer[..Encoding.UTF8.GetChars(raw, buffer)] : Encoding.UTF8.GetString(raw).AsSpan();
            if (names.TryGetValue(chars, out int id)) return id;
            id = ids.Count;
            // Written through the alternate lookup of ids, so ids.Count grows and the next new
            // name gets the next number.
            names[chars] = id;
            return id;
        }

        private void Ensure(IReadOnlyCollection<int> kinds)
        {
            if (kinds.All(Warm)) return;
            lock (_gate)
            {
                // Checked again under the lock, because another thread may have parsed these kinds
                // meanwhile.
                var todo = kinds.Distinct().Where(k => _parsed[k] == null).ToArray();
                if (todo.Length == 0) return;
                var info = new FileInfo(_path);
                // Offsets in the index are valid only for the file as it was indexed.
                if (info.LastWriteTimeUtc != _written || info.Length != _length)
                    throw new InvalidOperationException($"{_path}: журнал переписан, пока был в кэше");
                // Sorted so each chunk covers a forward range of the file. Chunks are Chunk lines
                // each, so 2500 lines give 3.
                var lines = todo.SelectMany(k => Postings[k]).Order().ToArray();
                // Куски строк разбираются параллельно; ошибка разбора копится на месте строки и бросается при её чтении.
                var events = new CorpusEvent[_parsed.Length][];
                foreach (int k in todo) events[k] = new CorpusEvent[Postings[k].Length];
                ExceptionDispatchInfo?[][] errors = new ExceptionDispatchInfo?[_parsed.Length][];
                using (var handle = File.OpenHandle(_path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    try
                    {
                        Parallel.For(0, (lines.Length + Chunk - 1) / Chunk, chunk => ParseChunk(handle, lines, chunk, events, errors));
                    }
                    catch (AggregateException e) when (e.InnerExceptions.Count == 1)
                    {
                        ExceptionDispatchInfo.Capture(e.InnerExceptions[0]).Throw();
                    }
                }
                // Each kind is published only after all its chunks finished. A throw above leaves
                // these kinds unparsed for a later retry.
                foreach (int k in todo) Volatile.Write(ref _parsed[k], new Parsed(events[k], errors[k]));
            }
        }

        /// Разбирает один кусок строк подряд по порядку в файле: кусок в пределах <see cref="SpanLimit"/> читается
        /// одним чтением, шире — каждая строка отдельно.
        private void ParseChunk(SafeFileHandle handle, int[] lines, int chunk,
            CorpusEvent[][] events, ExceptionDispatchInfo?[][] errors)
        {
            int first = chunk * Chunk;
            int last = Math.Min(lines.Length, first + Chunk);
            long span = _starts[lines[first]];
            // Bytes from the first line's start to the last line's end. Lines at 100 (len 20) and
            // 900 (len 50) give 850.
            long width = _starts[lines[last - 1]] + _lengths[lines[last - 1]] - span;
            // Строки куска отсортированы — одно чтение на весь кусок берёт и лишнее между ними, зато без скачков.
            bool joined = width <= SpanLimit;
            byte[] buffer = ArrayPool<byte>.Shared.Rent(joined ? (int)width : 4096);
            try
            {
                if (joined) ReadExactly(handle, buffer.AsSpan(0, (int)width), span);
                for (int at = first; at < last; at++)
                {
                    int i = lines[at];
                    int length = _lengths[i];
                    int kind = _kinds[i];
                    int offset = 0;
                    // Position of this line inside the one buffer read for the whole chunk.
                    if (joined) offset = (int)(_starts[i] - span);
                    else
                    {
                        if (buffer.Length < length)
                        {
                            // Rent may return a larger array, so the buffer is only replaced when
                            // this line is longer than what is held.
                            ArrayPool<byte>.Shared.Return(buffer);
                            buffer = ArrayPool<byte>.Shared.Rent(length);
                        }
                        ReadExactly(handle, buffer.AsSpan(0, length), _starts[i]);
                    }
                    try
                    {
                        // Each line writes its own slot, so parallel chunks need no lock here. A
                        // bad line does not stop the rest of its chunk.
                        events[kind][_ranks[i]] = CorpusReader.ParseLine(Encoding.UTF8.GetString(buffer, offset, length));
                    }
                    catch (Exception e)
                    {
                        // The per-kind error arrays are created lazily and shared across chunks,
                        // hence the lock.
                        lock (errors)
                        {
                            errors[kind] ??= new ExceptionDispatchInfo?[Postings[kind].Length];
                            errors[kind]![_ranks[i]] = ExceptionDispatchInfo.Capture(e);
                        }
                    }
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }

        /// Читает свою строку по смещению, а не из общего потока: файл один на все читатели.
        private void ReadExactly(SafeFileHandle handle, Span<byte> into, long offset)
        {
            int done = 0;
            while (done < into.Length)
            {
                int read = RandomAccess.Read(handle, into[done..], offset + done);
                // A zero read before the span is filled means the file shrank after indexing.
                if (read == 0) throw new EndOfStreamException($"{_path}: журнал короче указателя");
                done += read;
            }
        }

        private CorpusEvent At(int i)
        {
            var parsed = _parsed[_kinds[i]]!;
            // A line whose parse failed throws only when that line itself is read.
            parsed.Errors?[_ranks[i]]?.Throw();
            return parsed.Events[_ranks[i]];
        }

        private readonly object _gate = new();

        public IEnumerable<CorpusEvent> All()
        {
            Ensure([.. Enumerable.Range(0, _parsed.Length)]);
            for (int i = 0; i < _kinds.Length; i++) yield return At(i);
        }

        public IEnumerable<CorpusEvent> Only(int id)
        {
            Ensure([id]);
            foreach (int i in Postings[id]) yield return At(i);
        }

        public IEnumerable<CorpusEvent> Where(bool[] mask)
        {
            Ensure([.. Enumerable.Range(0, mask.Length).Where(k => mask[k])]);
            // The bound check skips the unnamed kind, which has no slot in the mask.
            for (int i = 0; i < _kinds.Length; i++)
                if (_kinds[i] < mask.Length && mask[_kinds[i]]) yield return At(i);
        }

        private sealed record Parsed(CorpusEvent[] Events, ExceptionDispatchInfo?[]? Errors);
    }
}
