// Stand-in for the Kaitai Struct runtime, written from its callers (the generated code in 002_D2Data/src/Kaitai
// and Play/CampaignStore.cs, which catches ValidationFailedError).
namespace Kaitai;

/// <summary>Any error found while parsing a structure.</summary>
public class KaitaiStructError : Exception
{
    public KaitaiStructError(string message, string srcPath)
        : base(srcPath + ": " + message)
    {
        SrcPath = srcPath;
    }

    public string SrcPath { get; }
}

/// <summary>A field failed a check the format declares.</summary>
public class ValidationFailedError : KaitaiStructError
{
    public ValidationFailedError(string message, KaitaiStream io, string srcPath)
        : base($"at pos {io.Pos}: validation failed: {message}", srcPath)
    {
    }
}

/// <summary>A fixed field (magic bytes, separator) did not hold the expected value.</summary>
public class ValidationNotEqualError : ValidationFailedError
{
    public ValidationNotEqualError(byte[] expected, byte[] actual, KaitaiStream io, string srcPath)
        : base($"not equal, expected [{Convert.ToHexString(expected)}], but got [{Convert.ToHexString(actual)}]", io, srcPath)
    {
        Expected = expected;
        Actual = actual;
    }

    public byte[] Expected { get; }
    public byte[] Actual { get; }
}
