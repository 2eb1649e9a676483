using D2.Data.Gfx;

namespace D2.Data.Import;

/// <summary>Image encoding and decoding.</summary>
public interface IImageEncoder
{
    /// <summary>
    /// Lossless, so decoding the result gives back the same pixels.
    /// </summary>
    byte[] EncodeWebpLossless(RgbaImage image);
    RgbaImage DecodeWebp(byte[] data);
}
