/*
 * Turns every .ff archive in the game's Imgs folder into WebP files and a JSON description per
 * archive. Run opens all archives and asks Plan which frames each one yields. It renders them
 * through FrameWriter into a staging folder, then builds each archive's JSON with Describe from
 * the render results. The staging folder replaces assets/gfx only after every archive has been
 * described, and the JSON files go into data/gfx afterwards.
 */
using System.Text;

namespace D2.Data.Import;

/// <summary>
/// Картинки из <c>.ff</c>: в <b>assets/gfx/</b> — готовые WebP, по одному на кадр, а в <b>data/gfx/</b> —
/// описание каждого архива (<c>D2.Gfx.FfArchive</c>): размеры, хэши, ключевые точки и непрозрачность.
/// </summary>
public static class GfxAssetsImport
{
    /// <summary>
    /// The step name serves as the progress key and as the output subfolder under both assets and
    /// data.
    /// </summary>
    public const string Step = "gfx";

    /// <summary>Полная непрозрачность: в описание её не пишут.</summary>
    private const int Opaque = 255;

    public static void Run(ImportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        var ffDir = ctx.Game("Imgs");
        // Ordinal sorting makes parse and log order independent of how the file system lists
        // files.
        var archives = Directory.Exists(ffDir)
            ? Directory.GetFiles(ffDir, "*.ff").Order(StringComparer.Ordinal).ToList()
            : [];
        if (archives.Count == 0)
            throw new DirectoryNotFoundException($"нет архивов в {ffDir}");

        var outDir = Path.Combine(ctx.AssetsDir, Step);
        // If an earlier swap was interrupted, this restores assets/gfx from its .old copy first;
        // the .new staging folder is then wiped and recreated.
        ImportFiles.Recover(outDir);
        var staging = ImportFiles.Fresh(outDir + ".new");
        var parsed = new List<(FfArchive Ff, List<FrameItem> Items)>();
        try
        {
            foreach (var path in archives)
            {
                var ff = new FfArchive(path);
                // All archives are parsed up front so the total frame count is known before
                // progress reporting starts.
                parsed.Add((ff, Plan(ff)));
            }
            var total = parsed.Sum(static p => p.Items.Count);
            var written = 0;
            ctx.Say($"разобрано оглавлений: {parsed.Count}, кадров к записи {total}");
            ctx.Report(Step, 0, total);
            // Keyed by each item's relative output path; Describe later looks every item up by its
            // Rel, so a missing entry fails there.
            var done = new Dictionary<string, FrameDone>(StringComparer.Ordinal);
            // Сначала самые обширные: хвост занятой очереди должен быть короток, иначе
            // последний архив дотягивают считанные потоки, пока остальные уже убирают.
            foreach (var (ff, items) in parsed.OrderByDescending(static p => p.Items.Count))
                foreach (var kv in FrameWriter.Render(ctx, ff, items, staging, Step,
                    n => ctx.Report(Step, Interlocked.Add(ref written, n), total)))
                    done[kv.Key] = kv.Value;
            ctx.Say($"записано: {done.Count} картинок; сверено заново: {
                FrameWriter.Verify(ctx, staging, done)} файлов, расхождений 0");

            var infos = new List<(string Name, string Json)>();
            // Descriptions follow archive-name order, not the largest-first order used for
            // rendering.
            foreach (var (ff, items) in parsed.OrderBy(static p => Path.GetFileNameWithoutExtension(p.Ff.Path),
                StringComparer.Ordinal))
            {
                var name = Path.GetFileNameWithoutExtension(ff.Path);
                var (json, ponds, images, anims, frames) = Describe(ff, items, done);
                infos.Add((name, json));
                ctx.Say($"{Path.GetFileName(ff.Path)}: картинок {images}, анимаций {anims} ({frames} кадров), точек ключа {ponds}");
            }

            // Nothing replaces the previous assets/gfx until every archive has rendered and been
            // described, so a failure above leaves the old output in place.
            ImportFiles.Swap(staging, outDir);
            var metaDir = Path.Combine(ctx.DataDir, Step);
            foreach (var (name, json) in infos)
                ImportFiles.WriteText(Path.Combine(metaDir, name + ".json"), json);
        }
        finally
        {
            // Runs in finally so that archives opened before a failure are released too.
            foreach (var (ff, _) in parsed) ff.Dispose();
        }
    }

    /// <summary>Что писать по архиву: картинки, из которых собирается, и готовые кадры.</summary>
    public static List<FrameItem> Plan(FfArchive ff)
    {
        ArgumentNullException.ThrowIfNull(ff);
        var container = Path.GetFileNameWithoutExtension(ff.Path);
        // PNG entries that BaseSheets returns are not written as plain images.
        var baseSheets = ff.BaseSheets();
        var inAnim = ff.Anims.Values.SelectMany(static n => n).ToHashSet(StringComparer.Ordinal);
        var items = new List<FrameItem>();
        foreach (var e in ff.Entries)
            if (e.Name.ToUpperInvariant().EndsWith(".PNG", StringComparison.Ordinal) && !baseSheets.Contains(e.Name))
                items.Add(new FrameItem(true, e.Name, container + "/plain/" + StemOf(e.Name) + ".webp", true));
        // Only frames the archive can build are written; a frame that belongs to an animation is
        // written under anims only, never again under frames.
        var built = ff.Frames.Where(kv => ff.Buildable(kv.Value)).ToDictionary(static kv => kv.Key, static kv => kv.Value, StringComparer.Ordinal);
        foreach (var (raw, _) in ff.Frames)
        {
            var basename = raw;
            if (built.ContainsKey(basename) && !inAnim.Contains(basename))
                items.Add(new FrameItem(false, basename, container + "/frames/" + basename + ".webp", true));
        }
        foreach (var (folder, names) in ff.Anims)
        {
            // Counts distinct width-height pairs among the animation's buildable frames, e.g.
            // 32x32 and 32x48 give 2, which makes the last FrameItem argument false.
            var distinctSizes = names.Where(built.ContainsKey).Select(n => (built[n].Width, built[n].Height)).Distinct().Count();
            // The index counts every name, buildable or not, so prefixes can skip: names a, b, c
            // with b unbuildable give 000_a and 002_c.
            for (var i = 0; i < names.Count; i++)
                if (built.ContainsKey(names[i]))
                    items.Add(new FrameItem(false, names[i], $"{container}/anims/{folder}/{i:000}_{names[i]}.webp",
                        distinctSizes <= 1));
        }
        return items;
    }

    /// <summary>Описание архива: JSON с картинками и анимациями и счётчики для журнала.</summary>
    private static (string Json, long Ponds, int Images, int Anims, int Frames) Describe(
        FfArchive ff, List<FrameItem> items, Dictionary<string, FrameDone> done)
    {
        // The key-point total is the sum of each rendered item's Keyed count.
        var ponds = items.Sum(i => done[i.Rel].Keyed);
        var plain = new List<string>();
        var sequences = new List<(string Name, List<string> Files)>();
        foreach (var i in items)
        {
            // Rel reads container/kind/..., so parts[1] is plain, frames or anims, and for anims
            // parts[2] is the folder used to group the files.
            var parts = i.Rel.Split('/');
            if (parts[1] != "anims")
            {
                plain.Add(i.Rel);
                continue;
            }
            var at = sequences.FindIndex(a => a.Name == parts[2]);
            if (at < 0) sequences.Add((parts[2], [i.Rel]));
            else sequences[at].Files.Add(i.Rel);
        }

        // Rebuilt as in Plan, here only to look up opacity by frame name.
        var built = ff.Frames.Where(kv => ff.Buildable(kv.Value))
            .ToDictionary(static kv => kv.Key, static kv => kv.Value, StringComparer.Ordinal);
        var images = new List<PyObj>();
        // Sorted by file name; on a tie, false sorts before true, so the frames entry comes before
        // the plain one.
        foreach (var rel in plain.OrderBy(static r => r[(r.LastIndexOf('/') + 1)..], StringComparer.Ordinal)
            .ThenBy(static r => r.Split('/')[1] == "plain"))
        {
            var d = done[rel];
            var r = new PyObj { ["name"] = StemOf(rel[(rel.LastIndexOf('/') + 1)..]), ["file"] = rel, ["w"] = d.Width, ["h"] = d.Height, ["sha256"] = d.Sha };
            var at = d.At;
            if (at is not null) r["at"] = new[] { at.Value.Item1, at.Value.Item2 };
            // Opacity is looked up by the file stem, so a plain image with no buildable frame of
            // that name gets none.
            images.Add(Mark(r, built.GetValueOrDefault(r["name"]!.ToString())?.Opacity));
        }

        var anims = new List<PyObj>();
        var frames = 0;
        foreach (var (dirName, files) in sequences.OrderBy(static a => a.Name.ToLowerInvariant(), StringComparer.Ordinal))
        {
            // The zero-padded index prefix makes this sort follow the order of frames in the
            // animation.
            var ordered = files.OrderBy(static f => f.ToLowerInvariant(), StringComparer.Ordinal).ToList();
            frames += ordered.Count;
            // Frame hashes are joined in order and hashed again, keeping 16 hex characters, so the
            // value changes if any frame or their order changes.
            var signature = new StringBuilder();
            foreach (var f in ordered) signature.Append(done[f].Sha);
            var first = done[ordered[0]];
            var r = new PyObj
            {
                ["name"] = dirName,
                ["dir"] = Path.GetFileNameWithoutExtension(ff.Path) + "/anims/" + dirName,
                ["ext"] = ".webp",
                ["w"] = first.Width,
                ["h"] = first.Height,
                ["frames"] = ordered.Select(static f => StemOf(f[(f.LastIndexOf('/') + 1)..])).ToList(),
                ["sha256"] = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
                    Encoding.ASCII.GetBytes(signature.ToString()))).Substring(0, 16),
            };
            // Key points are written only when every frame has one, flattened as x, y pairs.
            if (ordered.All(f => done[f].At is not null))
                r["at"] = ordered.SelectMany(f => new[] { done[f].At!.Value.Item1, done[f].At!.Value.Item2 }).ToList();
            // The animation's opacity comes from its first listed name, and is null when that
            // frame isn't buildable.
            var opaques = ff.Anims.GetValueOrDefault(dirName) ?? [];
            anims.Add(Mark(r, opaques.Count > 0 ? built.GetValueOrDefault(opaques[0])?.Opacity : null));
        }

        var b = new StringBuilder();
        // The JSON is assembled by hand with one compact record per line.
        b.Append("{\"archive\":").Append(PyJson.Compact(Path.GetFileName(ff.Path))).Append(",\n\"images\":[\n");
        b.Append(string.Join(",\n", images.Select(PyJson.Compact)));
        b.Append("\n],\n\"anims\":[\n");
        b.Append(string.Join(",\n", anims.Select(PyJson.Compact)));
        b.Append("\n]}\n");
        return (b.ToString(), ponds, images.Count, anims.Count, frames);
    }

    private static PyObj Mark(PyObj record, int? opacity)
    {
        // Opacity is written only when known and not fully opaque.
        if (opacity is int o && o != Opaque) record["opacity"] = o;
        return record;
    }

    private static string StemOf(string name)
    {
        var dot = name.LastIndexOf('.');
        // A dot at position 0 is kept, so ".png" stays as is, while "a.b.png" becomes "a.b".
        return dot > 0 ? name[..dot] : name;
    }
}
