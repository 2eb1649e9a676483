using System.Numerics;
using System.Runtime.CompilerServices;
using D2.Rules.Rng;

namespace D2.Data.Corpus;

/// Воспроизведение записанных бросков журнала: каждый следующий записанный бросок подставляется вместо
/// обращения к генератору. Кончились — остаток добирает запасной генератор, и счёт <see cref="Extra"/>
/// это помечает: значит замена была неточна.
public sealed class JournalRolls : IRng
{
    /// Места бросков атакующего заклинания ИИ.
    public static readonly IReadOnlyCollection<string> AttackSpellSites =
        ["attack_spell_kind", "attack_spell_pick"];

    /// Место броска товара торговца.
    public static readonly IReadOnlyCollection<string> MerchantSites = ["merchant_item"];

    /// Место броска перетасовки списка.
    public static readonly IReadOnlyCollection<string> ShuffleSites = ["shuffle_list"];

    private readonly IReadOnlyList<AiRngEvent> _rolls;
    private readonly IRng? _fallback;

    public JournalRolls(IReadOnlyList<AiRngEvent> rolls, IRng? fallback = null)
    {
        _rolls = rolls;
        _fallback = fallback;
    }

    public IReadOnlyList<AiRngEvent> Rolls => _rolls;
    /// Сколько записанных бросков выдано.
    public int Used { get; private set; }
    /// Сколько бросков выдано сверх записи.
    public int Extra { get; private set; }
    /// Сколько записанных бросков не понадобилось.
    public int Unused => _rolls.Count - Used;
    /// Где граница записанного броска не совпала с запрошенной.
    public IReadOnlyList<(long Recorded, int Wanted)> BoundsDiffer => _bounds;
    /// <summary>
    /// Counts recorded rolls outside [0, maxValue) that had to be replaced.
    /// </summary>
    public int OutOfBound { get; private set; }
    /// <summary>
    /// Every nonzero bound asked for, including those served past the record.
    /// </summary>
    public IReadOnlyList<int> PortBounds => _portBounds;

    /// Замена точна: ни лишних, ни оставшихся бросков, ни выходов за границу, ни расхождений границ.
    public bool Exact => Extra == 0 && Unused == 0 && OutOfBound == 0 && _bounds.Count == 0;

    public int Next(int maxValue)
    {
        // A zero bound consumes no roll and is not logged in PortBounds.
        if (maxValue == 0)
            return 0;

        _portBounds.Add(maxValue);
        if (Used >= _rolls.Count)
        {
            // Записанные кончились — остаток добирает запасной генератор, а без него это ошибка.
            Extra++;
            return (_fallback ?? throw new InvalidOperationException($"бросков журнала {_rolls.Count}, порт просит ещё (граница {maxValue})")).Next(maxValue);
        }

        // The roll is consumed even when its recorded bound differs. The mismatch is only noted.
        var roll = _rolls[Used++];
        if (roll.Max != maxValue)
            _bounds.Add((roll.Max, maxValue));
        if (roll.R >= 0 && roll.R < maxValue)
            return (int)roll.R;

        OutOfBound++;
        // Without a fallback the value is wrapped into range, so R = 7 with maxValue 5 gives 2.
        return _fallback?.Next(maxValue) ?? (int)(Math.Abs(roll.R) % maxValue);
    }

    /// Броски журнала, записанные строго между двумя событиями по <c>seq</c>, с местом из <c>sites</c> и, если
    /// задан <c>origin</c>, с точно таким происхождением — в порядке <c>seq</c>.
    public static IReadOnlyList<AiRngEvent> Between(IEnumerable<AiRngEvent> all, long afterSeq, long beforeSeq,
        IReadOnlyCollection<string> sites, string? origin = null)
        => [.. all
            .Where(r => r.Seq > afterSeq && r.Seq < beforeSeq && sites.Contains(r.Site)
                && (origin is null || string.Equals(r.Origin, origin, StringComparison.Ordinal)))
            .OrderBy(r => r.Seq)];

    private readonly List<(long Recorded, int Wanted)> _bounds = [];
    private readonly List<int> _portBounds = [];
}
