using System.Collections.Generic;
using System.Linq;

namespace D2.Rules.Map;

/// <summary>Квоты земли: столица, города по уровню, радиус жезла и процент захвата.</summary>
public sealed record LandQuotas(
    int Capital,
    IReadOnlyList<int> City,
    int RodRange,
    int CapturePercent)
{
    public static readonly LandQuotas Vanilla = new(10, [15, 15, 20, 20, 25], 2, 100);

    /// <summary>
    /// Sizes below 1 use the first entry and sizes above the count use the last. With Vanilla, size
    /// 3 gives 20.
    /// </summary>
    public int Village(int size) => City[Math.Clamp(size, 1, City.Count) - 1];

    /// <summary>
    /// Integer division truncates, so 50 percent of 15 gives 7.
    /// </summary>
    public int Acquisition(int quota) => CapturePercent * quota / 100;
}
