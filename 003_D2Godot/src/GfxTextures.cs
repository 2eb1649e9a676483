using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using D2.Data.Gfx;
using Godot;

namespace D2.Godot;

// Спрайты комплектов — тысячи больших PNG. Текстуры держим в одном кэше на сцену.
public static class GfxTextures
{
    // Видеопамять не бесконечна, а одна сцена может взять сотни мегабайт спрайтов. При
    // переполнении кэш выбрасывается целиком.
    public const long LimitBytes = 1024L * 1024 * 1024;
    private static readonly Dictionary<string, Texture2D> _cache = new(StringComparer.Ordinal);
    // Картинки, загружаемые на фоновых потоках (<see cref="Warm(IEnumerable{string})"/>).
    // <c>generation</c> смещается при отмене, и результат задач, начатых до неё, отбрасывается.
    private static readonly Dictionary<string, Task<Loaded?>> _pending = new(StringComparer.Ordinal);
    private static readonly List<Task> _workers = new();
    // Счётчик отмен; читается через Volatile.Read.
    private static int _generation;

    // Очередь картинок, ещё не взятых ни одним потоком. Приоритет — по порядку.
    private static readonly Dictionary<string, Queued> _queued = new(StringComparer.Ordinal);

    // Картинка, ждущая разбора. Take() выдаёт работу один раз: фоновому потоку или
    // главному, если тот дошёл до неё раньше.
    private sealed class Queued
    {
        private int _taken;
        /// <summary>
        /// Continuations of Done run asynchronously, so code waiting on the task does not run
        /// inline on the worker thread that calls SetResult.
        /// </summary>
        public Queued(string path) { Path = path; Done = new(TaskCreationOptions.RunContinuationsAsynchronously); }
        public string Path { get; }
        public TaskCompletionSource<Loaded?> Done { get; }
        /// <summary>
        /// The swap from 0 to 1 succeeds for exactly one caller; every later call returns false.
        /// </summary>
        public bool Take() => Interlocked.CompareExchange(ref _taken, 1, 0) == 0;
    }

    public static int Count => _cache.Count;
    public static long Bytes => _bytes;

    public static Texture2D[] Of(IEnumerable<string> paths)
    {
        var textures = new List<Texture2D>();
        foreach (var path in paths)
        {
            var texture = Of(path);
            if (texture != null) textures.Add(texture);
        }

        return textures.ToArray();
    }

    public static Texture2D? Of(string path)
    {
        if (_cache.TryGetValue(path, out var ready)) return ready;
        // Картинка могла быть загружена в фоне заранее (<see cref="Warm"/>): тогда текстура
        // собирается здесь, в главном потоке, без диска и без распаковки.
        var warmed = Warmed(path);
        if (warmed != null) return Add(path, warmed);
        // A missing file is not cached, so every later call checks the disk again.
        return File.Exists(path) ? Add(path, Load(path)) : null;
    }

    // Есть ли картинки — в кэше, загруженные в фоне или на диске. File.Exists идёт в
    // несколько потоков.
    public static bool[] Exist(IReadOnlyList<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        var result = new bool[paths.Count];
        var disk = new List<int>();
        for (var i = 0; i < paths.Count; i++)
        {
            // Загружена в фоне — это достоверный ответ, как у кэша.
            if (result[i] = _cache.ContainsKey(paths[i]) || Ready(paths[i])) continue;
            disk.Add(i);
        }

        // Each iteration writes its own index of result, so no lock is needed. Only paths not
        // found in the cache or the background results touch the disk.
        Parallel.For(0, disk.Count, k => result[disk[k]] = File.Exists(paths[disk[k]]));
        return result;
    }

    // Отменяет фоновую загрузку и ждёт потоки не дольше <paramref name="timeout"/>; возвращает,
    // успели ли они закончить. Счётчик отмен <see cref="_generation"/> — без него задача,
    // начатая раньше отмены и ещё не заметившая её, записала бы давно забытый результат.
    public static bool Stop(TimeSpan timeout)
    {
        // The increment comes before waiting, so workers that keep dequeuing stop parsing and
        // resolve their remaining items with null.
        Interlocked.Increment(ref _generation);
        bool drained;
        try
        {
            drained = Task.WaitAll(_workers.ToArray(), timeout);
        }
        catch (AggregateException)
        {
            drained = true; // упавшие потоки тоже завершены
        }

        // The lists are cleared even when the wait timed out.
        _workers.Clear();
        foreach (var loading in _pending.Values)
            if (loading.IsCompletedSuccessfully) loading.Result?.Image.Dispose();
        _pending.Clear();
        _queued.Clear();
        return drained;
    }

    // Загрузка на фоновом потоке: разбор PNG, а текстура собирается после — на главном потоке.
    private static Loaded? LoadOrNull(string path)
    {
        // Исключение не должно уронить задачу: её ждёт главный поток.
        try
        {
            return File.Exists(path) ? Load(path) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Картинка, успевшая загрузиться: задача выполнена и дала результат.
    private static bool Ready(string path) =>
        _pending.TryGetValue(path, out var loading) && loading.IsCompletedSuccessfully && loading.Result != null;

    private static Loaded? Warmed(string path)
    {
        // Removing the path from _pending first means a path is handed over from the background at
        // most once.
        if (!_pending.Remove(path, out var loading)) return null;
        // Уже разбирается — подождать; ещё в очереди — разбирает читатель сам, не ждёт.
        if (_queued.Remove(path, out var queued) && !loading.IsCompleted && queued.Take())
        {
            queued.Done.SetResult(null);
            return null;
        }

        // This blocks while a worker is still parsing the image. Paths from the single-argument
        // Warm are never queued, so they always wait here.
        return loading.Result;
    }

    // Число картинок, загружаемых в фоне.
    public static int Pending => _pending.Count;

    // Фоновая загрузка картинок сцены в <paramref name="threads"/> потоков, пока показывается
    // заставка. Картинки берутся по порядку <paramref name="paths"/>, потоки их не делят.
    public static void Warm(IEnumerable<string> paths, int threads)
    {
        var queue = new ConcurrentQueue<Queued>();
        foreach (var path in paths)
            if (!_cache.ContainsKey(path) && !_pending.ContainsKey(path))
            {
                var queued = new Queued(path);
                _pending[path] = queued.Done.Task;
                _queued[path] = queued;
                queue.Enqueue(queued);
            }

        // The counter is read once, before any worker starts. A Stop or Release after this point
        // makes the workers resolve every item they have not yet taken with null instead of
        // parsing it.
        var generation = _generation;
        // Потоков — не больше числа картинок.
        for (var i = Math.Min(Math.Max(threads, 1), queue.Count); i > 0; i--)
            Track(Task.Run(() =>
            {
                // Each worker drains the shared queue. Take lets only one side handle an item, so
                // an item already claimed by the main thread in Warmed is skipped here.
                while (queue.TryDequeue(out var queued))
                    if (queued.Take())
                        queued.Done.SetResult(generation == Volatile.Read(ref _generation) ? LoadOrNull(queued.Path) : null);
            }));
    }

    private static T Track<T>(T task) where T : Task
    {
        _workers.RemoveAll(w => w.IsCompleted); // не растить список на долгой сцене
        _workers.Add(task);
        return task;
    }

    public static void Warm(IEnumerable<string> paths)
    {
        foreach (var path in paths)
            if (!_cache.ContainsKey(path) && !_pending.ContainsKey(path))
                _pending[path] = Track(Task.Run(() => LoadOrNull(path)));
    }

    // Загружает недостающие картинки разом: разбор PNG параллельно, текстуры — на главном потоке.
    public static void Prefetch(IEnumerable<string> paths)
    {
        // Distinct makes each path parsed once, even when the input repeats it.
        var distinct = paths.Where(p => !_cache.ContainsKey(p)).Distinct(StringComparer.Ordinal).ToArray();
        // Загружены в фоне на старте сцены — в текстуру, без повторного разбора.
        foreach (var path in distinct)
            switch (Warmed(path))
            {
                case { } ready: Add(path, ready); break;
                default: continue;
            }

        // This is recomputed after adding warmed images. Paths whose background load gave null are
        // parsed here.
        var missing = distinct.Where(p => !_cache.ContainsKey(p)).ToArray();
        if (missing.Length == 0) return;
        var images = new Loaded?[missing.Length];
        var ok = new bool[missing.Length];
        // Разбираем вне кэша; Add() — только на главном потоке.
        Parallel.For(0, missing.Length, i =>
        {
            try
            {
                // ok is set only after Load returns, so a path that throws is never added.
                if (File.Exists(missing[i])) { images[i] = Load(missing[i]); ok[i] = true; }
            }
            catch (Exception)
            {
                // картинка пропускается
            }
        });

        for (var i = 0; i < missing.Length; i++)
            if (ok[i] && !_cache.ContainsKey(missing[i])) Add(missing[i], images[i]!);
    }

    private static long _bytes;

    public static void Release()
    {
        // Смещение поколения отбрасывает результат картинок, ещё не взятых потоками;
        // взятые дочитают.
        Interlocked.Increment(ref _generation);
        // Release drops the queued items, so Warmed no longer finds them.
        _queued.Clear();
        _pending.Clear();
        foreach (var texture in _cache.Values) texture.Dispose();
        _cache.Clear();
        _bytes = 0;
    }

    // Два шага: разбор на фоновом потоке (<see cref="Warm(IEnumerable{string})"/>,
    // <see cref="Prefetch(IEnumerable{string})"/>) и сборка на главном — Texture2D только в нём.
    private sealed record Loaded(Image Image, Vector2I Full, Vector2I At);

    private static Loaded Load(string path)
    {
        var image = Image.LoadFromFile(path);
        if (GfxAssets.PlaceOf(path) is not { } place)
            return Trim(image); // описи нет — обрезаем прозрачные края

        return Placed(image, place);
    }

    // Картинка на холсте размера из описи, со смещением её места. Если не помещается —
    // обрезается, как без описи.
    private static Loaded Placed(Image? image, GfxPlace place)
    {
        if (image == null) return null!;
        var size = image.GetSize();
        var full = new Vector2I(place.W, place.H);
        var at = new Vector2I(place.X, place.Y);
        // An image that already fills the canvas at the origin is used unconverted.
        if (size == full && at == Vector2I.Zero)
            return new(image, full, Vector2I.Zero);
        // The placement is ignored when the image would fall outside the canvas or has a negative
        // offset.
        if (!Fits(size, place)) return Trim(image);
        if (image.GetFormat() != Image.Format.Rgba8) image.Convert(Image.Format.Rgba8);
        return new(image, full, at);
    }

    // Помещается ли картинка на своё место холста из описи.
    private static bool Fits(Vector2I size, GfxPlace place) =>
        place.X >= 0 && place.Y >= 0
      && size.X > 0 && size.Y > 0
      && place.X + size.X <= place.W
      && place.Y + size.Y <= place.H;

    // Картинка на полном холсте из описи, с прозрачными краями, в RGBA8. Без описи или
    // если картинка не помещается — как есть.
    public static Image? Canvas(string path)
    {
        var source = Image.LoadFromFile(path);
        if (source == null || GfxAssets.PlaceOf(path) is not { } place) return source;
        var size = source.GetSize();
        // An image that is already full size, or that does not fit its place, is returned in its
        // original format.
        if (size == new Vector2I(place.W, place.H) || !Fits(size, place)) return source;
        if (source.GetFormat() != Image.Format.Rgba8) source.Convert(Image.Format.Rgba8);

        var canvas = Image.CreateEmpty(place.W, place.H, false, Image.Format.Rgba8);
        // Fits guarantees the source lies inside the canvas at the place offset.
        canvas.BlitRect(source, new Rect2I(Vector2I.Zero, size), new Vector2I(place.X, place.Y));
        source.Dispose();
        return canvas;
    }

    private static Loaded Trim(Image? image)
    {
        if (image == null) return null!;
        // Прозрачные края обрезаются, только если занимают больше половины картинки.
        var full = image.GetSize();
        var used = image.GetUsedRect();
        // A fully transparent image trims down to one pixel at the origin, and it keeps its full
        // size through the margins.
        if (used.Size.X <= 0 || used.Size.Y <= 0) used = new Rect2I(0, 0, 1, 1);
        // The image is trimmed only when the used area is at most half of it. For a 100×100 image,
        // a used area of 60×80 gives 9600 ≤ 10000, so it is trimmed. A used area of 80×80 gives
        // 12800 > 10000, so it is kept.
        if ((long)used.Size.X * used.Size.Y * 2 > (long)full.X * full.Y)
            return new(image, full, Vector2I.Zero); // обрезать почти нечего
        var trimmed = image.GetRegion(used);
        image.Dispose();
        return new(trimmed, full, used.Position);
    }

    // Текстура Godot под загруженный образ: обрезанный — через AtlasTexture с полями до
    // полного размера.
    private static Texture2D Texture(Loaded? loaded)
    {
        var inner = ImageTexture.CreateFromImage(loaded?.Image);
        if (loaded == null) return inner;
        var size = loaded.Image.GetSize();
        if (size == loaded.Full) return inner; // не обрезан
        // Example: a 200×150 frame trimmed to 120×90 at (30,20) gets Margin (30,20,80,60), so the
        // texture still reports 200×150.
        return new AtlasTexture
        {
            Atlas = inner,
            Region = new(Vector2.Zero, size),
            Margin = new(loaded.At, loaded.Full - size),
        };
    }

    private static Texture2D Add(string path, Loaded? loaded)
    {
        var image = loaded?.Image;
        var bytes = image?.GetDataSize() ?? 0;
        // Overflow empties the whole cache before the new image is counted. Size is the raw image
        // data, so 512×512 RGBA8 counts as 1 MiB.
        if (_bytes + bytes > LimitBytes)
        {
            _cache.Clear();
            _bytes = 0;
        }

        var texture = Texture(loaded);
        // The cache keeps only textures; the parsed image is not kept after the texture is built.
        image?.Dispose();
        _cache[path] = texture;
        _bytes += bytes;
        return texture;
    }
}
