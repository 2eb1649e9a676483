using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace D2.Data.Ui;

/// <summary>
/// Breaks an element's text into lines that fit its width (text.md §6): each paragraph is cut
/// into words, a word that would reach the width starts a new line, and a line whose width
/// reaches the limit is closed.
///
/// <para>
/// A <c>\n</c> always starts a new line (§1.1).
/// </para>
/// </summary>
public static class UiTextWrap
{
    // A space's width still counts against the line's budget. A line ends with the space that
    // would have word-wrapped — it is not carried onto the next one.
    /// <summary>
    /// One element's text, broken into the lines it wraps to. Every <c>\n</c> still starts a new
    /// line (text.md §6). <paramref name="measure" /> gives a word's width, counted as at most
    /// <paramref name="width" />. The lines are returned in order,
    /// <see cref="string.Empty" /> entries included for blank lines.
    /// </summary>
    public static IReadOnlyList<string> Lines(string text, float width, Func<string, float> measure)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(measure);

        var lines = new List<string>();
        // Dropping carriage returns makes a CRLF pair a single break; a lone carriage return
        // vanishes.
        foreach (string paragraph in text.Replace("\r", "").Split('\n'))
        {
            // One line, and how much of its width has been spent.
            var line = new StringBuilder();
            float spent = 0;

            // An empty paragraph yields no words, so the loop is skipped and the blank line is
            // added below.
            foreach (string word in Chunks(paragraph))
            {
                // A word wider than the line counts as the whole line.
                float advance = Math.Min(measure(word), width);

                // The test is >= , so a word that would exactly reach the width moves on. With
                // width 100, spent 60 and a 40-wide word, the line breaks. A line's first word
                // always stays, however wide.
                if (line.Length > 0 && spent + advance >= width)
                {
                    // No room for this word (text.md §6): the line ends at the space that
                    // preceded it — which travels no further — and the word stands on the next.
                    lines.Add(line.ToString());
                    line.Clear();
                    spent = 0;
                }

                line.Append(word);
                spent += advance;

                // The line is full: close it.
                if (spent >= width)
                {
                    lines.Add(line.ToString());
                    line.Clear();
                    spent = 0;
                }
            }

            // A closed final line leaves the builder empty, so nothing extra is added unless the
            // paragraph itself was empty.
            if (line.Length > 0 || paragraph.Length == 0) lines.Add(line.ToString());
        }

        return lines;
    }

    /// <summary>
    /// <see cref="Lines" />, the lines rejoined with the game's own line break between them.
    /// </summary>
    public static string Wrap(string text, float width, Func<string, float> measure) =>
        string.Join('\n', Lines(text, width, measure));

    /// <summary>
    /// One paragraph, broken into the words a line may end on (text.md §6): a new word begins at
    /// each non-space character that follows a space, so a word carries the spaces after it. The
    /// pieces concatenate back to the paragraph whatever is in it, which is what lets
    /// <see cref="Lines" /> rejoin what it broke.
    /// </summary>
    public static IEnumerable<string> Chunks(string paragraph)
    {
        ArgumentNullException.ThrowIfNull(paragraph);

        int start = 0;
        // Starting at 1 means a break never falls before the first character. For example, "ab
        // cd" gives "ab  " and "cd", while "  ab" gives "  " and "ab".
        for (int i = 1; i < paragraph.Length; i++)
        {
            if (!(paragraph[i] != ' ' && paragraph[i - 1] == ' ')) continue;

            yield return paragraph[start..i];
            start = i;
        }

        if (start < paragraph.Length) yield return paragraph[start..];
    }
}
