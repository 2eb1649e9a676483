/*
 * Turns the capital.dat text into data/ui/capital.json. Run finds the file, decodes it as
 * Windows-1251 and passes the text to Parse, which builds one object per race section with that
 * section's layers sorted by Z. Parse keeps a single current layer list that each section header
 * replaces, so each layer line belongs to the most recent section.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using static D2.Data.Import.PyCompat;

namespace D2.Data.Import;

/// <summary>
/// capital.dat: слои столичной сцены по расам. Секции [РАСА], строки LAYER_n=…: здание, картинка, X, Y,
/// в последних четырёх полях — кликабельная область.
/// </summary>
public static partial class CapitalImport
{
    public const string Step = "capital";

    /// <summary>
    /// Only these section names are accepted; any other bracketed name makes Parse throw, and the
    /// number is copied to RaceType unchanged.
    /// </summary>
    private static readonly Dictionary<string, int> RaceTypes = new(StringComparer.Ordinal)
        { ["HUMAN"] = 0, ["UNDEAD"] = 1, ["HERETIC"] = 2, ["DWARF"] = 3, ["ELF"] = 5 };

    [GeneratedRegex(@"\A\[(\w+)\]\z")] private static partial Regex SectionLine();
    [GeneratedRegex(@"\ALAYER_(\d+)=(.*)\z")] private static partial Regex LayerLine();

    public static void Run(ImportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        string path = ctx.Game("Imgs", "capital.dat");
        if (!File.Exists(path)) throw new FileNotFoundException("нет " + path, path);
        // .NET offers code page 1251 only after this provider is registered; GetEncoding would
        // throw without it.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        List<PyObj> races = Parse(Encoding.GetEncoding(1251).GetString(File.ReadAllBytes(path)));
        // Two-space indentation and a trailing newline set the exact text written.
        ImportFiles.WriteText(Path.Combine(ctx.DataDir, "ui", "capital.json"),
            PyJson.Indented(new PyObj { ["Races"] = races }, 2) + "\n");
        ctx.Say($"data/ui/capital.json: рас {races.Count}, слоёв {races.Sum(r => ((List<PyObj>)r["Layers"]).Count)}");
    }

    /// <summary>Разбор capital.dat; неизвестный раздел расы — ошибка.</summary>
    internal static List<PyObj> Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        List<PyObj> races = [];
        List<PyObj>? layers = null;
        foreach (string raw in SplitLines(text))
        {
            string line = Strip(raw);
            Match section = SectionLine().Match(line);
            if (section.Success)
            {
                string race = section.Groups[1].Value;
                if (!RaceTypes.TryGetValue(race, out int type))
                    throw new InvalidDataException($"capital.dat: неизвестный раздел [{race}]");
                layers = [];
                races.Add(new() { ["Race"] = race, ["RaceType"] = type, ["Layers"] = layers });
                continue;
            }
            Match layer = LayerLine().Match(line);
            // Lines matching neither pattern, and layer lines that come before the first section,
            // are skipped without error.
            if (!layer.Success || layers is null) continue;
            string[] fields = layer.Groups[2].Value.Split(',');
            if (fields.Length < 5)
                throw new InvalidDataException($"capital.dat: в строке «{line}» меньше пяти полей");
            // The hotspot corners x1, y1, x2, y2 are always the last four fields, counted from the
            // end so extra middle fields do not shift them.
            int[] spot = fields[^4..].Select(v => Int(v, line)).ToArray();
            PyObj entry = new()
            {
                ["Z"] = Int(layer.Groups[1].Value, line),
                ["Image"] = fields[1],
                ["X"] = fields[3].Length > 0 ? Int(fields[3], line) : 0,
                ["Y"] = fields[4].Length > 0 ? Int(fields[4], line) : 0,
            };
            if (fields[0].Length > 0) entry["Building"] = Upper(fields[0]);
            // A negative left corner means the layer has no hotspot. Example: corners 10,20,110,70
            // give X 10, Y 20, Width 100, Height 50.
            if (spot[0] >= 0)
                entry["Hotspot"] = new PyObj
                {
                    ["X"] = spot[0], ["Y"] = spot[1],
                    ["Width"] = spot[2] - spot[0], ["Height"] = spot[3] - spot[1],
                };
            // Legacy keeps field 2 and, only when there are more than nine fields, those between
            // field 4 and the hotspot; with 11 fields that adds fields 5 and 6.
            entry["Legacy"] = new List<string> { fields[2] }.Concat(fields.Length > 9 ? fields[5..^4] : []).ToList();
            layers.Add(entry);
        }
        foreach (PyObj race in races)
        {
            // OrderBy is stable, so layers with equal Z keep their file order.
            List<PyObj> ordered = ((List<PyObj>)race["Layers"]).OrderBy(l => (int)l["Z"]).ToList();
            race["Layers"] = ordered;
        }
        return races;
    }

    /// <summary>
    /// NumberStyles.AllowLeadingSign accepts no surrounding whitespace, hence the Strip first; any
    /// bad value fails the whole import with the line quoted.
    /// </summary>
    private static int Int(string v, string line) =>
        int.TryParse(Strip(v), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int n)
            ? n
            : throw new InvalidDataException($"capital.dat: «{v}» не число в строке «{line}»");
}
