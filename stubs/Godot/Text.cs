// Stand-in for the Godot engine's C# API (GodotSharp 4.5), written from the calls 003_D2Godot makes:
// fonts, Label, LabelSettings (4.5 stacked shadows), TextParagraph and the TextServer glyph calls.
// Metrics are plain: a bitmap font's own file (BMFont text or binary) where one is loaded, else
// figures taken from the font size; text wraps greedily at spaces. No text shaper is rebuilt.
using System.Globalization;
using System.Text;

namespace Godot;

public enum HorizontalAlignment { Left = 0, Center = 1, Right = 2, Fill = 3 }
public enum VerticalAlignment { Top = 0, Center = 1, Bottom = 2, Fill = 3 }

public abstract partial class Font : Resource
{
    internal readonly Rid FontRid = Rid.Next();

    internal abstract float Ascent(int size);
    internal abstract float Descent(int size);
    internal abstract float Advance(int codepoint, int size);
    internal virtual float Kerning(int first, int second) => 0;

    public float GetHeight(int fontSize = 16) => Ascent(fontSize) + Descent(fontSize);
    public float GetAscent(int fontSize = 16) => Ascent(fontSize);

    /// <summary>
    /// Only the text and font size count; alignment, width, justification, direction and
    /// orientation are ignored. Godot uses the width to justify the text when alignment is Fill.
    /// </summary>
    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
        => new(TextLayout.Width(this, text ?? "", fontSize), GetHeight(fontSize));

    public Vector2 GetMultilineStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16,
        int maxLines = -1, TextServer.LineBreakFlag brkFlags = TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
    {
        var lines = TextLayout.Break(this, text ?? "", fontSize, width, brkFlags);
        if (maxLines >= 0 && lines.Count > maxLines) lines = lines.Take(maxLines).ToList();
        float w = lines.Count == 0 ? 0 : lines.Max(l => TextLayout.Width(this, l, fontSize));
        return new Vector2(w, Math.Max(1, lines.Count) * GetHeight(fontSize));
    }
}

/// <summary>A font file: a bitmap atlas (BMFont .fnt/.font with page images) or a dynamic font measured from its size.</summary>
public partial class FontFile : Font
{
    internal sealed record Glyph(int X, int Y, int Width, int Height, int OffsetX, int OffsetY, int Advance, int Page);

    private Dictionary<int, Glyph>? _glyphs;
    private Dictionary<(int, int), int>? _kerning;
    private string[] _pageFiles = System.Array.Empty<string>();
    private Image?[] _pages = System.Array.Empty<Image?>();
    private int _lineHeight;
    private int _base;

    public FontFile() => TextServer.Register(this);

    public TextServer.SubpixelPositioning SubpixelPositioning { get; set; } = TextServer.SubpixelPositioning.Auto;

    internal bool IsBitmap => _glyphs != null;

    public Error LoadBitmapFont(string path)
    {
        string file = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(file)) return Error.FileNotFound;
        try
        {
            var bytes = File.ReadAllBytes(file);
            var glyphs = new Dictionary<int, Glyph>();
            var kerning = new Dictionary<(int, int), int>();
            var pages = new List<string>();
            if (bytes.Length > 4 && bytes[0] == 'B' && bytes[1] == 'M' && bytes[2] == 'F') ParseBinary(bytes, glyphs, kerning, pages);
            else ParseText(Encoding.UTF8.GetString(bytes), glyphs, kerning, pages);
            string dir = Path.GetDirectoryName(file) ?? ".";
            _pageFiles = pages.Select(p => Path.Combine(dir, p)).ToArray();
            _pages = new Image?[_pageFiles.Length];
            _glyphs = glyphs;
            _kerning = kerning;
            return Error.Ok;
        }
        catch (Exception e) when (e is FormatException or IOException or IndexOutOfRangeException or ArgumentException)
        {
            return Error.FileCorrupt;
        }
    }

    /// <summary>
    /// The file is only checked to exist and none of its data is read, so the font is measured from
    /// its size alone. Godot loads the font's own metrics.
    /// </summary>
    public Error LoadDynamicFont(string path)
    {
        string file = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(file)) return Error.FileNotFound;
        _glyphs = null;
        return Error.Ok;
    }

    private void ParseText(string text, Dictionary<int, Glyph> glyphs, Dictionary<(int, int), int> kerning, List<string> pages)
    {
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            int space = line.IndexOf(' ');
            if (space < 0) continue;
            string tag = line[..space];
            var values = new Dictionary<string, string>();
            int i = space;
            while (i < line.Length)
            {
                while (i < line.Length && line[i] == ' ') i++;
                int eq = line.IndexOf('=', i);
                if (eq < 0) break;
                string key = line[i..eq];
                i = eq + 1;
                string value;
                if (i < line.Length && line[i] == '"')
                {
                    int close = line.IndexOf('"', i + 1);
                    value = line[(i + 1)..(close < 0 ? line.Length : close)];
                    i = close < 0 ? line.Length : close + 1;
                }
                else
                {
                    int end = line.IndexOf(' ', i);
                    value = line[i..(end < 0 ? line.Length : end)];
                    i = end < 0 ? line.Length : end;
                }
                values[key] = value;
            }
            int N(string k) => values.TryGetValue(k, out var v) ? int.Parse(v, CultureInfo.InvariantCulture) : 0;
            switch (tag)
            {
                case "common": _lineHeight = N("lineHeight"); _base = N("base"); break;
                case "page":
                    int id = N("id");
                    while (pages.Count <= id) pages.Add("");
                    pages[id] = values.GetValueOrDefault("file", "");
                    break;
                case "char":
                    glyphs[N("id")] = new Glyph(N("x"), N("y"), N("width"), N("height"), N("xoffset"), N("yoffset"), N("xadvance"), N("page"));
                    break;
                case "kerning": kerning[(N("first"), N("second"))] = N("amount"); break;
            }
        }
    }

    private void ParseBinary(byte[] b, Dictionary<int, Glyph> glyphs, Dictionary<(int, int), int> kerning, List<string> pages)
    {
        int at = 4;
        while (at + 5 <= b.Length)
        {
            int type = b[at];
            int size = BitConverter.ToInt32(b, at + 1);
            int start = at + 5;
            switch (type)
            {
                case 2:
                    _lineHeight = BitConverter.ToUInt16(b, start);
                    _base = BitConverter.ToUInt16(b, start + 2);
                    break;
                case 3:
                    int p = start;
                    while (p < start + size)
                    {
                        int end = System.Array.IndexOf(b, (byte)0, p, start + size - p);
                        if (end < 0) end = start + size;
                        pages.Add(Encoding.UTF8.GetString(b, p, end - p));
                        p = end + 1;
                    }
                    break;
                case 4:
                    for (int c = start; c + 20 <= start + size; c += 20)
                        glyphs[(int)BitConverter.ToUInt32(b, c)] = new Glyph(BitConverter.ToUInt16(b, c + 4), BitConverter.ToUInt16(b, c + 6),
                            BitConverter.ToUInt16(b, c + 8), BitConverter.ToUInt16(b, c + 10), BitConverter.ToInt16(b, c + 12),
                            BitConverter.ToInt16(b, c + 14), BitConverter.ToInt16(b, c + 16), b[c + 18]);
                    break;
                case 5:
                    for (int k = start; k + 10 <= start + size; k += 10)
                        kerning[((int)BitConverter.ToUInt32(b, k), (int)BitConverter.ToUInt32(b, k + 4))] = BitConverter.ToInt16(b, k + 8);
                    break;
            }
            at = start + size;
        }
    }

    // A bitmap atlas has one fixed size and is not scaled; a dynamic font is measured from the size.
    internal override float Ascent(int size) => _glyphs != null ? _base : size;
    internal override float Descent(int size) => _glyphs != null ? _lineHeight - _base : MathF.Round(size * 0.25f);
    /// <summary>
    /// A dynamic font gives every character half the size as its advance, e.g. size 16 gives 8 per
    /// character with ascent 16 and descent 4. Godot measures each glyph of the font.
    /// </summary>
    internal override float Advance(int codepoint, int size)
        => _glyphs != null ? (_glyphs.TryGetValue(codepoint, out var g) ? g.Advance : 0) : size * 0.5f;
    internal override float Kerning(int first, int second)
        => _kerning != null && _kerning.TryGetValue((first, second), out var k) ? k : 0;

    internal Glyph? GlyphOf(int codepoint) => _glyphs != null && _glyphs.TryGetValue(codepoint, out var g) ? g : null;

    internal Image? Page(int page)
    {
        if (page < 0 || page >= _pages.Length) return null;
        lock (_pages)
        {
            if (_pages[page] == null && File.Exists(_pageFiles[page]))
            {
                var image = new Image();
                if (image.Load(_pageFiles[page]) == Error.Ok) _pages[page] = image;
            }
            return _pages[page];
        }
    }
}

/// <summary>Greedy line breaking and measuring shared by Label, Font and TextParagraph.</summary>
internal static class TextLayout
{
    public static float Width(Font font, string text, int size, float[]? tabStops = null)
    {
        float pen = 0;
        int prev = -1;
        int tab = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            int c = rune.Value;
            if (c == '\t')
            {
                float step = tabStops is { Length: > 0 } ? tabStops[tab++ % tabStops.Length] : font.Advance(' ', size) * 4;
                pen = step > 0 ? (MathF.Floor(pen / step) + 1) * step : pen;
            }
            else pen += font.Advance(c, size) + (prev >= 0 ? font.Kerning(prev, c) : 0);
            prev = c;
        }
        return pen;
    }

    /// <summary>Lines of the text: mandatory breaks at newlines, word breaks at spaces when a width is given.</summary>
    public static List<string> Break(Font font, string text, int size, float width, TextServer.LineBreakFlag flags, float[]? tabStops = null)
    {
        var lines = new List<string>();
        // Only Mandatory, WordBound and the trim flags are read; GraphemeBound, Adaptive and
        // TrimIndent change nothing here, unlike in Godot.
        bool trimStart = flags.HasFlag(TextServer.LineBreakFlag.TrimStartEdgeSpaces) || flags.HasFlag(TextServer.LineBreakFlag.TrimEdgeSpaces);
        bool trimEnd = flags.HasFlag(TextServer.LineBreakFlag.TrimEndEdgeSpaces) || flags.HasFlag(TextServer.LineBreakFlag.TrimEdgeSpaces);
        var paragraphs = flags.HasFlag(TextServer.LineBreakFlag.Mandatory) ? text.Replace("\r\n", "\n").Split('\n') : new[] { text };
        foreach (var paragraph in paragraphs)
        {
            if (width < 0 || !flags.HasFlag(TextServer.LineBreakFlag.WordBound))
            {
                lines.Add(paragraph);
                continue;
            }
            // Words are split at spaces only. Godot's line breaker also finds break points after
            // hyphens and between the characters of scripts written without spaces.
            var words = System.Text.RegularExpressions.Regex.Matches(paragraph, @"[^ ]+ *| +").Select(m => m.Value).ToList();
            var line = new StringBuilder();
            foreach (var word in words)
            {
                var candidate = line.ToString() + word;
                if (line.Length > 0 && Width(font, candidate.TrimEnd(' '), size, tabStops) > width && line.ToString().Trim(' ').Length > 0)
                {
                    lines.Add(Trim(line.ToString(), trimStart && lines.Count > 0, trimEnd));
                    line.Clear();
                }
                line.Append(word);
            }
            lines.Add(Trim(line.ToString(), trimStart && lines.Count > 0 && words.Count > 0, trimEnd));
        }
        return lines;

        static string Trim(string s, bool start, bool end) => (start, end) switch
        {
            (true, true) => s.Trim(' '),
            (true, false) => s.TrimStart(' '),
            (false, true) => s.TrimEnd(' '),
            _ => s,
        };
    }
}

public partial class LabelSettings : Resource
{
    private readonly List<(Vector2 Offset, Color Color, int OutlineSize)> _shadows = new();

    public Font? Font { get; set; }
    public int FontSize { get; set; } = 16;
    public Color FontColor { get; set; } = new(1, 1, 1, 1);
    public float LineSpacing { get; set; } = 3f;

    /// <summary>Godot 4.5: adds a shadow layer at <paramref name="index"/> (-1 appends).</summary>
    public void AddStackedShadow(int index = -1)
    {
        var shadow = (new Vector2(1, 1), new Color(0, 0, 0, 1), 1);
        if (index < 0 || index >= _shadows.Count) _shadows.Add(shadow);
        else _shadows.Insert(index, shadow);
    }

    public void SetStackedShadowOffset(int index, Vector2 offset) => _shadows[index] = _shadows[index] with { Offset = offset };
    public void SetStackedShadowColor(int index, Color color) => _shadows[index] = _shadows[index] with { Color = color };
    public void SetStackedShadowOutlineSize(int index, int size) => _shadows[index] = _shadows[index] with { OutlineSize = size };
}

/// <summary>A text box; its lines, line height and minimum size come from the plain metrics above.</summary>
public partial class Label : Control
{
    private static FontFile? _defaultFont;
    private string _text = "";
    private LabelSettings? _settings;
    private TextServer.AutowrapMode _autowrap;
    private bool _clip;
    private int _skipped;

    private protected override MouseFilterEnum DefaultMouseFilter => MouseFilterEnum.Ignore;

    public string Text { get => _text; set { _text = value ?? ""; if (IsInsideTree()) Reclamp(); } }
    public LabelSettings? LabelSettings { get => _settings; set { _settings = value; if (IsInsideTree()) Reclamp(); } }
    public TextServer.AutowrapMode AutowrapMode { get => _autowrap; set { _autowrap = value; if (IsInsideTree()) Reclamp(); } }
    public bool ClipText { get => _clip; set { _clip = value; if (IsInsideTree()) Reclamp(); } }
    public int LinesSkipped { get => _skipped; set { _skipped = Math.Max(0, value); if (IsInsideTree()) Reclamp(); } }
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public float[] TabStops { get; set; } = System.Array.Empty<float>();

    /// <summary>
    /// Without LabelSettings the label uses one shared FontFile with nothing loaded, whose metrics
    /// come from the size. Godot uses the theme's default font instead.
    /// </summary>
    private Font LabelFont => _settings?.Font ?? (_defaultFont ??= new FontFile());
    private int LabelFontSize => _settings?.FontSize ?? (ThemeOverride("font_size", "font_size") is { } v ? v.AsInt32() : 16);
    private float Spacing => _settings?.LineSpacing ?? (ThemeOverride("constant", "line_spacing") is { } v ? v.AsInt32() : 3);

    private List<string> Lines()
        => TextLayout.Break(LabelFont, _text, LabelFontSize, _autowrap == TextServer.AutowrapMode.Off ? -1 : Size.X,
            TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound
            | TextServer.LineBreakFlag.TrimStartEdgeSpaces | TextServer.LineBreakFlag.TrimEndEdgeSpaces, TabStops);

    public int GetLineCount() => Lines().Count;

    public int GetLineHeight(int line = -1) => (int)MathF.Ceiling(LabelFont.GetHeight(LabelFontSize));

    public int GetVisibleLineCount()
    {
        int count = Lines().Count;
        float h = LabelFont.GetHeight(LabelFontSize), spacing = Spacing, total = 0;
        int visible = 0;
        for (int i = _skipped; i < count; i++)
        {
            total += h + spacing;
            if (total > Size.Y + spacing) break;
            visible++;
        }
        return visible;
    }

    private protected override Vector2 MinimumSize()
    {
        var lines = Lines();
        float h = LabelFont.GetHeight(LabelFontSize);
        int shown = Math.Max(0, lines.Count - _skipped);
        float height = shown == 0 ? 0 : shown * h + (shown - 1) * Spacing;
        if (_autowrap != TextServer.AutowrapMode.Off) return new Vector2(1, _clip ? h : height);
        float width = _clip ? 1 : lines.Count == 0 ? 0 : lines.Max(l => TextLayout.Width(LabelFont, l, LabelFontSize, TabStops));
        return new Vector2(width, height);
    }
}

/// <summary>A paragraph broken into lines; each line is registered with the TextServer for its glyphs.</summary>
public partial class TextParagraph : RefCounted
{
    private readonly List<(string Text, Font Font, int Size)> _spans = new();
    private List<(string Text, Rid Rid)>? _lines;
    private float _width = -1f;
    private TextServer.LineBreakFlag _flags = TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound;

    public float Width { get => _width; set { _width = value; _lines = null; } }
    public TextServer.LineBreakFlag BreakFlags { get => _flags; set { _flags = value; _lines = null; } }

    public bool AddString(string text, Font font, int fontSize, string language = "", Variant meta = default)
    {
        ArgumentNullException.ThrowIfNull(font);
        _spans.Add((text ?? "", font, fontSize));
        _lines = null;
        return true;
    }

    private (Font Font, int Size) Main => _spans.Count > 0 ? (_spans[0].Font, _spans[0].Size) : (new FontFile(), 16);

    private List<(string Text, Rid Rid)> Lines()
    {
        if (_lines != null) return _lines;
        // All spans are joined and broken with the first span's font and size, and the language
        // and meta given to AddString are dropped. Godot shapes each span with its own font.
        var (font, size) = Main;
        string text = string.Concat(_spans.Select(s => s.Text));
        _lines = TextLayout.Break(font, text, size, _width, _flags).Select(l => (l, TextServer.RegisterLine(font, size, l))).ToList();
        return _lines;
    }

    public int GetLineCount() => Lines().Count;
    public Vector2 GetLineSize(int line) => new(TextLayout.Width(Main.Font, Lines()[line].Text, Main.Size), Main.Font.GetHeight(Main.Size));
    public float GetLineAscent(int line) => Main.Font.GetAscent(Main.Size);
    public Rid GetLineRid(int line) => Lines()[line].Rid;
}

public static class TextServerManager
{
    private static readonly TextServer Primary = new();

    public static TextServer GetPrimaryInterface() => Primary;
}

/// <summary>Glyph data of shaped lines and bitmap fonts (a glyph index is the character's code point).</summary>
public partial class TextServer : RefCounted
{
    public enum AutowrapMode { Off = 0, Arbitrary = 1, Word = 2, WordSmart = 3 }

    [Flags]
    public enum LineBreakFlag
    {
        None = 0, Mandatory = 1, WordBound = 2, GraphemeBound = 4, Adaptive = 8, TrimEdgeSpaces = 16, TrimIndent = 32,
        TrimStartEdgeSpaces = 64, TrimEndEdgeSpaces = 128,
    }

    [Flags]
    public enum JustificationFlag { None = 0, Kashida = 1, WordBound = 2, TrimEdgeSpaces = 4, AfterLastTab = 8, ConstrainEllipsis = 16 }

    public enum Direction { Auto = 0, Ltr = 1, Rtl = 2, Inherit = 3 }
    public enum Orientation { Horizontal = 0, Vertical = 1 }
    public enum SubpixelPositioning { Disabled = 0, Auto = 1, OneHalf = 2, OneQuarter = 3 }

    private static readonly Dictionary<Rid, FontFile> Fonts = new();
    private static readonly Dictionary<Rid, (Font Font, int Size, string Text)> Shaped = new();

    internal static void Register(FontFile font)
    {
        lock (Fonts) Fonts[font.FontRid] = font;
    }

    internal static Rid RegisterLine(Font font, int size, string text)
    {
        var rid = Rid.Next();
        lock (Shaped) Shaped[rid] = (font, size, text);
        return rid;
    }

    private static FontFile? FontOf(Rid rid)
    {
        lock (Fonts) return Fonts.TryGetValue(rid, out var f) ? f : null;
    }

    public Collections.Array<Collections.Dictionary> ShapedTextGetGlyphs(Rid shaped)
    {
        var result = new Collections.Array<Collections.Dictionary>();
        (Font Font, int Size, string Text) line;
        lock (Shaped) if (!Shaped.TryGetValue(shaped, out line)) return result;
        int index = 0, prev = -1;
        foreach (var rune in line.Text.EnumerateRunes())
        {
            int c = rune.Value;
            float advance = line.Font.Advance(c, line.Size) + (prev >= 0 ? line.Font.Kerning(prev, c) : 0);
            // Each code point becomes one glyph with count and repeat 1 and a zero offset, so no
            // ligatures, clusters or mark offsets are formed as Godot's shaper would form them.
            result.Add(new Collections.Dictionary
            {
                ["start"] = index, ["end"] = index + rune.Utf16SequenceLength, ["count"] = 1, ["repeat"] = 1,
                ["index"] = c, ["advance"] = advance, ["offset"] = Vector2.Zero,
                ["font_rid"] = line.Font.FontRid, ["font_size"] = line.Size,
            });
            index += rune.Utf16SequenceLength;
            prev = c;
        }
        return result;
    }

    /// <summary>Bitmap glyphs are pre-rendered in their pages.</summary>
    public void FontRenderGlyph(Rid fontRid, Vector2I size, long index) { }

    public long FontGetGlyphTextureIdx(Rid fontRid, Vector2I size, long glyph)
        => FontOf(fontRid)?.GlyphOf((int)glyph) is { Width: > 0, Height: > 0 } g ? g.Page : -1;

    public Image FontGetTextureImage(Rid fontRid, Vector2I size, long textureIndex)
        => (Image)FontOf(fontRid)?.Page((int)textureIndex)?.Duplicate()!;

    public Rect2 FontGetGlyphUVRect(Rid fontRid, Vector2I size, long glyph)
        => FontOf(fontRid)?.GlyphOf((int)glyph) is { } g ? new Rect2(g.X, g.Y, g.Width, g.Height) : new Rect2();

    public Vector2 FontGetGlyphOffset(Rid fontRid, Vector2I size, long glyph)
        => FontOf(fontRid) is { } f && f.GlyphOf((int)glyph) is { } g ? new Vector2(g.OffsetX, g.OffsetY - f.GetAscent(size.X)) : Vector2.Zero;
}
