using D2.Rules.Rng;

namespace D2.Data.Play;

/// <summary>
/// Counts the calls that consume the generator; calls asked for nothing (<c>Next(0)</c>) are
/// passed on but not counted.
/// </summary>
public sealed class CountingRng(IRng inner) : IRng
{
    public int Calls { get; private set; }

    public int Next(int maxValue)
    {
        if (maxValue != 0)
        {
            Calls++;
        }
        // Zero still goes to the inner generator, so its return value is unchanged.
        return inner.Next(maxValue);
    }
}
