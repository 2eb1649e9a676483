// Stand-in for the Kaitai Struct runtime, written from its callers (the generated code in 002_D2Data/src/Kaitai).
namespace Kaitai;

/// <summary>
/// Little-endian reader over a file or a byte array, plus the big-endian bit reader the FOG mask uses.
/// Every byte-wise read drops any bits left over from ReadBitsIntBe.
/// </summary>
public class KaitaiStream : BinaryReader
{
    private ulong _bits;
    private int _bitsLeft;

    public KaitaiStream(string path)
        : base(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
    {
    }

    public KaitaiStream(byte[] data)
        : base(new MemoryStream(data, writable: false))
    {
    }

    public long Pos => BaseStream.Position;

    public void AlignToByte()
    {
        _bits = 0;
        _bitsLeft = 0;
    }

    public byte ReadU1()
    {
        AlignToByte();
        return Exactly(1)[0];
    }

    public ushort ReadU2le()
    {
        AlignToByte();
        var b = Exactly(2);
        return (ushort)(b[0] | b[1] << 8);
    }

    public uint ReadU4le()
    {
        AlignToByte();
        var b = Exactly(4);
        return (uint)(b[0] | b[1] << 8 | b[2] << 16 | b[3] << 24);
    }

    /// <summary>Exactly n bytes, else EndOfStreamException.</summary>
    public byte[] ReadBytes(long n)
    {
        if (n < 0 || n > int.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(n), n, "byte count out of range");
        AlignToByte();
        return Exactly((int)n);
    }

    public byte[] ReadBytes(ulong n)
    {
        if (n > int.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(n), n, "byte count out of range");
        return ReadBytes((long)n);
    }

    /// <summary>n bits (up to 64), most significant bit of each byte first.</summary>
    public ulong ReadBitsIntBe(int n)
    {
        if (n < 0 || n > 64)
            throw new ArgumentOutOfRangeException(nameof(n), n, "bit count out of range");
        ulong result = 0;
        for (var i = 0; i < n; i++)
        {
            if (_bitsLeft == 0)
            {
                _bits = Exactly(1)[0];
                _bitsLeft = 8;
            }
            _bitsLeft--;
            result = result << 1 | (_bits >> _bitsLeft) & 1;
        }
        return result;
    }

    private byte[] Exactly(int n)
    {
        var bytes = base.ReadBytes(n);
        if (bytes.Length != n)
            throw new EndOfStreamException($"requested {n} bytes, {bytes.Length} available at position {BaseStream.Position}");
        return bytes;
    }

    /// <summary>The bytes before the first <paramref name="term"/> (with it, if asked); the whole array if there is none.</summary>
    public static byte[] BytesTerminate(byte[] src, byte term, bool includeTerm)
    {
        var at = Array.IndexOf(src, term);
        if (at < 0)
            return src;
        return src[..(includeTerm ? at + 1 : at)];
    }

    /// <summary>Lexicographic compare of unsigned bytes; 0 when equal.</summary>
    public static int ByteArrayCompare(byte[] a, byte[] b)
    {
        if (ReferenceEquals(a, b))
            return 0;
        var n = Math.Min(a.Length, b.Length);
        for (var i = 0; i < n; i++)
        {
            var d = a[i] - b[i];
            if (d != 0)
                return d;
        }
        return a.Length - b.Length;
    }
}
