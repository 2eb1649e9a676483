namespace D2.Rules.Rng;

/// <summary>
/// Генератор <c>rand()</c> из C-библиотеки игры: линейный конгруэнтный,
/// <c>k = k*214013 + 2531011</c>, результат <c>(k >> 16) &amp; 0x7FFF</c> — старшие 15 бит.
/// Состояние — одно 32-битное слово.
/// </summary>
public sealed class CrtRand
{
    private const uint Multiplier = 214013;
    private const uint Increment = 2531011;
    private const int Mask = 0x7FFF;

    public CrtRand(uint state) => State = state;

    public uint State { get; private set; }

    public void Reset(uint state) => State = state;

    public int Next()
    {
        // Arithmetic wraps modulo 2^32 by design; unchecked keeps it from throwing in a checked
        // build.
        State = unchecked(State * Multiplier + Increment);
        return (int)((State >> 16) & Mask);
    }

    /// <summary>
    /// Состояния (без старшего бита) после второго <c>Next()</c>, согласные с парой выходов
    /// <paramref name="first"/>, <paramref name="second"/>: перебираются младшие 16 бит состояния
    /// <c>(first &lt;&lt; 16) | t</c>, <c>t ∈ 0..0xFFFF</c>.
    /// </summary>
    public static IReadOnlyList<uint> FitAfterTwo(int first, int second)
    {
        if ((first & ~Mask) != 0 || (second & ~Mask) != 0)
            throw new ArgumentOutOfRangeException(nameof(first), "выход rand() — 15 бит");

        var fits = new List<uint>();
        for (uint step = 0; step <= 0xFFFF; step++)
        {
            // first ≤ 0x7FFF, so first << 16 cannot overflow and fills bits 16..30 exactly as
            // Next() reported them.
            var state = unchecked((uint)(first << 16) | step);
            var rng = new CrtRand(state);
            if (rng.Next() == second)
                fits.Add(rng.State & int.MaxValue);
        }

        return fits;
    }
}
