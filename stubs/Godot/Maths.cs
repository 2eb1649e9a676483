// Stand-in for the Godot engine's C# API (GodotSharp 4.5), written from the calls 003_D2Godot makes:
// vectors, rectangles, 2D transforms, colours and Mathf, with the engine's own arithmetic.
using System.Globalization;

namespace Godot;

public struct Vector2 : IEquatable<Vector2>
{
    public float X;
    public float Y;

    public Vector2(float x, float y) { X = x; Y = y; }

    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);

    public readonly Vector2 Floor() => new(MathF.Floor(X), MathF.Floor(Y));
    public readonly Vector2 Clamp(Vector2 min, Vector2 max) => new(Math.Clamp(X, min.X, max.X), Math.Clamp(Y, min.Y, max.Y));

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator -(Vector2 a) => new(-a.X, -a.Y);
    public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
    public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);
    public static Vector2 operator *(float s, Vector2 a) => new(a.X * s, a.Y * s);
    public static Vector2 operator /(Vector2 a, float s) => new(a.X / s, a.Y / s);
    public static Vector2 operator /(Vector2 a, Vector2 b) => new(a.X / b.X, a.Y / b.Y);
    public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
    public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);

    public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object? obj) => obj is Vector2 v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X}, {Y})");
}

public struct Vector2I : IEquatable<Vector2I>
{
    public int X;
    public int Y;

    public Vector2I(int x, int y) { X = x; Y = y; }

    public static Vector2I Zero => new(0, 0);

    public static Vector2I operator +(Vector2I a, Vector2I b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2I operator -(Vector2I a, Vector2I b) => new(a.X - b.X, a.Y - b.Y);
    public static bool operator ==(Vector2I a, Vector2I b) => a.Equals(b);
    public static bool operator !=(Vector2I a, Vector2I b) => !a.Equals(b);
    public static implicit operator Vector2(Vector2I value) => new(value.X, value.Y);
    public static explicit operator Vector2I(Vector2 value) => new((int)value.X, (int)value.Y);

    public readonly bool Equals(Vector2I other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object? obj) => obj is Vector2I v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
}

public struct Rect2 : IEquatable<Rect2>
{
    public Vector2 Position { get; set; }
    public Vector2 Size { get; set; }

    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
    public Rect2(Vector2 position, float width, float height) : this(position, new Vector2(width, height)) { }
    public Rect2(float x, float y, float width, float height) : this(new Vector2(x, y), new Vector2(width, height)) { }

    public Vector2 End
    {
        readonly get => Position + Size;
        set => Size = value - Position;
    }

    public static bool operator ==(Rect2 a, Rect2 b) => a.Equals(b);
    public static bool operator !=(Rect2 a, Rect2 b) => !a.Equals(b);
    public readonly bool Equals(Rect2 other) => Position == other.Position && Size == other.Size;
    public override readonly bool Equals(object? obj) => obj is Rect2 r && Equals(r);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}

public struct Rect2I : IEquatable<Rect2I>
{
    public Vector2I Position { get; set; }
    public Vector2I Size { get; set; }

    public Rect2I(Vector2I position, Vector2I size) { Position = position; Size = size; }
    public Rect2I(int x, int y, int width, int height) : this(new Vector2I(x, y), new Vector2I(width, height)) { }

    public Vector2I End
    {
        readonly get => Position + Size;
        set => Size = value - Position;
    }

    public readonly bool HasPoint(Vector2I point)
        => point.X >= Position.X && point.Y >= Position.Y && point.X < Position.X + Size.X && point.Y < Position.Y + Size.Y;

    public static bool operator ==(Rect2I a, Rect2I b) => a.Equals(b);
    public static bool operator !=(Rect2I a, Rect2I b) => !a.Equals(b);
    public readonly bool Equals(Rect2I other) => Position == other.Position && Size == other.Size;
    public override readonly bool Equals(object? obj) => obj is Rect2I r && Equals(r);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}

/// <summary>2D affine transform: columns X and Y (basis) and Origin, as in the engine.</summary>
public struct Transform2D : IEquatable<Transform2D>
{
    public Vector2 X;
    public Vector2 Y;
    public Vector2 Origin;

    public Transform2D(Vector2 x, Vector2 y, Vector2 origin) { X = x; Y = y; Origin = origin; }

    public Transform2D(float rotation, Vector2 scale, float skew, Vector2 origin)
    {
        X = new Vector2(MathF.Cos(rotation) * scale.X, MathF.Sin(rotation) * scale.X);
        Y = new Vector2(-MathF.Sin(rotation + skew) * scale.Y, MathF.Cos(rotation + skew) * scale.Y);
        Origin = origin;
    }

    internal static Transform2D Identity => new(new Vector2(1, 0), new Vector2(0, 1), Vector2.Zero);

    public readonly Transform2D AffineInverse()
    {
        float det = X.X * Y.Y - X.Y * Y.X;
        if (det == 0) throw new InvalidOperationException("Matrix determinant is zero and cannot be inverted.");
        float idet = 1f / det;
        var inv = new Transform2D(new Vector2(Y.Y * idet, -X.Y * idet), new Vector2(-Y.X * idet, X.X * idet), Vector2.Zero);
        inv.Origin = inv.BasisXform(-Origin);
        return inv;
    }

    private readonly Vector2 BasisXform(Vector2 v) => new(X.X * v.X + Y.X * v.Y, X.Y * v.X + Y.Y * v.Y);

    public static Vector2 operator *(Transform2D t, Vector2 v) => t.BasisXform(v) + t.Origin;

    public static Transform2D operator *(Transform2D a, Transform2D b)
        => new(a.BasisXform(b.X), a.BasisXform(b.Y), a * b.Origin);

    public static bool operator ==(Transform2D a, Transform2D b) => a.Equals(b);
    public static bool operator !=(Transform2D a, Transform2D b) => !a.Equals(b);
    public readonly bool Equals(Transform2D other) => X == other.X && Y == other.Y && Origin == other.Origin;
    public override readonly bool Equals(object? obj) => obj is Transform2D t && Equals(t);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Origin);
    public override readonly string ToString() => $"[X: {X}, Y: {Y}, O: {Origin}]";
}

public struct Color : IEquatable<Color>
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }

    public static Color Color8(byte r8, byte g8, byte b8, byte a8 = 255) => new(r8 / 255f, g8 / 255f, b8 / 255f, a8 / 255f);

    internal readonly byte R8 => ToByte(R);
    internal readonly byte G8 => ToByte(G);
    internal readonly byte B8 => ToByte(B);
    internal readonly byte A8 => ToByte(A);
    private static byte ToByte(float v) => (byte)Mathf.RoundToInt(Math.Clamp(v * 255f, 0f, 255f));

    /// <summary>Lower-case hex "rrggbb" or "rrggbbaa", as the engine writes it.</summary>
    public readonly string ToHtml(bool includeAlpha = true)
        => includeAlpha ? $"{R8:x2}{G8:x2}{B8:x2}{A8:x2}" : $"{R8:x2}{G8:x2}{B8:x2}";

    public static bool operator ==(Color a, Color b) => a.Equals(b);
    public static bool operator !=(Color a, Color b) => !a.Equals(b);
    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly bool Equals(object? obj) => obj is Color c && Equals(c);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString() => string.Create(CultureInfo.InvariantCulture, $"({R}, {G}, {B}, {A})");
}

public static class Colors
{
    public static Color Black => new(0, 0, 0);
    public static Color White => new(1, 1, 1);
    public static Color IndianRed => new(0.803922f, 0.360784f, 0.360784f);
    public static Color SteelBlue => new(0.27451f, 0.509804f, 0.705882f);
}

public static class Mathf
{
    public static float Abs(float s) => MathF.Abs(s);
    public static float Ceil(float s) => MathF.Ceiling(s);
    public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
    /// <summary>Rounds half to even, as GodotSharp's (int)MathF.Round does.</summary>
    public static int RoundToInt(float s) => (int)MathF.Round(s);
    public static float Min(float a, float b) => a < b ? a : b;
    public static float DbToLinear(float db) => MathF.Exp(db * 0.115129254649702284200899572734218210380055074431438f);
    public static float LinearToDb(float linear) => MathF.Log(linear) * 8.68588963806503655302257837833210164588794011607333f;
}
