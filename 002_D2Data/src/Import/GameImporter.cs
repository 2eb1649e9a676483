/*
 * Builds the data folder from an installed game by running named import steps in a fixed order and
 * recording their outcomes in a marker file. Run validates the game folder with CheckGameDir,
 * resolves the requested steps and dispatches each through RunStep. RunStep calls the step methods
 * here or separate importers. Run writes the marker in a finally block even when a step fails or
 * the run is cancelled. Later steps read what earlier ones wrote: Texts loads the catalog saved by
 * the game step and writes next to the scenarios step's output. IsComplete reads the marker back
 * to decide whether a full import exists.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using D2.Data.Dbf;
using D2.Data.Game;
using D2.Data.Map;
using D2.Data.Play;
using D2.Data.Sg;
using D2.Data.Ui;

namespace D2.Data.Import;

/// <summary>
/// Сборка данных (<c>data/</c>) из установленной игры: шаги импорта по очереди
/// и маркер полноты.
/// </summary>
public static class GameImporter
{
    /// <summary>
    /// This is the marker format version. IsComplete rejects a marker with a different format, so
    /// changing this value makes every existing import count as incomplete.
    /// </summary>
    public const int Format = 1;
    public const string MarkerFile = "import.json";

    /// <summary>
    /// Rules exports each table to data/rules as JSON under its base name, so Gunits.dbf becomes
    /// Gunits.json.
    /// </summary>
    public static readonly string[] RuleTables =
    [
        "Gattacks.dbf", "Gunits.dbf", "GVars.dbf", "Gimmu.dbf", "GimmuC.dbf", "Gtransf.dbf",
        "GDynUpgr.dbf", "Gmodif.dbf", "GmodifL.dbf", "GleaUpg.dbf", "Glord.dbf", "Grace.dbf",
        "GLabi.dbf", "GItem.dbf", "Gspells.dbf", "GAI.dbf", "GcityInf.dbf", "Gbuild.dbf",
        "Gaction.dbf", "GLmark.dbf", "GMabi.dbf",
        "LleadA.dbf", "LmagItm.dbf", "LDthAnim.dbf", "LattS.dbf", "LAttR.dbf", "LattC.dbf",
        "GbuiList.dbf", "Tleader.dbf", "GspellR.dbf",
        // реплики ИИ в бою — игровые фразы, не UI-строки
        "TAiMsg.dbf"
    ];

    /// <summary>Шаги импорта в порядке выполнения.</summary>
    public static readonly string[] Steps =
    [
        "rules", "game", "scenarios", "screens", "strings", "texts",
        "capital", "leaders", "fonts", "sound", "ui", "gfx", "video"
    ];

    /// <summary>Обязательны все шаги, кроме видео.</summary>
    public static bool IsRequired(string step) => step != "video";

    /// <summary>
    /// Returns null when dir looks like a usable game folder, otherwise a short reason. The four
    /// files are checked in order and the first missing one is named; after that the Exports folder
    /// is required.
    /// </summary>
    public static string? CheckGameDir(string? dir)
    {
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
        {
            return "папки нет";
        }
        string[] needed =
        [
            Path.Combine("Globals", "Gunits.dbf"),
            Path.Combine("Interf", "Interf.ff"),
            Path.Combine("Interf", "Interf.dlg"),
            Path.Combine("Imgs", "BatUnits.ff")
        ];
        foreach (string rel in needed)
        {
            if (!File.Exists(Path.Combine(dir, rel)))
            {
                return "нет " + rel.Replace(Path.DirectorySeparatorChar, '/') +
                    " — это не папка Disciples II (GOG 3.01)";
            }
        }
        return !Directory.Exists(Path.Combine(dir, "Exports"))
            ? "нет Exports — это не папка Disciples II (GOG 3.01)"
            : null;
    }

    /// <summary>Есть ли в папке слой русификации (<c>Globals/Tglobal.dbf</c>).</summary>
    public static bool IsL10nDir(string? dir) =>
        !string.IsNullOrWhiteSpace(dir) &&
        File.Exists(Path.Combine(dir, "Globals", "Tglobal.dbf"));

    /// <summary>
    /// Returns true only if the marker exists, parses, has format equal to Format and has complete
    /// set to true. A missing property yields false, and a value of the wrong kind or a read error
    /// raised as IOException is caught and also yields false.
    /// </summary>
    public static bool IsComplete(string outRoot)
    {
        string marker = Path.Combine(outRoot, MarkerFile);
        if (!File.Exists(marker))
        {
            return false;
        }
        try
        {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(marker));
            return doc.RootElement.TryGetProperty("format", out JsonElement f) &&
                f.GetInt32() == Format &&
                doc.RootElement.TryGetProperty("complete", out JsonElement c) &&
                c.GetBoolean();
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException or IOException)
        {
            return false;
        }
    }

    /// <summary>Импорт. Шаги по очереди, каждый в своём try — <see cref="Unwrap"/> снимает <c>AggregateException</c></summary>
    public static IReadOnlyDictionary<string, string> Run(
        ImportContext ctx, IReadOnlyCollection<string>? only = null)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        string? blocker = CheckGameDir(ctx.GameDir);
        if (blocker is not null)
        {
            throw new InvalidDataException(ctx.GameDir + ": " + blocker);
        }
        // A null or empty only means every step. Names match ignoring case, and an unknown name
        // throws before any step runs or the marker is touched.
        HashSet<string> wanted = only is { Count: > 0 }
            ? only.ToHashSet(StringComparer.OrdinalIgnoreCase)
            : Steps.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (string step in wanted)
        {
            if (!Steps.Contains(step, StringComparer.OrdinalIgnoreCase))
            {
                throw new ArgumentException(
                    "нет шага импорта «" + step + "»: " + string.Join(", ", Steps));
            }
        }

        Dictionary<string, string> results = new(StringComparer.Ordinal);
        try
        {
            // Steps always run in the order of Steps, whatever order only lists them in.
            foreach (string step in Steps)
            {
                if (!wanted.Contains(step))
                {
                    continue;
                }
                ctx.Cancel.ThrowIfCancellationRequested();
                ctx.Report(step, 0, 1, null);
                Stopwatch watch = Stopwatch.StartNew();
                string outcome;
                // A failure in an optional step (only video) becomes its outcome and the loop
                // continues. A failure in a required step is recorded and rethrown, which ends the
                // run. Cancellation passes through both filters and is not recorded.
                try
                {
                    outcome = RunStep(ctx, step);
                }
                catch (Exception e) when (e is not OperationCanceledException && !IsRequired(step))
                {
                    // необязательный шаг не прерывает импорт
                    outcome = "ошибка: " + Unwrap(e).Message;
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    results[step] = "ошибка: " + Unwrap(e).Message;
                    throw;
                }
                results[step] = outcome;
                ctx.Say($"[{step}] {outcome}, {watch.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)} с");
            }
        }
        finally
        {
            // The marker is written on success, failure and cancellation alike, so it always
            // reflects the steps that finished or failed.
            WriteMarker(ctx, results);
        }
        return results;
    }

    /// <summary>
    /// Истинная причина из цепочки обёрток .NET: снимает <c>AggregateException</c> с единственным
    /// вложенным исключением.
    /// </summary>
    public static Exception Unwrap(Exception e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // Only single-child wrappers are peeled, repeatedly: Aggregate(Aggregate(IOException))
        // yields the IOException, while an AggregateException with two inner exceptions is
        // returned unchanged. Parallel loops such as FrameWriter.Render wrap body exceptions this
        // way.
        while (e is AggregateException { InnerExceptions.Count: 1 } agg)
        {
            e = agg.InnerExceptions[0];
        }
        return e;
    }

    private static string RunStep(ImportContext ctx, string step)
    {
        // The marker counts any outcome beginning with ok as success, including the qualified
        // forms from strings, texts and fonts. Video's skipped result is not ok, but video is not
        // required. The default branch is reached only for a name outside Steps, which Run rejects
        // earlier.
        switch (step)
        {
            case "rules":
                Rules(ctx);
                return "ok";
            case "game":
                Catalog(ctx);
                return "ok";
            case "scenarios":
                Scenarios(ctx);
                return "ok";
            case "screens":
                Screens(ctx);
                return "ok";
            case "strings":
                return Strings(ctx);
            case "texts":
                return Texts(ctx);
            case "capital":
                CapitalImport.Run(ctx);
                return "ok";
            case "leaders":
                LeaderNamesImport.Run(ctx);
                return "ok";
            case "fonts":
                FontsImport.Run(ctx);
                return ctx.L10nDir is null ? "ok (без кириллицы)" : "ok";
            case "sound":
                SoundImport.Run(ctx);
                return "ok";
            case "ui":
                UiAssetsImport.Run(ctx);
                return "ok";
            case "gfx":
                GfxAssetsImport.Run(ctx);
                return "ok";
            case "video":
                return VideoImport.Run(ctx) ? "ok" : "пропущен";
            default:
                throw new ArgumentException("нет шага импорта «" + step + "»", nameof(step));
        }
    }

    /// <summary>.dbf → JSON под <c>data/rules/</c>.</summary>
    public static void Rules(ImportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        string source = ctx.Game("Globals");
        string target = Path.Combine(ctx.DataDir, "rules");
        Directory.CreateDirectory(target);
        long rows = 0;
        foreach (string table in RuleTables)
        {
            // Row counts are summed only for the closing log line.
            DbfTable full = GameTables.Read(source, table);
            ImportFiles.WriteText(
                Path.Combine(target, Path.GetFileNameWithoutExtension(table) + ".json"),
                GameTables.ToJson(full));
            rows += full.Rows.Count;
        }
        ctx.Say($"таблиц {RuleTables.Length}, строк {rows} -> data/rules");
    }

    /// <summary>Каталоги: расы -&gt; сценарии -&gt; кампании, затем данные карты.</summary>
    public static void Catalog(ImportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        string target = Path.Combine(ctx.DataDir, "game");
        // Races are read first because both the scenario catalog and the campaign catalog are
        // built against them.
        IReadOnlyList<RaceInfo> races = GameImport.Races(ctx.Game("Globals"));
        IReadOnlyList<ScenarioInfo> scenarios = GameImport.Scenarios(
            ctx.Game("Exports"), races, ctx.Game("Campaign"));
        IReadOnlyList<CampaignInfo> campaigns = GameImport.Campaigns(ctx.GameDir, races);
        ImportFiles.WriteText(Path.Combine(target, "races.json"), GameCatalog.ToJson(races));
        ImportFiles.WriteText(Path.Combine(target, "scenarios.json"), GameCatalog.ToJson(scenarios));
        ImportFiles.WriteText(Path.Combine(target, "campaigns.json"), GameCatalog.ToJson(campaigns));

        // Слои карты и ориентиры
        MapArtData artData = MapArtData.Import(ctx.GameDir);
        artData.Save(Path.Combine(ctx.DataDir, "map"));

        ctx.Say($"рас {races.Count}, сценариев {scenarios.Count}, саг {campaigns.Count}; " +
            $"слоёв карты {artData.Layers.Count}, ориентиров {artData.Landmarks.Count}");
    }

    /// <summary>
    /// Сценарии: одиночные из <c>Exports/*.sg</c> и главы саг из <c>Scens</c>
    /// -&gt; <c>data/scenarios</c>.
    /// </summary>
    public static void Scenarios(ImportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        string target = Path.Combine(ctx.DataDir, "scenarios");
        int single = 0;
        int saga = 0;
        // Single scenarios are processed in ordinal file-name order, and each is written to the
        // path derived from its own id.
        foreach (string path in Directory.GetFiles(ctx.Game("Exports"), "*.sg")
            .Order(StringComparer.Ordinal))
        {
            ScenarioData data = ScenarioFile.FromSg(path);
            ScenarioFile.Write(ScenarioFile.PathOf(target, data.Id), data);
            single++;
        }
        string scens = ctx.Game("Scens");
        // Saga chapters are optional: without a Scens folder only the Exports scenarios are
        // written. Each chapter's sg data is built from the loaded Scens tables before conversion.
        if (Directory.Exists(scens))
        {
            ScensTables scen = ScensTables.Load([scens]);
            foreach (string entry in scen.Scenarios)
            {
                ScenarioData data = ScenarioFile.FromSg(entry, SgFile.Load(SagaSg.Build(scen, entry)));
                ScenarioFile.Write(ScenarioFile.PathOf(target, data.Id), data);
                saga++;
            }
        }
        ctx.Say($"сценариев {single}, глав саг {saga} -> data/scenarios");
    }

    /// <summary>
    /// Диалоги <c>Interf\Interf.dlg</c> и <c>Interf\CustomLobby.dlg</c> (без него — дополнительные
    /// .dlg контекста) -&gt; <c>data/ui/screens.json</c>.
    /// </summary>
    public static void Screens(ImportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        // Interf.dlg always comes first. ExtraDlgs are used only when CustomLobby.dlg is absent,
        // and only the ones that exist.
        List<string> list = [ctx.Game("Interf", "Interf.dlg")];
        string lobby = ctx.Game("Interf", "CustomLobby.dlg");
        if (File.Exists(lobby))
        {
            list.Add(lobby);
        }
        else
        {
            list.AddRange(ctx.ExtraDlgs.Where(File.Exists));
        }
        IReadOnlyList<UiScreen> screens = DlgImport.LoadAll(list);
        ImportFiles.WriteText(Path.Combine(ctx.DataDir, "ui", "screens.json"),
            UiScreens.ToJson(screens));
        ctx.Say($"экранов {screens.Count} " +
            $"({string.Join(", ", list.Select(Path.GetFileName))}) -> data/ui/screens.json");
    }

    /// <summary>
    /// Строки интерфейса: англ. — из игры, рус. — из игры со слоем русификации.
    /// </summary>
    public static string Strings(ImportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        string target = Path.Combine(ctx.DataDir, "ui");
        Directory.CreateDirectory(target);
        // English strings come from the game folder alone, while the Russian set is read from the
        // game folder together with the localisation folder. The en file is therefore always
        // written, even when ru is not.
        IReadOnlyDictionary<string, string> en = UiStringsImport.Read([ctx.GameDir]);
        UiStrings.Save(Path.Combine(target, UiStrings.FileName("en")), en);
        if (ctx.L10nDir is null || !UiStringsImport.IsAvailable(ctx.L10nDir))
        {
            ctx.Say($"строк en {en.Count}; слоя русификации нет — strings.ru.json не собран");
            // This qualified outcome still starts with ok, so a missing localisation layer does
            // not make the import incomplete.
            return "ok (только en)";
        }
        IReadOnlyDictionary<string, string> ru = UiStringsImport.Read([ctx.GameDir, ctx.L10nDir]);
        UiStrings.Save(Path.Combine(target, UiStrings.FileName("ru")), ru);
        ctx.Say($"строк en {en.Count}, ru {ru.Count}");
        return "ok";
    }

    /// <summary>
    /// Переводы сценариев из слоя русификации. Без слоя ничего не пишется.
    /// </summary>
    public static string Texts(ImportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        if (ctx.L10nDir is null || !ScenarioTextsImport.IsAvailable(ctx.L10nDir))
        {
            ctx.Say("слоя русификации нет — переводов сценариев нет");
            return "ok (без русификации)";
        }
        string scenarios = Path.Combine(ctx.DataDir, "scenarios");
        // This depends on the catalog written by the game step and on the folder filled by the
        // scenarios step. Both come earlier in Steps, or from a previous run.
        GameCatalog catalog = GameCatalog.Load(Path.Combine(ctx.DataDir, "game"));
        int written = 0;
        foreach (ScenarioTextsImport.Result r in ScenarioTextsImport.Read(scenarios, catalog,
            ctx.GameDir, ctx.L10nDir, "ru", "Руссобит-М",
            id => ScenarioTexts.Load([scenarios], "ru", id)))
        {
            // A result with no file produces nothing; only files actually written are counted.
            if (r.File is null)
            {
                continue;
            }
            ScenarioTexts.Write(ScenarioTexts.PathOf(scenarios, "ru", r.Id), r.File);
            written++;
        }
        ctx.Say($"переводов сценариев {written} -> data/scenarios/lang/ru");
        return "ok";
    }

    /// <summary>Маркер импорта: итоги шагов и признак полноты.</summary>
    private static void WriteMarker(ImportContext ctx, Dictionary<string, string> results)
    {
        string marker = Path.Combine(ctx.OutRoot, MarkerFile);
        PyObj steps = new();
        // Outcomes from the previous marker are loaded first and then overwritten by this run's
        // results, so a run limited by only keeps the other steps' earlier outcomes.
        if (File.Exists(marker))
        {
            // A malformed marker or a step value that is neither a string nor null stops the merge
            // at that point, and the marker is rewritten from whatever was collected.
            try
            {
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(marker));
                if (doc.RootElement.TryGetProperty("steps", out JsonElement prev))
                {
                    foreach (JsonProperty p in prev.EnumerateObject())
                    {
                        steps[p.Name] = p.Value.GetString();
                    }
                }
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException)
            {
                // битый маркер не мешает перезаписать
            }
        }
        foreach ((string s, string o) in results)
        {
            steps[s] = o;
        }
        // complete is true only when every step except video has a recorded string outcome
        // starting with ok. For example, an error outcome for gfx from an earlier run keeps it
        // false until gfx succeeds again.
        bool complete = Steps.Where(IsRequired).All(s =>
            steps[s] is string o && o.StartsWith("ok", StringComparison.Ordinal));
        PyObj body = new()
        {
            ["format"] = Format,
            ["complete"] = complete,
            ["game"] = ctx.GameDir,
            ["l10n"] = ctx.L10nDir,
            ["date"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            ["steps"] = steps
        };
        ImportFiles.WriteText(marker, PyJson.Indented(body, 1) + "\n");
    }
}
