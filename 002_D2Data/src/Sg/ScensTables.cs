using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using D2.Data.Dbf;

namespace D2.Data.Sg;

/// <summary>
/// DBF-таблицы <c>Scens</c>: структура сценария в виде строк (<c>Sinfo</c>, <c>SObjMap</c>,
/// <c>Tscen</c>, …). Тут чтение и индекс по <c>NO_SCEN</c>; смысл строкам даёт <see cref="SagaSg"/>.
/// </summary>
public sealed class ScensTables
{
    /// <summary>Сценарии каталога — значения <c>Sinfo.NO_SCEN</c>.</summary>
    public IReadOnlyList<string> Scenarios { get; private set; } = Array.Empty<string>();

    private readonly Dictionary<string, Dictionary<string, List<DbfRow>>> _byScen =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<(string Obj, string Field, int Seq), string> _texts = new();

    private ScensTables() { }

    /// <summary>
    /// Таблицы из каталогов <c>Scens</c>. Из одноимённых файлов берётся файл последнего
    /// каталога в списке.
    /// </summary>
    public static ScensTables Load(params string[] scensDirs)
    {
        ArgumentNullException.ThrowIfNull(scensDirs);
        var t = new ScensTables();
        // Later folders overwrite earlier ones because the key is the file name without extension,
        // compared case-insensitively, so the last folder in the list wins.
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var dir in scensDirs)
            foreach (var f in Directory.GetFiles(dir, "*.dbf", new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive }))
                files[Path.GetFileNameWithoutExtension(f)] = f;

        foreach (var (table, path) in files.Values.Select(p => (Path.GetFileNameWithoutExtension(p), p)))
        {
            var byScen = new Dictionary<string, List<DbfRow>>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in DbfTable.Read(path).Rows)
            {
                var scen = r.GetString("NO_SCEN");
                // Rows are grouped by NO_SCEN case-insensitively and keep their file order within
                // each group.
                if (!byScen.TryGetValue(scen, out var run)) byScen[scen] = run = [];
                run.Add(r);
            }
            t._byScen[table] = byScen;
        }

        // The object id is upper-cased here and in Text so lookups ignore its case, while field
        // and sequence must match exactly. A repeated key keeps the later row.
        foreach (var obj in t._byScen.GetValueOrDefault("Tscen")?.Values.SelectMany(r => r) ?? Enumerable.Empty<DbfRow>())
            t._texts[(obj.GetString("ID_OBJECT").ToUpperInvariant(), obj.GetString("ID_STRING"), obj.GetInt("SEQ_NUM"))] = obj.GetString("TEXT");

        // Scenario order follows first appearance in Sinfo. With no Sinfo table the list is empty.
        t.Scenarios = [.. t.Rows("Sinfo", null).Select(r => r.GetString("NO_SCEN"))];
        return t;
    }

    /// <summary>Строки таблицы по сценарию; без сценария — все.</summary>
    internal IReadOnlyList<DbfRow> Rows(string table, string? scen)
    {
        // A missing table reads as no rows rather than an error, so callers treat it as empty.
        if (!_byScen.TryGetValue(table, out var byScen)) return Array.Empty<DbfRow>();
        return scen is null
            ? byScen.Values.SelectMany(r => r).ToList()
            : byScen.GetValueOrDefault(scen) ?? [];
    }

    /// <summary>Локализованный текст строки сценария, или <c>null</c>, если в Tscen её нет.</summary>
    internal string? Text(string obj, string field, int seq)
        => _texts.GetValueOrDefault((obj.ToUpperInvariant(), field, seq));
}
