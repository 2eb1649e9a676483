/*
 * Turns frame items into lossless WebP files in parallel chunks and records a FrameDone per
 * relative path. Verify later re-decodes a sample of those files against the records Render
 * returned, so it needs that dictionary and the same root.
 */
using System.Collections.Concurrent;
using System.IO;
using D2.Data.Gfx;

namespace D2.Data.Import;

/// <summary>
/// Сборка кадров и запись их в файлы: чанки по <c>items</c> обрабатываются параллельно,
/// результат по каждому кадру тот же, что без параллелизма.
/// </summary>
public static class FrameWriter
{
    /// <summary>
    /// Items per chunk, with the chunk count rounded up: 300 items give (300 + 127) / 128 = 3
    /// chunks, covering 0–127, 128–255 and 256–299.
    /// </summary>
    private const int Chunk = 128;

    // Кэш собранных листов на поток; при переполнении сбрасывается
    private const int SheetCache = 16;

    /// <summary>
    /// Verify checks every 211th path in ordinal order, so 500 records give indices 0, 211 and 422.
    /// </summary>
    private const int VerifyEvery = 211;

    /// <summary>
    /// Собирает кадры и пишет их без потерь. Чанки разбираются из любого потока, кэш листов
    /// у каждого чанка свой.
    /// </summary>
    public static IReadOnlyDictionary<string, FrameDone> Render(
        ImportContext ctx, FfArchive archive, IReadOnlyList<FrameItem> items,
        string outRoot, string step, Action<int>? done = null)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(archive);
        ArgumentNullException.ThrowIfNull(items);

        ConcurrentDictionary<string, FrameDone> result =
            new(StringComparer.Ordinal);
        List<int> chunks = Enumerable.Range(0, (items.Count + Chunk - 1) / Chunk).ToList();
        ParallelOptions options = new()
        {
            MaxDegreeOfParallelism = ctx.Threads,
            CancellationToken = ctx.Cancel
        };
        Parallel.ForEach(chunks, options, c =>
        {
            // Each chunk owns its cache, so no locking is needed; the key pairs a sheet with an
            // optional palette.
            Dictionary<(int Sheet, int? Palette), RgbaImage> cache = new();
            int last = Math.Min(items.Count, (c + 1) * Chunk);
            for (int i = c * Chunk; i < last; i++)
            {
                ctx.Cancel.ThrowIfCancellationRequested();
                // This is checked before each frame: once the cache holds more than 16 entries it
                // is emptied, not trimmed.
                if (cache.Count > SheetCache)
                {
                    cache.Clear();
                }
                FrameItem item = items[i];
                RgbaImage image = item.Plain
                    ? archive.PlainImage(item.Name)
                    : archive.BuildFrame(archive.Frames[item.Name], cache) ??
                      throw new InvalidDataException(
                          archive.Path + ": кадр " + item.Name + " не собирается");
                (RgbaImage buffer, FrameDone record) = KeyedFrames.Prepare(item.Rel, image, item.Trim);
                // Rel uses '/' and is mapped to the platform separator before it is joined with
                // outRoot.
                ImportFiles.WriteBytes(
                    Path.Combine(outRoot, item.Rel.Replace('/', Path.DirectorySeparatorChar)),
                    ctx.Encoder.EncodeWebpLossless(buffer));
                result[item.Rel] = record;
            }
            // Progress is reported once per chunk with its item count, for example 44 for the last
            // chunk of 300; the callback can run on several threads at once.
            done?.Invoke(last - (c * Chunk));
        });
        return result;
    }

    /// <summary>
    /// Выборочно читает записанные файлы назад и сверяет размеры и sha точек.
    /// При расхождениях бросает <see cref="InvalidDataException"/>, иначе возвращает число проверенных.
    /// </summary>
    public static int Verify(ImportContext ctx, string root,
        IReadOnlyDictionary<string, FrameDone> done)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(done);

        List<string> sample = done.Keys.Order(StringComparer.Ordinal)
            .Where((_, i) => i % VerifyEvery == 0).ToList();
        List<string> bad = [];
        int ok = 0;
        foreach (string rel in sample)
        {
            RgbaImage? decoded = ctx.Encoder.DecodeWebp(
                File.ReadAllBytes(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar))));
            if (decoded is null)
            {
                bad.Add(rel + " (не разбирается)");
                continue;
            }
            FrameDone record = done[rel];
            if (record.At is (int l, int t))
            {
                // A record with an At offset was trimmed by Prepare, so the image is restored to
                // the recorded full size at that offset before the comparison.
                decoded = KeyedFrames.Restore(decoded, (l, t), record.Width, record.Height);
            }
            if (decoded.Width != record.Width || decoded.Height != record.Height ||
                KeyedFrames.PixelSha(decoded) != record.Sha)
            {
                bad.Add(rel);
            }
            ok++;
        }
        // The message gives the failure count against the sample size and names at most five
        // paths.
        return bad.Count > 0
            ? throw new InvalidDataException(
                $"точки после записи не совпали у {bad.Count} из {sample.Count}: " +
                string.Join(", ", bad.Take(5)))
            : ok;
    }
}
