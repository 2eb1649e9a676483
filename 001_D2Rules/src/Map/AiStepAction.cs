using System.Collections.Immutable;

namespace D2.Rules.Map;

/// <summary>One step of the computer's turn, as data: its category and what it acts on.</summary>
public sealed record AiStepAction(AiStepType Type, string Id, string Target = "");

/// <summary>One of the Delphi's cast evaluations, as data: its identifier and the work it does.</summary>
public sealed record AiEvaluation(string EvalId, Func<IReadOnlyList<AiStepAction>> Evaluate);

/// <summary>What a turn's evaluations are still allowed to spend, by category.</summary>
/// <remarks>
/// Delphi's "Cost >= minVal then continue" and StartBank/StartIncome/StartSpellBank: evaluations of a
/// category share what the turn has left, a reserved category may spend from the unspent spell income
/// too, and a category not yet reached keeps its start as that left behind.
/// </remarks>
public sealed record AiBudget(IReadOnlyDictionary<AiStepType, Bank> ByType, Bank TurnStart)
{
    /// <summary>What has not been spent this turn, as accounted for so far: the gold banked and income earned.</summary>
    public Bank SpellStart { get; init; } = Bank.Zero;

    /// <summary>Categories allowed to spend out of every reserve, the spell income one.</summary>
    public IReadOnlySet<AiStepType> Reserved { get; init; } = new HashSet<AiStepType>();

    /// <summary>Whether this category may start an evaluation, with what is left.</summary>
    public bool Allows(AiStepType type, Bank cost) => !Economy.NotEnough(ByType[type], cost);

    /// <summary>Replaces this category's share; the others stay untouched.</summary>
    public AiBudget With(AiStepType type, Bank value) => this with
    {
        ByType = ByType.Where(p => p.Key != type).Append(new KeyValuePair<AiStepType, Bank>(type, value)).ToDictionary(),
    };

    /// <summary>What a category starts with: its base percentage of this turn's gold and income, more on the first day.</summary>
    /// <remarks>On the first day each idle turn since the last spend adds a fifth to what is spent; a reserved
    /// category starts from the whole banked amount, the spell income too. A category not in the table keeps
    /// the label's share - banked gold alone, or it held back what was not worth holding back.</remarks>
    public static Bank StartOf(
        AiStepType type, int day, int lastSpend, Bank bank, Bank spellBank, AiBudgetRules rules, bool reserve = false)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // A reserved category takes the whole bank plus the spell bank, unscaled; a category outside
        // the base table takes the whole bank, unscaled.
        if (reserve || !rules.Base.TryGetValue(type, out var percent))
        {
            return reserve ? bank + spellBank : bank;
        }

        // Only a first day with no spend yet reads the first-day table. Otherwise the base grows
        // by PerIdleDay for each day since the last spend, capped at 100: base 30, PerIdleDay 5,
        // day 4 and last spend on day 1 give 45%.
        var share = day == 1 && lastSpend == 0 && rules.FirstDay.TryGetValue(type, out var first)
            ? first : Math.Min(percent + (rules.PerIdleDay * (day - lastSpend)), 100);
        // Each resource is multiplied before it is divided and truncated on its own: 45% of 999
        // gold is 449. From here reserve and spellBank play no part.
        return new Bank(
            bank.Gold * share / 100,
            bank.Infernal * share / 100,
            bank.Life * share / 100,
            bank.Death * share / 100,
            bank.Runic * share / 100,
            bank.Grove * share / 100);
    }

    /// <summary>An evaluation finished: what it spent is taken off this category, in full.</summary>
    public AiBudget Spend(AiStepType type, Bank bankNow)
    {
        // A reserved category counts its spending against the turn start plus the unspent spell
        // income, so income it uses comes off its share too.
        var covered = Reserved.Contains(type) ? Economy.Clamp(TurnStart + SpellStart) : TurnStart;
        var spent = Economy.Clamp(covered - bankNow);
        // TurnStart moves to the current bank, so the next evaluation is charged only for what it
        // spends itself. A category missing from ByType throws KeyNotFoundException.
        return With(type, Economy.Clamp(ByType[type] - spent)) with { TurnStart = bankNow };
    }
}
