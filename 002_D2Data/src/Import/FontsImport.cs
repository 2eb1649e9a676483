using System.Globalization;
using System.Text.RegularExpressions;
using D2.Data.Ui;

namespace D2.Data.Import;

/// <summary>
/// Шрифты: файлы шрифтов из <c>Fonts/</c> игры (поверх — из <c>Fonts/</c> слоя русификации, где
/// лежат начертания с кириллицей) копируются в <c>assets/fonts/</c>, а их начертания
/// записываются в <c>data/ui/fonts.json</c> в виде <see cref="UiFonts"/>.
/// </summary>
public static class FontsImport
{
    public const string Step = "fonts";

    /// <summary>Size given to a vector face, whose file carries no size of its own.</summary>
    public const int VectorSize = 16;

    private static readonly string[] Faces = [".ttf", ".otf", ".fnt"];

    private static readonly Regex InfoSize = new(@"\bsize=(-?\d+)", RegexOptions.CultureInvariant);
    private static readonly Regex InfoLine = new(@"\blineHeight=(\d+)", RegexOptions.CultureInvariant);
    private static readonly Regex PageFile = new(@"\bfile=""([^""]+)""", RegexOptions.CultureInvariant);

    /// <summary>
    /// Copies the faces and writes fonts.json. Each face is named after its file in upper case;
    /// a file of the localisation layer replaces the game's file of the same name. A bitmap face
    /// (BMFont text .fnt) takes its size and line step from its info and common lines and brings
    /// its page pictures along. Without any font file nothing is written and the bundled fonts stay
    /// in use.
    /// </summary>
    public static void Run(ImportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        Dictionary<string, string> files = new(StringComparer.OrdinalIgnoreCase);
        foreach (var dir in new[] { ctx.Game("Fonts"), ctx.L10n("Fonts") })
        {
            if (dir is null || !Directory.Exists(dir)) continue;
            foreach (var path in Directory.GetFiles(dir).Order(StringComparer.Ordinal))
                if (Faces.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
                    files[Path.GetFileName(path)] = path;
        }
        if (files.Count == 0)
        {
            ctx.Say("шрифтов в Fonts/ нет — остаются шрифты из поставки");
            return;
        }
        var target = Path.Combine(ctx.AssetsDir, Step);
        Directory.CreateDirectory(target);
        Dictionary<string, UiFont> faces = new(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, path) in files.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            var font = "assets/" + Step + "/" + name;
            if (name.EndsWith(".fnt", StringComparison.OrdinalIgnoreCase))
            {
                var text = File.ReadAllText(path);
                faces[Path.GetFileNameWithoutExtension(name).ToUpperInvariant()] = new UiFont(font,
                    Math.Abs(Number(InfoSize, text) ?? VectorSize), Number(InfoLine, text) ?? 0);
                // Pages sit next to the .fnt and are named relative to it.
                foreach (Match page in PageFile.Matches(text))
                {
                    var source = Path.Combine(Path.GetDirectoryName(path)!, page.Groups[1].Value);
                    if (File.Exists(source))
                        ImportFiles.WriteBytes(Path.Combine(target, page.Groups[1].Value), File.ReadAllBytes(source));
                }
            }
            else
            {
                faces[Path.GetFileNameWithoutExtension(name).ToUpperInvariant()] = new UiFont(font, VectorSize);
            }
            ImportFiles.WriteBytes(Path.Combine(target, name), File.ReadAllBytes(path));
        }
        // The default face stays "Normal" when the game has one, else the first by name.
        var fallback = new UiFonts();
        var set = new UiFonts
        {
            Default = faces.ContainsKey(fallback.Default) ? fallback.Default : faces.Keys.Order(StringComparer.Ordinal).First(),
            Faces = faces,
        };
        ImportFiles.WriteText(Path.Combine(ctx.DataDir, "ui", "fonts.json"), set.ToJson() + "\n");
        ctx.Say($"начертаний {faces.Count} -> data/ui/fonts.json" + (ctx.L10nDir is null ? " (без кириллицы)" : ""));
    }

    private static int? Number(Regex pattern, string text) =>
        pattern.Match(text) is { Success: true } m ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : null;
}
