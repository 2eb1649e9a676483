/*
 * Imports the game's menu, briefing and profile clips by re-encoding them with external ffmpeg and
 * ffprobe tools and writing a JSON manifest. Run checks inputs and tools, builds jobs with
 * Collect, then runs Probe, Encode and Sha for each job in parallel. Every job writes its own row,
 * and the rows are sorted before the manifest is written. Encoded files go into a side directory
 * that ImportFiles.Swap moves over the asset directory only after every job succeeded. Exec is the
 * single gateway to the external processes and handles cancellation for all of them.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;

namespace D2.Data.Import;

/// <summary>
/// Шаг "video": ролики главного меню (MenuAnim.ff), брифингов (Briefing/*.bik) и профиля
/// (Video/*.bik, *.wav) перекодируются в Theora/Vorbis (.ogv/.ogg); список роликов
/// с метаданными пишется в data/video/videos.json.
/// </summary>
public static class VideoImport
{
    /// <summary>
    /// Also used as the asset and data subdirectory name, and compared against ffprobe's codec_type
    /// in Probe.
    /// </summary>
    public const string Step = "video";

    /// <summary>
    /// Number of hex characters kept from the SHA-256 digest, i.e. the first 64 bits.
    /// </summary>
    private const int ShaLength = 16;

    private const int SelfTestFrames = 30;

    /// <summary>
    /// Order matters: Collect treats the first entry as the archive source and scans the rest as
    /// directories, and the per-source summary follows this order.
    /// </summary>
    private static readonly string[] Sources = ["MenuAnim", "Briefing", "Video"];

    /// <summary>
    /// Quality levels passed verbatim to ffmpeg as -q:v and -q:a, so they are kept as strings.
    /// </summary>
    private const string VideoQ = "8";

    private const string AudioQ = "6";

    /// <summary>Один кодируемый файл: имя без расширения, каталог‑источник, путь к исходнику.</summary>
    internal sealed record Job(string Name, string Source, string Src, bool IsAudio)
    {
        /// <summary>
        /// Manifest-relative output path, e.g. Source "Briefing", Name "M01", video gives
        /// "Briefing/M01.ogv".
        /// </summary>
        public string Rel => $"{Source}/{Name}.{(IsAudio ? "ogg" : "ogv")}";
    }

    /// <summary>
    /// Exit code plus the full captured stdout and stderr of one tool run.
    /// </summary>
    private readonly record struct Result(int Code, string Out, string Err);

    public static bool Run(ImportContext ctx)
    {
        // The default entry point probes and encodes everything.
        return Run(ctx, manifestOnly: false);
    }

    public static bool Run(ImportContext ctx, bool manifestOnly)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        // All missing inputs are gathered first so the single exception lists every one of them,
        // before any tool is started.
        var missing = new[] { "Interf/MenuAnim.ff", "Briefing", "Video" }
            .Where(p => !Path.Exists(ctx.Game(p))).ToList();
        if (missing.Count > 0)
        {
            throw new FileNotFoundException($"нет в {ctx.GameDir}: {string.Join(", ", missing)}");
        }
        // --ffmpeg/--ffprobe переопределяют имя или путь инструментов.
        var ffmpeg = ctx.Ffmpeg ?? "ffmpeg";
        var ffprobe = ctx.Ffprobe ?? "ffprobe";
        // Unique per run, so concurrent runs never share extracted MenuAnim files or the self-test
        // clip.
        var t0 = Stopwatch.StartNew();
        var tmp = Path.Combine(Path.GetTempPath(), $"d2-video-{Guid.NewGuid():N}");
        Directory.CreateDirectory(tmp);
        try
        {
            // ffprobe is always required; in manifestOnly mode ffmpeg is neither started nor
            // self-tested, otherwise its -version check runs first and the encode self-test only
            // if that passed.
            string result = Unusable(ffprobe, "ffprobe") is { } probeError ? probeError
                : manifestOnly ? null
                : Unusable(ffmpeg, "ffmpeg") ?? CheckEncoder(ffmpeg, tmp, ctx.Cancel);
            if (result is not null)
            {
                ctx.Say($"ролики пропущены: {result}");
                return false;
            }
            var jobs = Collect(ctx.GameDir, tmp);
            // Total minus distinct pairs: five jobs with four distinct (source, name) pairs give
            // 1, since two files differing only in case map to the same upper-cased name.
            var dupes = jobs.Count - jobs.Select(j => (j.Source, j.Name)).Distinct().Count();
            if (dupes > 0) throw new InvalidDataException($"{dupes} повторов пары источник+имя в роликах");
            var root = Path.Combine(ctx.AssetsDir, Step);
            // В режиме manifestOnly ролики не кодируются, пишется только манифест.
            string built = null;
            if (!manifestOnly)
            {
                // Encoded files are built under root + ".new", and built stays null in
                // manifestOnly mode, which is what disables Encode inside the loop.
                ImportFiles.Recover(root);
                built = ImportFiles.Fresh(root + ".new");
            }
            // Indexed by job position so each worker writes only its own slot and needs no lock.
            var rows = new PyObj[jobs.Count];
            var done = 0;
            ctx.Report(Step, 0, jobs.Count);
            try
            {
                Parallel.For(0, jobs.Count, new ParallelOptions
                {
                    MaxDegreeOfParallelism = ctx.Threads,
                    CancellationToken = ctx.Cancel,
                }, i =>
                {
                    var job = jobs[i];
                    // The probe result decides whether a video's audio track is encoded too.
                    var meta = Probe(ffprobe, job, ctx.Cancel);
                    if (built is not null) Encode(ffmpeg, job, (bool)meta["audio"], Path.Combine(built, job.Rel), ctx.Cancel);
                    var row = new PyObj { ["name"] = job.Name, ["source"] = job.Source, ["file"] = job.Rel };
                    foreach (var (k, v) in meta) row[k] = v;
                    row["sha256"] = Sha(job.Src);
                    rows[i] = row;
                    // The shared counter is bumped atomically because workers finish in any order.
                    ctx.Report(Step, Interlocked.Increment(ref done), jobs.Count);
                });
            }
            catch (AggregateException e) when (e.InnerExceptions.Count > 0)
            {
                // Наружу уходит первое исключение рабочего.
                ExceptionDispatchInfo.Capture(e.InnerExceptions[0]).Throw();
            }
            // Ordinal sort makes the manifest order independent of completion order and of the
            // current culture.
            var manifest = rows.OrderBy(r => (string)r["source"], StringComparer.Ordinal)
                .ThenBy(r => (string)r["name"], StringComparer.Ordinal).ToList();
            if (built is not null)
            {
                foreach (var source in Sources)
                {
                    var part = manifest.Where(r => (string)r["source"] == source).ToList();
                    // Sizes are read from the freshly encoded files and reported in MiB per
                    // source.
                    var size = part.Sum(r => new FileInfo(Path.Combine(built, (string)r["file"])).Length);
                    ctx.Say(string.Create(CultureInfo.InvariantCulture, $"{source}: роликов {part.Count}, {size / 1048576.0:0.0} МиБ"));
                }
                // Reached only when every job succeeded, so a failed or cancelled run leaves the
                // previous assets in place.
                ImportFiles.Swap(built, root);
            }
            ImportFiles.WriteText(Path.Combine(ctx.DataDir, Step, "videos.json"),
                "[\n" + string.Join(",\n", manifest.Select(PyJson.Compact)) + "\n]\n");
            ctx.Say(string.Create(CultureInfo.InvariantCulture, $"data/video/videos.json: {manifest.Count} записей, {t0.Elapsed.TotalSeconds:0} с"));
            return true;
        }
        finally
        {
            // Cleanup failures are only reported, so they never replace the step's result or the
            // exception already in flight.
            try
            { Directory.Delete(tmp, recursive: true); }
            catch (IOException e)
            { ctx.Say($"не удалён временный каталог {tmp}: {e.Message}"); }
            catch (UnauthorizedAccessException e)
            { ctx.Say($"не удалён временный каталог {tmp}: {e.Message}"); }
        }
    }

    /// <summary>
    /// Список роликов: сначала *.bik из MenuAnim.ff (распакованные во временный каталог),
    /// затем *.bik и *.wav каталогов‑источников в порядке имён.
    /// </summary>
    internal static List<Job> Collect(string gameDir, string tmp)
    {
        // The archive is opened only long enough to extract its .bik entries.
        var jobs = new List<Job>();
        using (var ff = new FfArchive(Path.Combine(gameDir, "Interf", "MenuAnim.ff")))
        {
            var staging = Path.Combine(tmp, "MenuAnim");
            Directory.CreateDirectory(staging);
            foreach (var e in ff.Entries)
            {
                var (stem, ext) = SplitExt(e.Name);
                // Entries other than .bik, including names without an extension, are skipped.
                if (!string.Equals(ext, ".BIK", StringComparison.OrdinalIgnoreCase)) continue;
                var local = Path.Combine(staging, e.Name);
                File.WriteAllBytes(local, ff.Raw(e));
                jobs.Add(new Job(PyCompat.Upper(stem), "MenuAnim", local, false));
            }
        }
        // MenuAnim is skipped here because it was already read from the archive above.
        foreach (var source in Sources[1..])
        {
            foreach (var file in Directory.GetFiles(Path.Combine(gameDir, source))
                .Order(StringComparer.OrdinalIgnoreCase))
            {
                var ext = Path.GetExtension(file).ToLowerInvariant();
                // Only .bik and .wav are imported; a .wav becomes an audio-only job.
                if (ext is not (".bik" or ".wav")) continue;
                jobs.Add(new Job(PyCompat.Upper(Path.GetFileNameWithoutExtension(file)), source, file, ext == ".wav"));
            }
        }
        return jobs;
    }

    private static (string Name, string Ext) SplitExt(string name)
    {
        // Как splitext в Python: ведущие точки имени расширение не отделяют.
        var dot = name.LastIndexOf('.');
        var i = 0;
        while (i < name.Length && name[i] == '.') i++;
        return dot > i ? (name[..dot], name[dot..]) : (name, "");
    }

    private static string Sha(string path)
    {
        using var fs = File.OpenRead(path);
        // Hashes the source file, not the encoded output, so the manifest records which input a
        // row came from.
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(fs))[..ShaLength];
    }

    /// <summary>
    /// Метаданные одного файла. Для .bik — размеры, r_frame_rate и число кадров
    /// (nb_read_packets), длительность из них; для .wav — длительность как сумма
    /// duration пакетов, умноженная на time_base потока.
    /// </summary>
    internal static PyObj Probe(string ffprobe, Job job, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(job);
        // Audio asks for per-packet durations and the time base; video counts packets with
        // -count_packets so nb_read_packets is the frame count.
        var ffArgs = job.IsAudio
            ? new[] { "-v", "error",
                "-select_streams", "a:0",
                "-show_entries", "stream=time_base:packet=duration",
                "-of", "json", job.Src }
            : new[]
            {
                "-v", "error", "-count_packets",
                "-show_entries", "stream=codec_type,width,height,r_frame_rate,nb_read_packets",
                "-of", "json", job.Src,
            };
        var r = Exec(ffprobe, ffArgs, cancel);
        var name = Path.GetFileName(job.Src);
        if (r.Code != 0) throw new InvalidOperationException($"{name}: ffprobe: {Clip(r.Err, 200)}");
        using var doc = JsonDocument.Parse(r.Out);
        if (job.IsAudio)
        {
            // Example: time_base "1/22050" and packet durations summing to 44100 give 44100 * 1 /
            // 22050 = 2.0 s.
            var packets = doc.RootElement.GetProperty("packets")
                .EnumerateArray().Sum(p => Long(p.GetProperty("duration")));
            var (num, den) = Ratio(doc.RootElement.GetProperty("streams")[0]
                .GetProperty("time_base").GetString(), name);
            // Audio rows still carry zero w, h, fps and frames so every manifest row has the same
            // keys.
            return new PyObj
            {
                ["w"] = 0,
                ["h"] = 0,
                ["fps"] = 0,
                ["frames"] = 0,
                ["duration"] = PyCompat.Round(Div(packets * num, den), 3),
                ["audio"] = true,
            };
        }
        var streams = doc.RootElement.GetProperty("streams").EnumerateArray().ToList();
        var video = streams.FirstOrDefault(s => s.GetProperty("codec_type").GetString() == Step);
        if (video.ValueKind != JsonValueKind.Object) throw new InvalidOperationException($"{name}: ffprobe не нашёл видеопотока");
        // Ratio rejects zero parts, so both divisions below are safe from a zero divisor.
        var (fpsNum, fpsDen) = Ratio(video.GetProperty("r_frame_rate").GetString(), name);
        var frames = Long(video.GetProperty("nb_read_packets"));
        // Example: "15/1" with 45 frames gives fps 15, stored as the integer 15, and duration 45 *
        // 1 / 15 = 3.0; "30000/1001" keeps fps 29.97.
        var fps = PyCompat.Round(Div(fpsNum, fpsDen), 3);
        return new PyObj
        {
            ["w"] = (int)Long(video.GetProperty("width")),
            ["h"] = (int)Long(video.GetProperty("height")),
            ["fps"] = fps == Math.Truncate(fps) ? (long)fps : fps,
            ["frames"] = frames,
            ["duration"] = PyCompat.Round(Div(frames * fpsDen, fpsNum), 3),
            ["audio"] = streams.Any(s => s.GetProperty("codec_type").GetString() == "audio"),
        };
    }

    /// <summary>Кодирует один ролик в output; звук видеоролика кодируется, если он есть.</summary>
    internal static void Encode(string ffmpeg, Job job, bool hasAudio, string output, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(job);
        // Creates the per-source subdirectory under the build root on first use.
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        var extra = job.IsAudio
            ? new List<string> { "-map", "0:a:0", "-c:a", "libvorbis", "-q:a", AudioQ }
            : new List<string>
              {
                  "-map", "0:v:0", "-c:v", "libtheora", "-q:v", VideoQ,
              }.Concat(hasAudio ? new[] { "-map", "0:a:0", "-c:a", "libvorbis", "-q:a", AudioQ } : [])
              .ToList();
        // -y overwrites stale output, and -map_metadata -1 drops source metadata from the result.
        var results = Exec(ffmpeg, ["-v", "error", "-y", "-i", job.Src,
            .. extra, "-map_metadata", "-1", output], cancel);
        // A zero exit code alone is not trusted; the output file must also exist.
        if (results.Code != 0 || !File.Exists(output))
        {
            throw new InvalidOperationException($"{job.Rel}: ffmpeg: {Clip(results.Err, 300)}");
        }
    }

    /// <summary>Самопроверка: кодирует короткий тестовый ролик в Theora и декодирует его целиком; возвращает текст ошибки или null.</summary>
    internal static string CheckEncoder(string ffmpeg, string tmp, CancellationToken cancel)
    {
        var file = Path.Combine(tmp, "selftest.ogv");
        // Encodes a synthetic 2 s, 15 fps clip with the same video quality as real jobs.
        var encoded = Exec(ffmpeg, ["-v", "error", "-y", "-f", "lavfi",
            "-i", $"testsrc=size=320x240:rate=15:duration={PyJson.Float(2.0)}",
            "-c:v", "libtheora", "-q:v", VideoQ, file], cancel);
        if (encoded.Code != 0) return $"ffmpeg не кодирует Theora: {Clip(encoded.Err, 300)}";
        // Decoding to the null muxer reads every frame; with -v error any stderr text at all
        // counts as a failure.
        var decoded = Exec(ffmpeg, ["-v", "error", "-i", file, "-f", "null", "-"], cancel);
        var err = decoded.Err.Trim();
        return decoded.Code != 0 || err.Length > 0
            ? $"кодировщик libtheora этого ffmpeg пишет нечитаемые межкадровые блоки ({Clip(err.Split('\n')[0], 120)}); укажите другой ffmpeg"
            : null;
    }

    /// <summary>
    /// Проверяет, что инструмент запускается и отвечает на -version с кодом 0;
    /// возвращает текст ошибки или null.
    /// </summary>
    private static string Unusable(string exe, string what)
    {
        // Runs without the step's token, so this check cannot be cancelled.
        try
        {
            var probed = Exec(exe, ["-version"], CancellationToken.None);
            return probed.Code == 0 ? null : $"{what} ({exe}) завершился с кодом {probed.Code}";
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            return $"нет {what} ({exe}): {e.Message}";
        }
    }

    /// <summary>
    /// Запускает ffprobe/ffmpeg, читает stdout и stderr асинхронно; при отмене
    /// убивает дерево процессов и пробрасывает OperationCanceledException.
    /// </summary>
    private static Result Exec(string exe, IReadOnlyList<string> args, CancellationToken cancel)
    {
        var info = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // ArgumentList passes each argument as is, so paths with spaces need no quoting.
        foreach (var a in args) info.ArgumentList.Add(a);
        using var p = Process.Start(info) ?? throw new InvalidOperationException($"не запустился {exe}");
        // Closing stdin keeps a tool from waiting on console input.
        p.StandardInput.Close();
        // Both pipes are drained concurrently so a full stderr buffer cannot stall the process
        // while stdout is read.
        var outTask = p.StandardOutput.ReadToEndAsync(cancel);
        var errTask = p.StandardError.ReadToEndAsync(cancel);
        try
        {
            p.WaitForExitAsync(cancel).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            // Killing the whole tree stops any child processes; the exception only means the
            // process had already exited.
            try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } // уже вышел
            throw;
        }
        // The reads finish once the process exits and closes its pipes.
        return new Result(p.ExitCode, outTask.GetAwaiter().GetResult(), errTask.GetAwaiter().GetResult());
    }

    private static string Clip(string s, int n)
    {
        // Trims first, so the limit counts only meaningful text.
        s = s.Trim();
        return s.Length <= n ? s : s[..n];
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string; any other value throws.
    /// </summary>
    private static long Long(JsonElement e) => e.ValueKind == JsonValueKind.Number
        ? e.GetInt64() : long.Parse(e.GetString() ?? "", CultureInfo.InvariantCulture);

    private static (long Num, long Den) Ratio(string text, string name)
    {
        // Requires exactly "num/den" with both parts nonzero; "0/0" or an empty rate throws with
        // the file name.
        var parts = (text ?? "").Split('/');
        if (parts.Length == 2 && long.TryParse(parts[0], CultureInfo.InvariantCulture, out var n)
            && long.TryParse(parts[1], CultureInfo.InvariantCulture, out var d) && n != 0 && d != 0) return (n, d);
        throw new InvalidOperationException($"{name}: ffprobe дал дробь «{text}»");
    }

    /// <summary>
    /// Floating-point division so fractional rates such as 30000/1001 are not truncated.
    /// </summary>
    private static double Div(long a, long b) => (double)a / b;
}
