using D2.Data.Corpus;

namespace D2.Data.Battle;

/// <summary>
/// Один ход повтора: юнит, промах, цель, урон и HP юнитов после хода.
/// </summary>
public sealed record ReplayTurn(
    string Unit,
    bool Miss,
    string? Target,
    int Damage,
    IReadOnlyDictionary<string, int> HpAfter);

/// <summary>
/// Ходы боя для повтора, собранные из событий корпуса.
/// </summary>
public static class ReplayTurns
{
    /// <summary>
    /// Ход попадает в список по событию <c>turn_after</c>, если перед ним был промах/попадание.
    /// </summary>
    public static IReadOnlyList<ReplayTurn> Of(Corpus.Battle battle)
    {
        List<ReplayTurn> turns = [];

        // Only the latest miss and damage are kept, so a repeat before turn_after replaces the
        // earlier one.
        MissEvent? pendingMiss = null;
        DamageEvent? pendingDamage = null;

        foreach (CorpusEvent e in battle.Events)
        {
            switch (e)
            {
                case MissEvent miss:
                    pendingMiss = miss;
                    break;

                case DamageEvent damage:
                    pendingDamage = damage;
                    break;

                // Turn events without After match no case and change nothing.
                case TurnEvent { After: true } turn:
                    if (pendingMiss is not null)
                        turns.Add(new ReplayTurn(turn.Unit, pendingMiss.Miss, pendingDamage?.Target, (int)(pendingDamage?.Damage ?? 0), HpOf(turn)));

                    // Без `MissEvent` хода в повторе нет; накопленное сбрасывается.
                    pendingMiss = null;
                    pendingDamage = null;
                    break;
            }
        }

        // Events after the last turn_after are dropped.
        return turns;
    }

    private static Dictionary<string, int> HpOf(TurnEvent t)
    {
        Dictionary<string, int> map = new(StringComparer.OrdinalIgnoreCase);

        // Ids compare case-insensitively, so ids differing only in case count as duplicates.
        foreach (UnitState u in t.Units)
            if (!map.TryAdd(u.Id, (int)u.Hp))
                throw new InvalidDataException($"дубль id юнита {u.Id} в turn_after seq {t.Seq}");

        return map;
    }
}
