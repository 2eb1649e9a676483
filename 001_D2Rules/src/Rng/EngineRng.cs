/*
 * Reproduces and searches the game's lagged-XOR generator. Every EngineRng starts from a private
 * copy of the shared RngTable words at a chosen ring index. Step and Next then move it forward.
 * RewindToTable and RewindToReseed run steps in reverse to find where a captured table left the
 * original one. Fit and FindAhead run forward until a list of observed (M, R) draws replays.
 * ScriptedRng serves fixed values through the same IRng call, so rules code can run on either
 * source.
 */
namespace D2.Rules.Rng;

/// <summary>
/// Генератор игры — кольцо из <b>250</b> 16-битных слов с запаздыванием <b>147</b>, начальный
/// индекс <b>47</b>: шаг заменяет слово <c>[ind]</c> на <c>[ind] ^ [ind − 147]</c> (по кольцу).
/// <c>Next(m)</c> отбрасывает слова не меньше <c>65535 / m * m</c> и возвращает остаток от деления на <c>m</c>.
/// </summary>
public sealed class EngineRng : IRng
{
    /// <summary>
    /// Ring length; every table passed in must have exactly this many words.
    /// </summary>
    public const int Size = 250;
    /// <summary>
    /// 103 = Size − Lag, so the expression `i + 103` used throughout is `i − Lag` wrapped around
    /// the ring; for example i = 10 pairs with 113 and i = 200 pairs with 53.
    /// </summary>
    public const int Lag = 147;
    public const int DefaultIndex = 47;

    private readonly ushort[] _table;

    /// <summary>
    /// Length of Fit's first search stage; later stages double it up to maxSteps.
    /// </summary>
    private const int FirstStage = 200_000;

    /// <summary>
    /// Per-thread scratch generator for MatchesFrom. It is created lazily with ??= on each worker
    /// thread, so parallel Fit workers never share it.
    /// </summary>
    [ThreadStatic]
    private static EngineRng? _probe;

    public EngineRng(int index = DefaultIndex)
        : this((ushort[])RngTable.Values.Clone(), Normalize(index))
    {
    }

    private EngineRng(ushort[] table, int index, int steps = 0)
    {
        _table = table; Index = index; Steps = steps;
    }

    private static int Normalize(int index) => ((index % Size) + Size) % Size;

    /// <summary>Генератор из заданной таблицы в точке <paramref name="index"/>.</summary>
    public static EngineRng FromSeed(IReadOnlyList<ushort> table, int index)
    {
        if (table.Count != Size)
            throw new ArgumentException($"таблица генератора — {Size} слов, получено {table.Count}", nameof(table));

        return new EngineRng(table.ToArray(), Normalize(index));
    }

    /// <summary>Копия текущей таблицы.</summary>
    public ushort[] TableSnapshot() => (ushort[])_table.Clone();

    /// <summary>
    /// Slot that the next Step overwrites.
    /// </summary>
    public int Index { get; private set; }

    /// <summary>
    /// Count of Step calls since construction; Rewound and FromSeed start it at 0, and SetState
    /// leaves it unchanged.
    /// </summary>
    public int Steps { get; private set; }

    /// <summary>Один шаг кольца: слово <see cref="Index"/> заменяется на XOR с отстающим словом.</summary>
    public ushort Step()
    {
        var i = Index;
        // Ring partner Lag slots behind the current one.
        var about = i >= Lag ? i - Lag : i + 103;
        var value = (ushort)(_table[i] ^ _table[about]);
        _table[i] = value;
        // Wraps 249 back to 0.
        Index = i >= Size - 1 ? 0 : i + 1;
        Steps++;
        return value;
    }

    /// <summary>Откат состояния назад до исходной таблицы: число шагов и индекс, в котором она
    /// совпала; <c>null</c>, если не совпала за <paramref name="limit"/> шагов.</summary>
    public static (int Steps, int Index)? RewindToTable(IReadOnlyList<ushort> table, int index, int limit = 3_000_000)
    {
        ArgumentNullException.ThrowIfNull(table);
        if (table.Count != Size)
            throw new ArgumentException($"таблица генератора — {Size} слов", nameof(table));

        // Works on a copy; the caller's list and the shared table are only read.
        var state = table.ToArray();
        var original = RngTable.Values;
        // Count of slots that still differ from the original, kept up to date one slot per step
        // instead of comparing all 250 words.
        var differences = 0;
        for (var i = 0; i < Size; i++)
            if (state[i] != original[i]) differences++;

        var r = Normalize(index);
        var steps = 0;

        while (true)
        {
            // Checked before the first undo, so a table equal to the original returns (0, index)
            // at once.
            if (differences == 0) return (steps, r);
            if (steps == limit) return null;
            // A forward step writes at Index and then moves it on, so undoing one step moves back
            // first and then restores that slot.
            r = r == 0 ? Size - 1 : r - 1;
            var a = r >= Lag ? r - Lag : r + 103;
            var before = state[r] == original[r];
            // XOR again restores the old word. The partner slot is the same as when that step ran,
            // because the steps after it are undone first.
            state[r] ^= state[a];
            var after = state[r] == original[r];
            // A slot that matched and now differs adds one; a slot that differed and now matches
            // removes one.
            differences += before ? 1 : 0;
            differences -= after ? 1 : 0;
            steps++;
        }
    }

    /// <summary>Поиск перезасева: состояния до <paramref name="back"/> шагов назад от заданного
    /// сравниваются (по хэшу таблицы) с состояниями исходной таблицы при каждом начальном индексе до
    /// <paramref name="ahead"/> шагов вперёд. Результат — число шагов назад, индекс и таблица в точке
    /// совпадения; <c>null</c>, если совпадения нет.</summary>
    public static (int Back, int Index, ushort[] Table)? RewindToReseed(
        IReadOnlyList<ushort> table, int index, int back = 2_000_000, int ahead = 2_000_000)
    {
        ArgumentNullException.ThrowIfNull(table);
        if (table.Count != Size)
            throw new ArgumentException($"таблица генератора — {Size} слов", nameof(table));

        // Maps the hash of each table met while going back to its step count; TryAdd keeps the
        // smallest count when a hash repeats.
        var seen = new Dictionary<ulong, int>(back + 1);
        var probe = table.ToArray();
        var probeIndex = Normalize(index);
        var hash = TableHash(probe);
        for (var step = 0; step <= back; step++)
        {
            seen.TryAdd(hash, step);
            probeIndex = probeIndex == 0 ? Size - 1 : probeIndex - 1;
            var pair = probeIndex >= Lag ? probeIndex - Lag : probeIndex + 103;
            var before = probe[probeIndex];
            probe[probeIndex] = (ushort)(before ^ probe[pair]);
            // Keeps the sum-hash current by swapping one slot's term, which costs O(1) per step.
            hash += WordHash(probeIndex, probe[probeIndex]) - WordHash(probeIndex, before);
        }

        var found = -1;
        // One walker per start index, each from the original table, all looking for a table in the
        // back set.
        Parallel.For(0, Size, new ParallelOptions { MaxDegreeOfParallelism = FitThreads }, (start, loop) =>
        {
            var walker = new EngineRng(start);
            var walkerHash = TableHash(walker._table);
            for (var step = 0; step < ahead && !loop.IsStopped; step++)
            {
                // Equal sums can come from different tables, so a hash hit is confirmed by
                // rebuilding the rewound table and comparing every word.
                if (seen.TryGetValue(walkerHash, out var backSteps) && Matches(table, index, backSteps, walker._table))
                {
                    // Only the first worker to find a match records it, and Stop ends the others;
                    // the result is that worker's back count, not necessarily the smallest one.
                    Interlocked.CompareExchange(ref found, backSteps, -1);
                    loop.Stop();
                    return;
                }

                // Position and old word are read before Step so the hash term for that slot can be
                // replaced.
                var position = walker.Index;
                var old = walker._table[position];
                var value = walker.Step();
                walkerHash += WordHash(position, value) - WordHash(position, old);
            }
        });

        if (found < 0) return null;
        // The table is rebuilt at the found depth because the back pass kept only hashes.
        var rewound = Rewound(table, index, found);
        return (found, rewound.Index, rewound._table);
    }

    /// <summary>
    /// Compares words only; ring indices are not compared.
    /// </summary>
    private static bool Matches(IReadOnlyList<ushort> table, int index, int back, ushort[] other) =>
        Rewound(table, index, back)._table.AsSpan().SequenceEqual(other);

    private static EngineRng Rewound(IReadOnlyList<ushort> table, int index, int back)
    {
        var state = table.ToArray();
        var r = Normalize(index);
        for (var step = 0; step < back; step++)
        {
            r = r == 0 ? Size - 1 : r - 1;
            state[r] ^= state[r >= Lag ? r - Lag : r + 103];
        }

        return new EngineRng(state, r);
    }

    private static ulong TableHash(ushort[] t)
    {
        ulong s = 0;
        for (var i = 0; i < Size; i++) s += WordHash(i, t[i]);
        return s;
    }

    private static ulong WordHash(int position, ushort value)
    {
        // The position goes into the high bits, so equal words in different slots hash
        // differently. The mixed terms are summed with ulong wraparound, which does not depend on
        // order and lets one slot's term be swapped.
        var x = (((ulong)position << 16) | value) + 11400714819323198485UL;
        x = (x ^ (x >> 30)) * 13787848793156543929UL;
        x = (x ^ (x >> 27)) * 10723151780598845931UL;
        return x ^ (x >> 31);
    }

    /// <summary>Устанавливает таблицу и индекс.</summary>
    public void SetState(IReadOnlyList<ushort> table, int index)
    {
        ArgumentNullException.ThrowIfNull(table);
        if (table.Count != Size)
            throw new ArgumentException($"таблица генератора — {Size} слов, получено {table.Count}", nameof(table));

        // Copies into the existing array, so the instance keeps its own table and the caller's
        // list is not held.
        for (var i = 0; i < Size; i++) _table[i] = table[i];
        Index = Normalize(index);
    }

    public void Advance(int steps)
    {
        // Zero or negative counts do nothing.
        for (var i = 0; i < steps; i++) Step();
    }

    public int Next(int maxValue)
    {
        if (maxValue < 0 || maxValue > 0xFFFF)
            throw new ArgumentOutOfRangeException(nameof(maxValue), maxValue,
                "0..0xFFFF: таблица — 16-битные слова, при maxValue > 0xFFFF limit вырождается в 0 и Next не завершается");
        // Returns without stepping, so draws with M = 0 consume no word.
        if (maxValue == 0) return 0;

        // Rejects the top words that would bias the remainder. For m = 6, limit = 10922 × 6 =
        // 65532, so 65532..65535 are drawn again. For m = 1 only 65535 is rejected.
        var limit = 65535 / maxValue * maxValue;
        while (true)
        {
            int value = Step();
            if (value < limit) return value % maxValue;
        }
    }

    /// <summary>Подбор состояния по броскам: от каждого из 250 начальных индексов идут вперёд стадиями
    /// (вдвое длиннее, до <paramref name="maxSteps"/>). Единственное совпадение — генератор перед первым
    /// броском; несколько или ни одного — <c>null</c>.</summary>
    public static EngineRng? Fit(IReadOnlyList<(int M, int R)> draws, int maxSteps = 1_200_000)
    {
        if (draws.Count == 0) throw new ArgumentException("нужен хотя бы один бросок", nameof(draws));

        // Because M = 0 draws consume nothing, the first word produced must belong to the first
        // draw with nonzero M, which gives a cheap filter.
        var (m0, r0) = draws.FirstOrDefault(d => d.M != 0);
        var limit0 = 65535 / m0 * m0;
        var walkers = new EngineRng[Size];
        for (var start = 0; start < Size; start++) walkers[start] = new EngineRng(start);

        var found = new List<EngineRng>(2);
        var stage = FirstStage;
        while (true)
        {
            var target = stage;
            // Walkers persist between stages, so each stage only explores new steps; with the
            // defaults the targets are 200000, 400000, 800000 and 1200000.
            Parallel.ForEach(walkers, new ParallelOptions { MaxDegreeOfParallelism = FitThreads }, walker =>
            {
                while (walker.Steps < target)
                {
                    var position = walker.Index;
                    var value = walker.Step();
                    // Filters on the first draw, then replays the whole list from the state before
                    // this step.
                    if (value < limit0 && value % m0 == r0 && walker.MatchesFrom(position, value, draws))
                    {
                        var snapshot = walker.SnapshotBefore(position, value);
                        lock (found) found.Add(snapshot);
                    }
                }
            });

            // One match is accepted as soon as a stage ends with it. Two or more make the answer
            // ambiguous.
            if (found.Count == 1) return found[0];
            if (found.Count > 1 || stage >= maxSteps) return null;
            stage = Math.Min(stage * 2, maxSteps);
        }
    }

    /// <summary>Число потоков подбора: переменная окружения <c>D2_RNG_THREADS</c> или число ядер − 4 (не меньше 1).</summary>
    public static int FitThreads { get; } =
        int.TryParse(Environment.GetEnvironmentVariable("D2_RNG_THREADS"), out var threads) && threads > 0
            ? threads
            : Math.Max(1, Environment.ProcessorCount - 4);

    /// <summary>Начальный индекс, вычисленный из <see cref="Index"/> и <see cref="Steps"/>.</summary>
    public int Start => Normalize(Index - Steps % Size);

    public static EngineRng At(int start, int steps)
    {
        var rng = new EngineRng(start);
        rng.Advance(steps);
        return rng;
    }

    /// <summary>Ищет впереди, между <paramref name="minSteps"/> и <paramref name="maxSteps"/> шагами, точку,
    /// с которой выпадают <paramref name="draws"/>; возвращает генератор перед ней или <c>null</c>.</summary>
    public EngineRng? FindAhead(IReadOnlyList<(int M, int R)> draws, long minSteps, long maxSteps)
    {
        if (draws.Count == 0) throw new ArgumentException("нужен хотя бы один бросок", nameof(draws));

        var (m0, r0) = draws.FirstOrDefault(d => d.M != 0);
        var limit0 = 65535 / m0 * m0;
        // Advances this generator itself; afterwards it stands past the matching step, or at
        // maxSteps if nothing matched.
        for (long step = 0; step < minSteps; step++) Step();

        for (var step = minSteps; step < maxSteps; step++)
        {
            var position = Index;
            var value = Step();
            if (value < limit0 && value % m0 == r0 && MatchesFrom(position, value, draws))
                return SnapshotBefore(position, value);
        }

        return null;
    }

    /// <summary>
    /// Consumes draws from this generator and stops at the first mismatch, leaving the state partly
    /// advanced.
    /// </summary>
    public bool Replay(IReadOnlyList<(int M, int R)> draws) => MatchesAll(draws);

    private EngineRng SnapshotBefore(int i, ushort producedValue)
    {
        var table = (ushort[])_table.Clone();
        var about = i >= Lag ? i - Lag : i + 103;
        // Undoes the step just taken at i; the partner slot has not changed since, so the XOR
        // gives back the old word.
        table[i] = (ushort)(producedValue ^ _table[about]);
        return new EngineRng(table, i, Steps - 1);
    }

    private bool MatchesFrom(int i, ushort producedValue, IReadOnlyList<(int M, int R)> draws)
    {
        // Reuses the thread's scratch generator instead of allocating per candidate; the undone
        // step is applied to the copy, not to the walker.
        var probe = _probe ??= new EngineRng(new ushort[Size], 0);
        Array.Copy(_table, probe._table, Size);
        var about = i >= Lag ? i - Lag : i + 103;
        probe._table[i] = (ushort)(producedValue ^ _table[about]);
        probe.Index = i;
        probe.Steps = 0;
        return probe.MatchesAll(draws);
    }

    /// <summary>
    /// Independent copy of table, index and step count.
    /// </summary>
    public EngineRng Clone() => new((ushort[])_table.Clone(), Index, Steps);

    private bool MatchesAll(IReadOnlyList<(int M, int R)> draws)
    {
        foreach (var (m, r) in draws)
            if (Next(m) != r) return false;
        return true;
    }
}

/// <summary>Свойства исходной таблицы генератора.</summary>
public static class RngTableProbe
{
    /// <summary>
    /// Computed from the shared table on each access.
    /// </summary>
    public static int Length => RngTable.Values.Length;
    public static int First => RngTable.Values[0];
    public static int Last => RngTable.Values[^1];
    public static long Sum => RngTable.Values.Sum(v => (long)v);
}

/// <summary>Поток бросков по заданному сценарию.</summary>
public sealed class ScriptedRng : IRng
{
    /// <summary>
    /// Reads the scripted values lazily, one per nonzero draw.
    /// </summary>
    private readonly IEnumerator<int> _draws;

    public ScriptedRng(IEnumerable<int> draws) => _draws = draws.GetEnumerator();

    public int Used { get; private set; }

    public int Next(int maxValue)
    {
        // Like EngineRng.Next, a zero bound consumes no scripted value.
        if (maxValue == 0) return 0;
        if (!_draws.MoveNext()) throw new InvalidOperationException($"броски кончились после {Used}");
        Used++;
        // Returned as scripted, without checking it against maxValue.
        return _draws.Current;
    }
}

/// <summary>
/// EngineRng clones these words before stepping, and the rewind search only reads them, so every
/// start index begins from the same table.
/// </summary>
internal static class RngTable
{
    // 250 16-битных слов.
    internal static readonly ushort[] Values =
    [
        15301, 57764, 10921, 56345, 19316, 43154, 54727, 49252, 32360, 49582, 26124, 25833, 34404, 11030, 26232, 13965,
        16051, 63635, 55860, 5184, 15931, 39782, 16845, 11371, 38624, 10328, 9139, 1684, 48668, 59388, 13297, 1364,
        56028, 15687, 63279, 27771, 5277, 44628, 31973, 46977, 16327, 23408, 36065, 52272, 33610, 61549, 58364, 3472,
        21367, 56357, 56345, 54035, 7712, 55884, 39774, 10241, 50164, 47995, 1718, 46887, 47892, 6010, 29575, 54972,
        30458, 21966, 54449, 10387, 4492, 644, 57031, 41607, 61820, 54588, 40849, 54052, 59875, 43128, 50370, 44691,
        286, 12071, 3574, 61384, 15592, 45677, 9711, 23022, 35256, 45493, 48913, 146, 9053, 5881, 36635, 43280,
        53464, 8529, 34344, 64955, 38266, 12730, 101, 16208, 12607, 58921, 22036, 8221, 31337, 11984, 20290, 26734,
        19552, 48, 31940, 43448, 34762, 53344, 60664, 12809, 57318, 17436, 44730, 19375, 30, 17425, 14117, 5416,
        23853, 55783, 57995, 32074, 26526, 2192, 11447, 11, 53446, 35152, 64610, 64883, 26899, 25357, 7667, 3577,
        39414, 51161, 4, 58427, 57342, 58557, 53233, 1066, 29237, 36808, 19370, 17493, 37568, 3, 61468, 38876, 17586,
        64937, 21716, 56472, 58160, 44955, 55221, 63880, 1, 32200, 62066, 22911, 24090, 10438, 40783, 36364, 14999,
        2489, 43284, 9898, 39612, 9245, 593, 34857, 41054, 30162, 65497, 53340, 27209, 45417, 37497, 4612, 58397,
        52910, 56313, 62716, 22377, 40310, 15190, 34471, 64005, 18090, 11326, 50839, 62901, 59284, 5580, 15231, 9467,
        13161, 58500, 7259, 317, 50968, 2962, 23006, 32280, 6994, 18751, 5148, 52739, 49370, 51892, 18552, 52264,
        54031, 2804, 17360, 1919, 19639, 2323, 9448, 43821, 11022, 45500, 31509, 49180, 35598, 38883, 19754, 987,
        11521, 55494, 38056, 20664, 2629, 50986, 31009, 54043, 59743,
    ];
}
