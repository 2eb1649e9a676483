using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;

namespace D2.Data.Ui;

/// <summary>
/// One span of an element's text (text.md Part I §1.1, §2): the text with its directives taken
/// out, the style the directives set it in, and the directives this build cannot act on.
///
/// <para>
/// <see cref="Tab" />, <see cref="Tabs" />, and <see cref="Indent" /> are not alignment
/// directives. They lay down tab stops for the span's own layout: <see cref="Tabs" /> records
/// the tabstop in force at each tab, and <see cref="TabStops" /> turns them into the first stop
/// and the gaps after it (text.md §2.5, §2.6).
/// </para>
///
/// <para>
/// Nothing here is discarded: a directive this build cannot act on survives verbatim in
/// <see cref="Unknown" />.
/// </para>
/// </summary>
public sealed record UiTextStyle
{
    /// <summary>The style the game sets before any directive has run.</summary>
    public static readonly UiTextStyle Default = new();

    /// <summary>An empty span with no styling and no text.</summary>
    public UiTextStyle()
    {
        H = UiHAlign.Left;
        V = UiVAlign.Top;

        (Font, Text) = ("", "");
        (Color, Background) = (null, null);

        // Both lists start empty rather than null, because TabStops enumerates Tabs and Parse
        // builds on these through with.
        Unknown = [];
        Tabs = [];
    }

    /// <summary><c>\h</c>: how the element's text is laid left-to-right (text.md §2.1).</summary>
    public UiHAlign H { get; init; }

    /// <summary><c>\v</c>: how it is laid top-to-bottom (text.md §2.1).</summary>
    public UiVAlign V { get; init; }

    /// <summary><c>\f</c>: the font's name, as written. Empty until one is given (text.md §2.2).</summary>
    public string Font { get; init; }

    /// <summary>
    /// <c>\c</c>: the text's colour, or <see langword="null"/> when <c>\c</c> was never given
    /// (text.md §2.3, §8.2). 0,0,0 is black; it is not treated as unset.
    /// </summary>
    public UiColor? Color { get; init; }

    /// <summary><c>\b</c>: the element's own background colour, or <see langword="null"/> when never given.</summary>
    public UiColor? Background { get; init; }

    /// <summary><c>\sX</c>: the most recent tabstop's position, or 0 when none has been given.</summary>
    public int Tab { get; init; }

    /// <summary>
    /// The tabstop in force at each of this span's tabs, one per tab, in order (text.md §2.5).
    /// Empty when the span made no tab.
    /// </summary>
    public IReadOnlyList<int> Tabs { get; init; }

    /// <summary><c>\pX</c> or <c>\mL</c>: the most recent indent (text.md §2.6).</summary>
    public int Indent { get; init; }

    /// <summary>
    /// The span's text with its directives taken out: <c>\n</c> became a real newline and
    /// <c>\t</c> a real tab (text.md §2.1), and the rest of the text is here exactly as the
    /// markup wrote it.
    ///
    /// <para>
    /// A <c>\mL</c> or <c>\mR</c> directive contributes a newline unless the text is empty or
    /// already ends in one.
    /// </para>
    /// </summary>
    public string Text { get; init; }

    /// <summary>
    /// Every directive this span used that this build cannot act on, verbatim and without
    /// repeats. A directive whose arguments lack their closing <c>;</c> takes the rest of the
    /// markup with it.
    /// </summary>
    public IReadOnlyList<string> Unknown { get; init; }

    /// <summary>
    /// Reads one span's markup, starting from <see cref="Default" />: plain text goes to
    /// <see cref="Text" />, and each <c>\</c> directive updates the style or is kept in
    /// <see cref="Unknown" />.
    /// </summary>
    public static UiTextStyle Parse(string markup) => Parse(markup, Default);

    /// <summary><see cref="Parse(string)" />, but starting from <paramref name="basis" /> rather than <see cref="Default" />.</summary>
    public static UiTextStyle Parse(string markup, UiTextStyle? basis)
    {
        // Only basis is checked; a null markup is caught below by IsNullOrEmpty.
        ArgumentNullException.ThrowIfNull(basis);

        // The basis's style, without the basis's text, unknown directives, and tabs.
        var element = basis with { Text = "", Unknown = [], Tabs = [] };
        // Null or empty markup gives the basis's style with empty text, no unknown directives and
        // no tabs.
        if (string.IsNullOrEmpty(markup)) return element;

        var body = new StringBuilder();
        var unknown = new List<string>();
        var tabs = new List<int>();

        for (int i = 0; i < markup.Length;)
        {
            // Everything from i up to the next backslash is plain text and is copied as it stands.
            int hash = markup.IndexOf('\\', i);
            int end = hash < 0 ? markup.Length : hash;

            // A tab in the plain text records the tabstop in force there (text.md §2.5).
            for (int t = i; t < end; t++)
                if (markup[t] == '\t') tabs.Add(element.Tab);

            body.Append(markup, i, end - i);
            // With no backslash left, the rest has been copied and parsing ends.
            if (hash < 0) break;

            // The length before the directive shows whether the directive wrote exactly one tab. A
            // \m writes one character too, but that is a newline and records no tab.
            int beforeDirective = body.Length;
            int at = hash;
            i = Directive(markup, at, ref element, body, unknown);

            // A tab written by the directive records the tabstop too.
            if (body.Length == beforeDirective + 1 && body[^1] == '\t')
                tabs.Add(element.Tab);
        }

        // Distinct keeps the first occurrence of each directive in markup order, so a repeated
        // unknown directive is listed once.
        return element with
        {
            Text = body.ToString(),
            Unknown = unknown.Distinct(StringComparer.Ordinal).ToList(),
            Tabs = tabs,
        };
    }

    /// <summary>
    /// The tabstops of the first line of <see cref="Text" /> that holds a tab: its first tab's
    /// stop, then the gap from each stop to the next, as long as each lies further right than
    /// the one before (text.md §2.5). Empty when there is no tab or the first stop is not
    /// positive.
    /// </summary>
    public IReadOnlyList<int> TabStops()
    {
        int used = 0;

        // Lines split only on newline characters; \n and \m write real ones into Text.
        foreach (string line in Text.Split('\n'))
        {
            int tabsOnLine = line.Count(ch => ch == '\t');
            if (tabsOnLine == 0) continue;

            var lineTabs = Tabs.Skip(used).Take(tabsOnLine).ToList();
            // This is reached when Tabs holds fewer entries than Text has tab characters, for
            // example when both were set directly rather than by Parse.
            if (lineTabs.Count == 0) return [];

            var first = lineTabs.First();

            if (first <= 0) return [];  // a stop on the edge draws no tab

            // Only the first line that holds a tab is read. For example, Tabs of 40, 100, 90 give
            // stops of 40 and 60, stopping at 90 because it is not right of 100.
            var stops = new List<int> { first };
            for (int k = 1; k < lineTabs.Count; k++)
            {
                if (lineTabs[k] <= lineTabs[k - 1]) break;  // stops must lie further right (text.md §2.5)
                stops.Add(lineTabs[k] - lineTabs[k - 1]);
            }

            return stops;
        }

        return [];
    }

    /// <summary>Reads the directive that opens at markup[at], which is a <c>\</c>; writes the text it stands for into <paramref name="body" />.</summary>
    /// <returns>the index just past the directive.</returns>
    private static int Directive(string markup, int at, ref UiTextStyle style, StringBuilder body,
        List<string> unknown)
    {
        // A backslash that ends the markup has no command letter, so it alone is kept.
        if (at + 1 >= markup.Length)          // a lone <c>\</c> at the end: keep it and stop.
        {
            unknown.Add(markup[at..]);
            return markup.Length;
        }

        // Lowercasing makes \N and \T behave like \n and \t as well.
        char command = char.ToLowerInvariant(markup[at + 1]);    // <c>\J</c> is <c>\j</c>.
        switch (command)
        {
            // No argument and no <c>;</c>: <c>\n</c> is a line break and <c>\t</c> a tab
            // (text.md §2.1).
            case 'n' or 't':
                body.Append(command == 'n' ? '\n' : '\t');
                // These consume only the backslash and the letter.
                return at + 2;
        }

        // <c>\c</c>, <c>\b</c>, and <c>\o</c> take three <c>;</c>-terminated arguments; all the
        // rest take one (text.md §2.1-2.6).
        int expected = command is 'b' or 'c' or 'o' ? 3 : 1;
        var args = new string[expected];

        int i = at + 2;           // first character of the first argument.
        for (int n = 0; n < expected; n++)
        {
            int semi = markup.IndexOf(';', i);
            // Parsing ends here, so any text after a truncated directive never reaches Text.
            if (semi < 0)                    // truncated argument list: keep the remainder for a future build.
            {
                unknown.Add(markup[at..]);
                return markup.Length;
            }

            // An argument may be empty, as in ;; , and each case below decides whether it can use
            // it.
            args[n] = markup[i..semi];
            i = semi + 1;               // move on past the ';'.
        }

        // A known directive with a usable argument updates the style; anything else is kept
        // verbatim in unknown.
        string verbatim = markup[at..i];
        switch (command)
        {
            // The letter's index is cast straight to the enum, so L, C, R and T, C, B must match
            // the enums' value order 0, 1, 2.
            case 'h' when Align(args[0], "LCR") is { } h:
                style = style with { H = (UiHAlign)h };
                break;
            case 'v' when Align(args[0], "TCB") is { } v:
                style = style with { V = (UiVAlign)v };
                break;

            // An empty font name goes to Unknown rather than clearing Font.
            case 'f' when args[0] is { Length: > 0 } name:
                style = style with { Font = name };
                break;

            // For example, \c256;0;0; leaves Color unchanged and goes to Unknown whole.
            case 'c' when Colour(args) is { } rgb:
                style = style with { Color = rgb };
                break;
            case 'b' when Colour(args) is { } rgb:
                style = style with { Background = rgb };
                break;

            // A signed, spaced or int-overflowing number such as -5 fails here and is kept in
            // Unknown.
            case 's' when Number(args[0]) is { } x:
                style = style with { Tab = x };
                break;
            case 'p' when Number(args[0]) is { } x:
                style = style with { Indent = x };
                break;

            // For example, \mL20; adds a line break and sets Indent to 20. \mR20; adds only the
            // break; its number must still parse. \mL; is too short and goes to Unknown.
            case 'm' when args[0].Length > 1
                       && "LlRr".Contains(args[0][0], StringComparison.Ordinal)
                       && Number(args[0][1..]) is { } to:
                // <c>\mL</c> and <c>\mR</c> start a new line, unless there is no text yet or it
                // already ends in one (text.md §2.1).
                if (body.Length > 0 && body[^1] != '\n') body.Append('\n');

                // <c>\mL</c> also sets the indent (text.md §2.6).
                if (args[0][0] is 'L' or 'l') style = style with { Indent = to };
                break;

            default:
                // An unknown command, or a known one whose argument it cannot use: it stays
                // verbatim for a future build to act on.
                unknown.Add(verbatim);
                break;
        }

        // This index points past the last argument's semicolon, where plain text resumes.
        return i;
    }

    /// <summary>base-10 unsigned; empty or non-numeric → null (text.md §3.6).</summary>
    private static int? Number(string arg) =>
        int.TryParse(arg, NumberStyles.None, CultureInfo.InvariantCulture, out int v) ? v : null;

    /// <summary>A single letter into its index in <paramref name="letters" />, case-insensitive, or <see langword="null"/> if it names none (text.md §2.1).</summary>
    private static int? Align(string arg, string letters) =>
        arg.Length == 1 && letters.IndexOf(char.ToUpperInvariant(arg[0]))
                                 is var i and >= 0 ? i : null;

    /// <summary>Three byte-range numbers, or <see langword="null"/> if any is not one (text.md §3.5). 0–0–0 is a perfectly good colour (black), not a signal to ignore the command (§8.2).</summary>
    private static UiColor? Colour(string[] args)
    {
        // With NumberStyles.None only bare digits parse: 255 fits, while 256, -1 and +1 fail.
        var c = new byte[3];
        for (int k = 0; k < 3; k++)
        {
            if (!byte.TryParse(args[k], NumberStyles.None, CultureInfo.InvariantCulture, out c[k]))
                return null;
        }

        return new UiColor(c[0], c[1], c[2]);
    }
}
