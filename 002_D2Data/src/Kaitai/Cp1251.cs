using System.Text;

namespace Kaitai;

/// <summary>
/// Code page 1251, the encoding of every text field in the session file.
/// </summary>
internal static class Cp1251
{
    public static readonly Encoding Encoding;

    static Cp1251()
    {
        // The provider must be registered before GetEncoding(1251), or .NET throws for code page
        // 1251.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Encoding = Encoding.GetEncoding(1251);
    }
}
