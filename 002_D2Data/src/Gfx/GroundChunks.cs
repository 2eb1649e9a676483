/*
 * Caches rendered square pieces of the ground image, keyed by chunk coordinates, and evicts the
 * least recently used ones beyond Capacity. Get renders a missing chunk outside the lock through
 * the current GroundComposer and stores both the image and the composer's input bytes. A
 * generation counter, raised by Clear and Refresh, stops a render that began before either call
 * from entering the cache. Refresh compares each stored input with fresh ones to keep only the
 * unchanged chunks. All shared state is guarded by _lock.
 */
namespace D2.Data.Gfx;

/// <summary>
/// Кэш отрисованных фрагментов грунта: квадратные чанки в экранных координатах,
/// давно не использованные вытесняются сверх ёмкости.
/// </summary>
public sealed class GroundChunks
{
    public int ChunkSize { get; }
    public int Capacity { get; }

    readonly object _lock = new();
    /// <summary>
    /// Each node also holds its chunk key, so eviction from the list tail can remove the dictionary
    /// entry too.
    /// </summary>
    readonly Dictionary<(int, int), LinkedListNode<((int, int), RgbaImage)>> _cache = [];
    /// <summary>
    /// Holds the composer inputs of each cached chunk, added and removed together with _cache.
    /// </summary>
    readonly Dictionary<(int, int), byte[]> _inputs = [];
    /// <summary>
    /// The head is the most recently used chunk, and the tail is the next one evicted.
    /// </summary>
    readonly LinkedList<((int, int), RgbaImage)> _recent = [];
    GroundComposer _composer;
    int _generation;
    public int Composed { get; private set; }
    public int Cached { get { lock (_lock) return _cache.Count; } }

    public GroundChunks(GroundComposer composer, int chunkSize = 256, int capacity = 64)
    {
        ArgumentNullException.ThrowIfNull(composer);
        ArgumentOutOfRangeException.ThrowIfLessThan(chunkSize, 64);
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _composer = composer;
        ChunkSize = chunkSize;
        Capacity = capacity;
    }

    /// <summary>Экранная рамка карты со стороной <paramref name="size"/> клеток.</summary>
    public static (int Left, int Top, int Width, int Height) MapBounds(int size) =>
        (-(size - 1) * 32, 0, size * 64, size * 32);

    /// <summary>Чанки, накрывающие область. Вещь в себе: без карты и без кэша.</summary>
    public IEnumerable<(int X, int Y)> Covering(int left, int top, int width, int height)
    {
        // FloorDiv rounds toward minus infinity, so negative coordinates fall into negative
        // chunks. With size 256, left -100 and width 300 give x0 = -1 and x1 = 0.
        var x0 = FloorDiv(left, ChunkSize);
        var x1 = FloorDiv(left + width - 1, ChunkSize);
        var y0 = FloorDiv(top, ChunkSize);
        var y1 = FloorDiv(top + height - 1, ChunkSize);
        for (var y = y0; y <= y1; y++)
            for (var x = x0; x <= x1; x++)
                yield return (x, y);
    }

    public (int X, int Y) Origin((int X, int Y) chunk) =>
        (chunk.X * ChunkSize, chunk.Y * ChunkSize);

    public bool IsCached((int X, int Y) chunk)
    {
        lock (_lock) return _cache.ContainsKey(chunk);
    }

    public RgbaImage Get((int X, int Y) chunk)
    {
        GroundComposer composer;
        int generation;
        // The composer and generation are captured together so the render and the later staleness
        // check refer to the same state.
        lock (_lock)
        {
            if (_cache.TryGetValue(chunk, out var node))
            {
                _recent.Remove(node);
                _recent.AddFirst(node);
                return node.Value.Item2;
            }
            composer = _composer;
            generation = _generation;
        }
        var (x, y) = Origin(chunk);
        // Rendering outside the lock lets other threads read the cache meanwhile. Two threads may
        // render the same chunk; both renders are counted, and the first one stored wins.
        var area = composer.Inputs(x, y, ChunkSize, ChunkSize);
        var image = composer.Render(x, y, ChunkSize, ChunkSize);
        lock (_lock)
        {
            Composed++;
            // Чанк уже положен в кэш или кэш сброшен после начала отрисовки.
            if (_cache.ContainsKey(chunk) || generation != _generation)
                return image;
            _cache[chunk] = _recent.AddFirst((chunk, image));
            _inputs[chunk] = area;
            // One chunk is added at a time, so this removes at most one tail entry.
            while (_cache.Count > Capacity)
            {
                var last = _recent.Last!;
                _recent.RemoveLast();
                _cache.Remove(last.Value.Item1);
                _inputs.Remove(last.Value.Item1);
            }
        }
        // A discarded render is still returned to the caller, just not cached.
        return image;
    }

    /// <summary>Сбросить кэш целиком.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            _cache.Clear();
            _recent.Clear();
            _inputs.Clear();
            // Отрисовка, начатая до очистки, в кэш уже не попадёт.
            _generation++;
        }
    }

    /// <summary>
    /// Сменить компоновщик, если он задан, и оставить в кэше лишь чанки, чьи
    /// входные данные не изменились. Возвращает оставленные чанки.
    /// </summary>
    public IReadOnlySet<(int X, int Y)> Refresh(GroundComposer? composer = null)
    {
        List<((int X, int Y) Chunk, byte[]? Inputs)> recent;
        GroundComposer current;
        lock (_lock)
        {
            if (composer is not null)
                _composer = composer;
            // Raising the generation keeps renders started under the old composer out of the
            // cache.
            _generation++;
            current = _composer;
            recent = _recent.Select(n => (n.Item1, _inputs.GetValueOrDefault(n.Item1))).ToList();
        }
        var kept = new HashSet<(int, int)>();
        foreach (var (chunk, inputs) in recent)
        {
            var (x, y) = Origin(chunk);
            // A chunk without stored inputs is never kept; the comparison runs outside the lock.
            if (inputs is not null && inputs.AsSpan().SequenceEqual(current.Inputs(x, y, ChunkSize, ChunkSize)))
                kept.Add(chunk);
        }
        lock (_lock)
        {
            // Only chunks from the snapshot are removed; chunks rendered and cached between the
            // two locks stay.
            foreach (var (chunk, _) in recent.Where(e => !kept.Contains(e.Chunk)))
                if (_cache.Remove(chunk, out var node))
                {
                    _recent.Remove(node);
                    _inputs.Remove(chunk);
                }
        }
        return kept;
    }

    /// <summary>
    /// Floor on the double quotient is what gives the rounding toward minus infinity used by
    /// Covering.
    /// </summary>
    static int FloorDiv(int a, int b) => (int)Math.Floor(a / (double)b);
}
