/*
 * Draws a Godot Label's text into an Image on the CPU, and reports each visible label's box and
 * layout as one text line. Draw lays the text out with a TextParagraph using the label's font,
 * size, width and line spacing, then aligns the whole block vertically and each line horizontally.
 * For every line it calls Line, which walks the shaped glyphs and moves the pen. Glyph then copies
 * each glyph's coverage from a font texture page and blends it onto the canvas. A page cache made
 * in each Draw call is shared by all of its lines, and painted-pixel counts are summed back up to
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;

namespace D2.Godot;

public partial class UiScreenView : Node2D
{
    /// <summary>Одна строка на каждую видимую надпись страницы: её коробка, верх текста, число строк и высота.</summary>
    private IEnumerable<string> LabelReport()
    {
        foreach ((string key, TextSlot slot) in _texts)
        {
            Label label = slot.Label;
            // A label is skipped if it is hidden, empty, not under the root, or has no recorded
            // box. Labels listed in _overflow get the cut marker.
            if (!label.Visible || label.Text.Length == 0 || !OnRoot(label) || !_boxes.TryGetValue(label, out Rect2 box))
            {
                continue;
            }
            bool cut = _overflow.ContainsKey(label);
            // Invariant culture with the "0" format gives rounded integers whose formatting does
            // not depend on the current culture.
            yield return string.Create(CultureInfo.InvariantCulture,
                $"label {_state.Screen.Id}/{key} место={box.Position.X:0},{box.Position.Y:0},{box.Size.X:0}x{box.Size.Y:0} верх={TopIn(label, box):0} строк={label.GetLineCount()} выс={label.Size.Y:0}{(cut ? " срезано" : "")}");
        }
    }
}

/// <summary>Рисует текст надписи прямо в картинку, глиф за глифом, по её шрифту, переносам и выравниванию.</summary>
public static class UiTextRaster
{
    /// <summary>
    /// Breaks at forced line ends and word boundaries, and trims spaces at line edges so wrapped
    /// lines neither start nor end with a space.
    /// </summary>
    private const TextServer.LineBreakFlag WordSmart =
        TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound
        | TextServer.LineBreakFlag.TrimStartEdgeSpaces | TextServer.LineBreakFlag.TrimEndEdgeSpaces;

    /// <returns>Сколько пикселей закрашено.</returns>
    public static long Draw(Image canvas, Label label, Vector2I at, Rect2I? clip = null)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(label);
        LabelSettings settings = label.LabelSettings;
        if (settings?.Font is not Font font || string.IsNullOrEmpty(label.Text))
        {
            return 0;
        }
        // A width of -1 leaves lines unwrapped when autowrap is off. Otherwise text wraps at the
        // label's width.
        var paragraph = new TextParagraph
        {
            Width = label.AutowrapMode == TextServer.AutowrapMode.Off ? -1f : label.Size.X,
            BreakFlags = WordSmart,
        };
        paragraph.AddString(label.Text, font, settings.FontSize);
        int lines = paragraph.GetLineCount();
        float spacing = settings.LineSpacing;
        // Starting at -spacing counts the spacing only between lines: three 20 px lines with
        // spacing 4 give -4 + 3 × 24 = 68.
        float height = -spacing;
        for (int line = 0; line < lines; line++)
        {
            height += paragraph.GetLineSize(line).Y + spacing;
        }
        // Centering is truncated to whole pixels: a 100 px label with 68 px of text gets top 16.
        // Bottom alignment keeps the fraction.
        float top = label.VerticalAlignment switch
        {
            VerticalAlignment.Center => (int)((label.Size.Y - height) / 2f),
            VerticalAlignment.Bottom => label.Size.Y - height,
            _ => 0f,
        };
        long drawn = 0;
        // Keyed by font RID, size and page index, so each texture page is fetched and decompressed
        // at most once per Draw.
        var pages = new Dictionary<(Rid, int, int), Image>();
        for (int line = 0; line < lines; line++)
        {
            Vector2 size = paragraph.GetLineSize(line);
            float left = label.HorizontalAlignment switch
            {
                HorizontalAlignment.Center => (int)((label.Size.X - size.X) / 2f),
                HorizontalAlignment.Right => label.Size.X - size.X,
                _ => 0f,
            };
            float ascent = paragraph.GetLineAscent(line);
            // The pen's Y is the baseline, which is the line's top plus its ascent.
            drawn += Line(canvas, paragraph.GetLineRid(line), new Vector2(at.X + left, at.Y + top + ascent), settings.FontColor, pages, clip);
            top += size.Y + spacing;
        }
        return drawn;
    }

    private static long Line(Image canvas, Rid line, Vector2 pen, Color color, Dictionary<(Rid, int, int), Image> pages, Rect2I? clip)
    {
        TextServer server = TextServerManager.GetPrimaryInterface();
        long drawn = 0;
        foreach (global::Godot.Collections.Dictionary glyph in server.ShapedTextGetGlyphs(line))
        {
            Rid font = glyph["font_rid"].AsRid();
            int index = glyph["index"].AsInt32();
            // A repeat of zero or less still draws and advances once.
            int repeat = Math.Max(1, glyph["repeat"].AsInt32());
            float advance = glyph["advance"].AsSingle();
            Vector2 offset = glyph["offset"].AsVector2();
            for (int i = 0; i < repeat; i++)
            {
                // Glyphs with an invalid font or index 0 are not drawn, but the pen still advances
                // so later glyphs keep their place.
                if (font.IsValid && index != 0)
                {
                    drawn += Glyph(canvas, server, font, new Vector2I(glyph["font_size"].AsInt32(), 0), index, pen + offset, color, pages, clip);
                }
                pen.X += advance;
            }
        }
        return drawn;
    }

    private static long Glyph(Image canvas, TextServer server, Rid font, Vector2I size, int index, Vector2 pen, Color color,
        Dictionary<(Rid, int, int), Image> pages, Rect2I? clip)
    {
        // Rendering the glyph into the font cache first makes its texture index, UV rect and
        // offset available. A negative page means there is no image to copy.
        server.FontRenderGlyph(font, size, index);
        int page = (int)server.FontGetGlyphTextureIdx(font, size, index);
        if (page < 0)
        {
            return 0;
        }
        if (!pages.TryGetValue((font, size.X, page), out Image texture))
        {
            texture = server.FontGetTextureImage(font, size, page);
            if (texture is null)
            {
                return 0;
            }
            // Compressed pages are decompressed so that GetPixel can read them.
            if (texture.IsCompressed())
            {
                texture.Decompress();
            }
            pages[(font, size.X, page)] = texture;
        }
        Rect2 uv = server.FontGetGlyphUVRect(font, size, index);
        Vector2 origin = (pen + server.FontGetGlyphOffset(font, size, index)).Floor();
        Image.Format format = texture.GetFormat();
        // Single-channel L8 and R8 pages keep coverage in red. All other formats are read from
        // alpha.
        bool alpha = !(format == Image.Format.L8 || format == Image.Format.R8);
        long drawn = 0;
        int width = (int)uv.Size.X;
        int height = (int)uv.Size.Y;
        int u0 = (int)uv.Position.X;
        int v0 = (int)uv.Position.Y;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int px = (int)origin.X + x;
                int py = (int)origin.Y + y;
                // Pixels outside the canvas are skipped, and so are pixels outside the optional
                // clip.
                if (px < 0 || py < 0 || px >= canvas.GetWidth() || py >= canvas.GetHeight())
                {
                    continue;
                }
                if (clip is { } box && !box.HasPoint(new Vector2I(px, py)))
                {
                    continue;
                }
                Color source = texture.GetPixel(u0 + x, v0 + y);
                // Glyph coverage is scaled by the label color's alpha.
                float cover = (alpha ? source.A : source.R) * color.A;
                if (cover <= 0f)
                {
                    continue;
                }
                Color under = canvas.GetPixel(px, py);
                // Color is blended toward the label color by coverage, while alpha keeps the
                // larger of the existing value and the coverage.
                canvas.SetPixel(px, py, new Color(
                    Mix(under.R, color.R, cover),
                    Mix(under.G, color.G, cover),
                    Mix(under.B, color.B, cover),
                    Math.Max(under.A, cover)));
                drawn++;
            }
        }
        return drawn;
    }

    /// <summary>
    /// Linear interpolation: under 0.2, over 1 and cover 0.5 give 0.6.
    /// </summary>
    private static float Mix(float under, float over, float cover) => under + (over - under) * cover;
}
