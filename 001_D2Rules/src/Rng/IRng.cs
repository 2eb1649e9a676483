namespace D2.Rules.Rng;

/// <summary>Источник псевдослучайных чисел для правил.</summary>
public interface IRng
{
    /// <summary>Случайное число в диапазоне [0; <paramref name="maxValue"/>).</summary>
    int Next(int maxValue);
}
