using System.Diagnostics.CodeAnalysis;

namespace D2.Data.Ui;

/// <summary>
/// An RGB colour as INI noun syntax writes it: <c>R;G;B</c>, each a 0–255 integer, written
/// with three-digit zero padding. A number that overflows a byte is kept by the caller as it
/// stood (see <see cref="UiTextStyle.Unknown" />), since no byte value can name it.
/// </summary>
public readonly record struct UiColor(byte R, byte G, byte B) : IEquatable<UiColor>
{
    /// <summary>The red component.</summary>
    public byte R { get; init; } = R;

    /// <summary>The green component.</summary>
    public byte G { get; init; } = G;

    /// <summary>The blue component.</summary>
    public byte B { get; init; } = B;

    /// <summary>The INI spelling: <c>R;G;B</c>, three digits each.</summary>
    public override string ToString() => $"{R:000};{G:000};{B:000}";

    /// <summary>Unpacks <see cref="R" />, <see cref="G" />, <see cref="B" />.</summary>
    public void Deconstruct(out byte R, out byte G, out byte B)
    {
        // The out parameters share the property names, so the properties have to be reached
        // through this; without it each line would assign a parameter to itself.
        R = this.R;
        G = this.G;
        B = this.B;
    }
}
