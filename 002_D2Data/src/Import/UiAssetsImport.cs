/*
 * Imports interface sprites from three FF archives. Each archive is planned first, then its frames
 * are rendered into a temporary directory beside the output and verified again, and only then is
 * that directory swapped into place. Plan picks an output path and a record name for each
 * buildable frame. Run joins each plan entry with its render result to form one record. The
 * records are checked for unique archive and name pairs, sorted, and written to
 * data/ui/assets.json after the swap.
 */
namespace D2.Data.Import;

/// <summary>
/// Шаг ui: спрайты из FF-архивов интерфейса и сцен.
///
/// Архивы: Interf.ff, IntfScen.ff, MenuImgs.ff. Кадры пишутся во временный
/// каталог, сверяются заново и только потом подменяют прежний результат.
///
/// Кадры анимаций выгружаются по порядку: индекс кадра анимации — это его
/// номер по порядку в записи анимации.
/// </summary>
public static class UiAssetsImport
{
    public const string Step = "ui";
    public static readonly string[] Archives =
        { "Interf/Interf.ff", "Interf/IntfScen.ff", "Interf/MenuImgs.ff" };

    public static void Run(ImportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        // Every archive is checked before any directory is touched, so a missing archive stops the
        // step with nothing changed.
        foreach (var a in Archives)
            if (!File.Exists(ctx.Game(a)))
                throw new FileNotFoundException($"нет {a} в {ctx.GameDir}", ctx.Game(a));
        var outDir = Path.Combine(ctx.AssetsDir, Step);
        ImportFiles.Recover(outDir);
        var temp = ImportFiles.Fresh(outDir + ".new");
        var assets = new List<PyObj>();
        var ffs = new List<(string Rel, FfArchive Ff)>();
        try
        {
            foreach (var a in Archives) ffs.Add((a, new FfArchive(ctx.Game(a))));
            // All plans are built before rendering, so the total frame count for progress is known
            // up front.
            var plans = ffs.Select(p => (p.Rel, p.Ff, Plan: Plan(p.Ff))).ToList();
            var total = plans.Sum(p => p.Plan.Count);
            var written = 0;
            ctx.Report(Step, 0, total);
            var done = new Dictionary<string, FrameDone>(StringComparer.Ordinal);
            // Interlocked keeps the running count exact even if the progress callback is called
            // from more than one thread.
            foreach (var (_, ff, plan) in plans)
                foreach (var kv in FrameWriter.Render(ctx, ff,
                    [.. plan.Select(e => e.Item1)],
                    temp, Step, n => ctx.Report(Step, Interlocked.Add(ref written, n), total)))
                    done[kv.Key] = kv.Value;
            // Verification runs against the temporary directory, so a mismatch fails the step
            // before the old output is replaced.
            var verified = FrameWriter.Verify(ctx, temp, done);
            ctx.Say($"сверено заново: {verified} файлов, расхождений 0");
            foreach (var (rel, _, plan) in plans)
            {
                long points = 0;
                var arch = Path.GetFileName(rel);
                foreach (var (item, name, anim) in plan)
                {
                    // This throws if Render returned no entry for a planned path.
                    var f = done[item.Rel];
                    points += f.Keyed;
                    var r = new PyObj { ["name"] = name, ["archive"] = arch, ["file"] = item.Rel,
                        ["w"] = f.Width, ["h"] = f.Height, ["sha256"] = f.Sha };
                    if (anim != null) r["anim"] = anim;
                    assets.Add(r);
                }
                // The animation count covers only animations that kept at least one planned cell.
                ctx.Say($"{arch}: кадров {plan.Count}, анимаций " +
                    $"{plan.Select(e => e.Item3).Where(a => a != null).Distinct().Count()}, точек ключа {points}");
            }
        }
        finally { foreach (var (_, ff) in ffs) ff.Dispose(); }
        // Two records with the same archive and name fail the whole step before the swap.
        if (assets.Count != assets.Select(r => ((string)r["archive"], (string)r["name"])).Distinct().Count())
            throw new InvalidDataException("повторы пары архив+имя в описи интерфейса");
        var order = assets.OrderBy(r => (string)r["archive"], StringComparer.Ordinal)
            .ThenBy(r => (string)r["name"], StringComparer.Ordinal).ToList();
        // The frames are swapped in before assets.json is written, so a failed swap leaves the old
        // json unchanged.
        ImportFiles.Swap(temp, outDir);
        ImportFiles.WriteText(Path.Combine(ctx.DataDir, Step, "assets.json"),
            "[\n" + string.Join(",\n", order.Select(PyJson.Compact)) + "\n]\n");
        ctx.Say($"data/ui/assets.json: {order.Count} кадров");
    }

    /// <summary>
    /// Имя, путь в виде {архив}/frames|anims/{имя}.webp, анимация. Кадры вне
    /// анимаций идут отдельно, по имени. Непостроимые кадры не выгружаются.
    /// </summary>
    public static List<(FrameItem, string, string?)> Plan(FfArchive ff)
    {
        ArgumentNullException.ThrowIfNull(ff);
        var stem = Path.GetFileNameWithoutExtension(ff.Path);
        var inAnims = ff.Anims.Values.SelectMany(n => n).ToHashSet(StringComparer.Ordinal);
        var standalone = ff.Frames.Where(kv => ff.Buildable(kv.Value)).Select(kv => kv.Key)
            .ToHashSet(StringComparer.Ordinal);
        var plan = new List<(FrameItem, string, string?)>();
        // Frames used by any animation are left out here and are exported only under their
        // animations.
        foreach (var name in standalone.Where(n => !inAnims.Contains(n)).Order(StringComparer.Ordinal))
            plan.Add((new FrameItem(false, name, $"{stem}/frames/{name}.webp", false), name, null));
        // A cell keeps its position index even when earlier cells are skipped as unbuildable. For
        // example, animation A with cells [x, y], where x is unbuildable, yields only the name
        // A/001 and the file {stem}/anims/A/001_y.webp.
        foreach (var (anim, cells) in ff.Anims)
            for (int i = 0; i < cells.Count; i++)
                if (standalone.Contains(cells[i]))
                    plan.Add((new FrameItem(false, cells[i], $"{stem}/anims/{anim}/{i:000}_{cells[i]}.webp", false),
                        $"{anim}/{i:000}", anim));
        return plan;
    }
}
