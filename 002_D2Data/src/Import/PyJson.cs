using System.Collections;
using System.Globalization;
using System.Text;

namespace D2.Data.Import;

/// <summary>
/// JSON как у Python <c>json.dumps</c>: ключи в порядке вставки, дробные числа как <c>repr</c>
/// (2.0 остаётся «2.0»), не-ASCII без экранирования (<c>ensure_ascii=False</c>).
/// </summary>
public static class PyJson
{
    /// <summary>json.dumps(value, separators=(",", ":"), ensure_ascii=False).</summary>
    public static string Compact(object? value)
    {
        var b = new StringBuilder();
        Write(b, value, null, 0);
        return b.ToString();
    }

    /// <summary>json.dumps(value, indent=indent, ensure_ascii=False): items end with "," and a new
    /// line, keys are followed by ": "; empty lists and objects stay "[]" and "{}".</summary>
    public static string Indented(object? value, int indent)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(indent);
        var b = new StringBuilder();
        Write(b, value, new string(' ', indent), 0);
        return b.ToString();
    }

    /// <summary>
    /// Python float repr: the shortest digits that read back to the same double, positional for
    /// decimal exponents -4..15 and with a ".0" on whole numbers, otherwise "1e+16" style.
    /// </summary>
    public static string Float(double value)
    {
        // Python's json module writes these same bare tokens for non-finite floats.
        if (double.IsNaN(value)) return "NaN";
        if (double.IsInfinity(value)) return value > 0 ? "Infinity" : "-Infinity";
        // Zero is settled here because the layout below needs at least one nonzero digit. The sign
        // is kept, as repr(-0.0) gives "-0.0".
        if (value == 0) return double.IsNegative(value) ? "-0.0" : "0.0";
        // "R" gives the shortest round-trip digits; they are re-laid out the way Python does.
        string r = Math.Abs(value).ToString("R", CultureInfo.InvariantCulture);
        int e = r.IndexOfAny(['E', 'e']);
        int exp10 = e < 0 ? 0 : int.Parse(r[(e + 1)..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        string mantissa = e < 0 ? r : r[..e];
        int dot = mantissa.IndexOf('.');
        // Worked example: 1234.5 gives digits 12345 and point 4, so 1234.5. "1E-05" gives digits
        // 1, point -4 and exponent -5, so 1e-05.
        string digits = dot < 0 ? mantissa : mantissa.Remove(dot, 1);
        int point = (dot < 0 ? mantissa.Length : dot) + exp10;
        // Leading zeros are counted before the trim because only they move the point. For "0.0001"
        // the digits are 00001 and lead is 4, so point 1 becomes -3. Trailing zeros do not move
        // the point.
        int lead = digits.Length - digits.TrimStart('0').Length;
        digits = digits.Trim('0');
        point -= lead;
        // The value is digits[0].digits[1..] * 10^(point - 1).
        int decimalExponent = point - 1;
        string sign = value < 0 ? "-" : "";
        // Python switches to exponent form below 1e-4 and from 1e16 up. So 0.0001 stays
        // positional, 0.00001 is 1e-05 and 1e16 is 1e+16. The exponent always has at least two
        // digits.
        if (decimalExponent is < -4 or >= 16)
        {
            string frac = digits.Length > 1 ? "." + digits[1..] : "";
            return string.Create(CultureInfo.InvariantCulture,
                $"{sign}{digits[0]}{frac}e{(decimalExponent < 0 ? "-" : "+")}{Math.Abs(decimalExponent):00}");
        }
        if (point <= 0) return sign + "0." + new string('0', -point) + digits;
        // Whole numbers are padded with zeros and get ".0". For 100 the digits are 1 and point is
        // 3, so it prints as 100.0.
        if (point >= digits.Length) return sign + digits + new string('0', point - digits.Length) + ".0";
        return sign + digits[..point] + "." + digits[point..];
    }

    private static void Write(StringBuilder b, object? value, string? indent, int depth)
    {
        // Order matters here. A string is IEnumerable, so it must come first or it would be
        // written as a list of characters. A dictionary is also enumerable, so IDictionary must
        // come before IEnumerable.
        switch (value)
        {
            case null:
                b.Append("null");
                break;
            case string s:
                Quote(b, s);
                break;
            case bool flag:
                b.Append(flag ? "true" : "false");
                break;
            case double d:
                b.Append(Float(d));
                break;
            // The float is widened first, so 0.1f prints as 0.10000000149011612, the repr of that
            // double.
            case float f:
                b.Append(Float(f));
                break;
            case decimal m:
                // Digits beyond what a double holds are lost.
                b.Append(Float((double)m));
                break;
            case sbyte or byte or short or ushort or int or uint or long or ulong or System.Numerics.BigInteger:
                b.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                break;
            case char c:
                Quote(b, c.ToString());
                break;
            case Enum en:
                // Enums are written as their numbers, never their names.
                b.Append(Convert.ToInt64(en, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
                break;
            case PyObj obj:
                WriteObject(b, obj, indent, depth);
                break;
            case IDictionary dict:
                WriteObject(b, Entries(dict), indent, depth);
                break;
            case IEnumerable list:
                WriteList(b, list, indent, depth);
                break;
            default:
                throw new ArgumentException($"PyJson: тип {value.GetType().Name} не пишется в JSON", nameof(value));
        }
    }

    private static IEnumerable<KeyValuePair<string, object?>> Entries(IDictionary dict)
    {
        // Keys use .NET invariant text, not Float, so a double key 2.0 becomes "2". Keys that read
        // the same, such as 1 and "1", are both written.
        foreach (DictionaryEntry entry in dict)
            yield return new(Convert.ToString(entry.Key, CultureInfo.InvariantCulture) ?? "", entry.Value);
    }

    private static void WriteObject(StringBuilder b, IEnumerable<KeyValuePair<string, object?>> items, string? indent, int depth)
    {
        bool first = true;
        b.Append('{');
        foreach (var (key, item) in items)
        {
            // The comma goes before the line break, so with indent 2 an object reads {\n  "a":
            // 1,\n  "b": 2\n}.
            if (!first) b.Append(',');
            first = false;
            NewLine(b, indent, depth + 1);
            Quote(b, key);
            b.Append(indent is null ? ":" : ": ");
            Write(b, item, indent, depth + 1);
        }
        // The closing brace gets its own line only when an item was written, so an empty object
        // stays {}.
        if (!first) NewLine(b, indent, depth);
        b.Append('}');
    }

    private static void WriteList(StringBuilder b, IEnumerable list, string? indent, int depth)
    {
        bool first = true;
        b.Append('[');
        foreach (object? item in list)
        {
            if (!first) b.Append(',');
            first = false;
            NewLine(b, indent, depth + 1);
            Write(b, item, indent, depth + 1);
        }
        if (!first) NewLine(b, indent, depth);
        b.Append(']');
    }

    private static void NewLine(StringBuilder b, string? indent, int depth)
    {
        // Null means Compact, with no line breaks at all. An indent of 0 still breaks lines, as
        // Python does.
        if (indent is null) return;
        b.Append('\n');
        for (int i = 0; i < depth; i++) b.Append(indent);
    }

    /// <summary>Python's escaping with ensure_ascii=False: quote, backslash and control
    /// characters only; \x7f and everything above pass as they are.</summary>
    private static void Quote(StringBuilder b, string s)
    {
        b.Append('"');
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': b.Append("\\\""); break;
                case '\\': b.Append("\\\\"); break;
                case '\n': b.Append("\\n"); break;
                case '\r': b.Append("\\r"); break;
                case '\t': b.Append("\\t"); break;
                case '\b': b.Append("\\b"); break;
                case '\f': b.Append("\\f"); break;
                default:
                    if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else b.Append(c);
                    break;
            }
        }
        b.Append('"');
    }
}
