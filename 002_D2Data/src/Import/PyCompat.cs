using System.Globalization;
using System.Numerics;
using System.Text;

namespace D2.Data.Import;

/// <summary>
/// Строковые и числовые функции с поведением Python: выход импорта должен совпадать
/// байт в байт с прежним инструментом.
/// </summary>
public static class PyCompat
{
    /// <summary>str.upper: invariant upper case, with ß expanding to SS as Python does.</summary>
    public static string Upper(string s)
    {
        ArgumentNullException.ThrowIfNull(s);
        string upper = s.ToUpperInvariant();
        return upper.Contains('ß', StringComparison.Ordinal) ? upper.Replace("ß", "SS", StringComparison.Ordinal) : upper;
    }

    /// <summary>str.strip(): Unicode white space, plus the separators \x1c..\x1f that Python also
    /// counts as space.</summary>
    public static string Strip(string s)
    {
        ArgumentNullException.ThrowIfNull(s);
        int start = 0, end = s.Length;
        while (start < end && IsSpace(s[start])) start++;
        while (end > start && IsSpace(s[end - 1])) end--;
        return s[start..end];
    }

    /// <summary>str.splitlines(): breaks at \n, \r, \r\n, \v, \f, \x1c..\x1e, \x85, U+2028 and
    /// U+2029; a break at the very end adds no empty line.</summary>
    public static IEnumerable<string> SplitLines(string s)
    {
        ArgumentNullException.ThrowIfNull(s);
        int start = 0;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c is not ('\n' or '\r' or '\v' or '\f' or '\x1c' or '\x1d' or '\x1e' or '\x85' or '\u2028' or '\u2029'))
                continue;
            yield return s[start..i];
            if (c == '\r' && i + 1 < s.Length && s[i + 1] == '\n') i++;
            start = i + 1;
        }
        if (start < s.Length) yield return s[start..];
    }

    /// <summary>
    /// round(x, digits): rounds the exact binary value half to even, as Python does, so
    /// round(2.675, 2) is 2.67 and round(0.125, 2) is 0.12.
    /// </summary>
    public static double Round(double x, int digits)
    {
        if (!double.IsFinite(x) || x == 0) return x;
        long bits = BitConverter.DoubleToInt64Bits(x);
        int exponent = (int)((bits >> 52) & 0x7FF);
        long mantissa = bits & 0xF_FFFF_FFFF_FFFFL;
        if (exponent == 0) exponent = 1;
        else mantissa |= 1L << 52;
        exponent -= 1075;
        // x = mantissa * 2^exponent exactly; scaled = x * 10^digits as the fraction num / den.
        BigInteger num = mantissa, den = BigInteger.One;
        if (exponent > 0) num <<= exponent;
        else den <<= -exponent;
        if (digits >= 0) num *= BigInteger.Pow(10, digits);
        else den *= BigInteger.Pow(10, -digits);
        BigInteger q = BigInteger.DivRem(num, den, out BigInteger r);
        int half = (r * 2).CompareTo(den);
        if (half > 0 || (half == 0 && !q.IsEven)) q++;
        return double.Parse((x < 0 ? "-" : "") + q.ToString(CultureInfo.InvariantCulture) + "E" +
            (-digits).ToString(CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    /// <summary>json ensure_ascii: every non-ASCII UTF-16 unit becomes \uXXXX in lower-case hex,
    /// so a character beyond the BMP becomes its surrogate pair.</summary>
    public static string EnsureAscii(string s)
    {
        ArgumentNullException.ThrowIfNull(s);
        StringBuilder? b = null;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c < 128)
            {
                b?.Append(c);
                continue;
            }
            b ??= new StringBuilder(s.Length + 16).Append(s, 0, i);
            b.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
        }
        return b?.ToString() ?? s;
    }

    private static bool IsSpace(char c) => char.IsWhiteSpace(c) || c is >= '\x1c' and <= '\x1f';
}
