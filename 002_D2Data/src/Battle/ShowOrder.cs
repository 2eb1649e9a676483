using D2.Rules.Battle;

namespace D2.Data.Battle;

/// Display-side adjustments to the turn ledger: missing ally actions,
/// unrecorded actions, and summon entries retargeted at their summoner.
public static class ShowOrder
{
    /// Returns the ledger with each ally note that has no matching entry
    /// inserted after the unit's last entry with an attack value not above the
    /// note's, else before the unit's first entry, else at the end.
    public static List<TurnRecord> WithAllies(
        IReadOnlyList<TurnRecord> records, IEnumerable<AllyNote> notes, Func<string, int> hpOf)
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(notes);
        ArgumentNullException.ThrowIfNull(hpOf);
        // Working on a copy leaves the caller's list untouched, and each inserted entry counts as
        // a match for later notes, so repeated notes go in once.
        var shown = records.ToList();
        foreach (var note in notes)
        {
            if (shown.Any(r => Same(r.Unit, note.Unit) && Same(r.Target, note.Target)
                && r.Attack == note.Attack))
                continue;
            // Example: with entries for the unit at attacks 1, 3 and 5, a note with attack 4 goes
            // right after the entry with 3.
            var last = shown.FindLastIndex(r => Same(r.Unit, note.Unit) && r.Attack <= note.Attack);
            int slot = last >= 0
                ? last + 1
                : shown.FindIndex(r => Same(r.Unit, note.Unit)) is var first and >= 0
                    ? first
                    : shown.Count;
            shown.Insert(slot, new TurnRecord(
                note.Round, note.Unit, note.Target, false, 0, hpOf(note.Target), note.Attack, 0));
        }
        return shown;
    }

    /// Turns the unrecorded actions with an attack value of 1 into ledger
    /// entries; only the first action per unit and target is kept.
    public static List<TurnRecord> Unrecorded(IEnumerable<ActionNote> actions, Func<string, int> hpOf)
    {
        ArgumentNullException.ThrowIfNull(actions);
        ArgumentNullException.ThrowIfNull(hpOf);
        var joined = new List<TurnRecord>();
        foreach (var action in actions)
        {
            // Units and targets compare case-insensitively, so entries differing only in case
            // count as the same pair.
            if (action.Attack != 1 || joined.Any(r =>
                Same(r.Unit, action.Unit) && Same(r.Target, action.Target)))
                continue;
            joined.Add(new TurnRecord(action.Round, action.Unit, action.Target,
                false, 0, hpOf(action.Target), action.Attack, 0));
        }
        return joined;
    }

    /// Retargets entries where a unit targets itself and a summoned unit was
    /// added by it: the target becomes the summoned unit, with its hit points.
    public static List<TurnRecord> SummonTargets(
        IReadOnlyList<TurnRecord> shown, IEnumerable<BattleUnit> added)
    {
        ArgumentNullException.ThrowIfNull(shown);
        ArgumentNullException.ThrowIfNull(added);
        // Summons without a summoner id are excluded, so they never match an entry.
        var summons = added.Where(u => u.Summoned && u.SummonerId is not null).ToList();
        var retargeted = new List<TurnRecord>(shown.Count);
        foreach (var r in shown)
        {
            // Only self-targeted entries change, and each takes the first summoned unit naming
            // that unit as summoner.
            var summoner = Same(r.Unit, r.Target)
                ? summons.FirstOrDefault(u => Same(u.SummonerId, r.Unit))
                : null;
            retargeted.Add(summoner is null
                ? r
                : r with { Target = summoner.Id, TargetHpAfter = summoner.Hp });
        }
        return retargeted;
    }

    /// <summary>
    /// Ordinal and case-insensitive; two nulls compare equal.
    /// </summary>
    private static bool Same(string? a, string? b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}

public sealed record StrikeNote(string Target, string Markup);
