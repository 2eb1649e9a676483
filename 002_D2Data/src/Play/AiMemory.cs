using System.Globalization;
using D2.Rules.Map;

namespace D2.Data.Play;

// Carried turn-end AI memory: last-spend values per step type and memo values
// per (context, step type). Keys are serialized as strings: a step type is
// written as its integer, and memo keys as "<int type>|<context>". Values are
// plain integers.
public sealed record AiMemory(
    IReadOnlyDictionary<string, int> LastSpend,
    IReadOnlyDictionary<string, int> Memo)
{
    public static readonly AiMemory Empty =
        new(new Dictionary<string, int>(), new Dictionary<string, int>());

    /// <summary>
    /// A step type with no stored spend reads as 0.
    /// </summary>
    public int LastSpendOf(AiStepType type) =>
        LastSpend.GetValueOrDefault(((int)type).ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Splits at the first '|'. The integer type never contains one, so a context holding '|' still
    /// round-trips: "3|a|b" gives ("a|b", 3). A key without '|' throws.
    /// </summary>
    public IReadOnlyDictionary<(string Context, AiStepType Type), int> MemoKeys() =>
        Memo.ToDictionary(
            p => (p.Key[(p.Key.IndexOf('|') + 1)..],
                (AiStepType)int.Parse(p.Key[..p.Key.IndexOf('|')], CultureInfo.InvariantCulture)),
            p => p.Value);

    public static AiMemory From(
        IReadOnlyDictionary<AiStepType, int> lastSpend,
        IReadOnlyDictionary<(string Context, AiStepType Type), int> memo) =>
        new(lastSpend.ToDictionary(
                p => ((int)p.Key).ToString(CultureInfo.InvariantCulture), p => p.Value),
            memo.ToDictionary(
                p => $"{(int)p.Key.Type}|{p.Key.Context}", p => p.Value));
}
