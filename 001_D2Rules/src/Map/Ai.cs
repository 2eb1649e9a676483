/*
 * Runs one day of strategic AI as repeated passes. Each pass asks the caller for evaluations of
 * every step type in ListOrder, drops memo-blocked ones, and gathers their actions. Only the first
 * action is then executed. On success the memo is stamped with the day and the budget is reduced,
 * so the next pass sees both changes. The turn ends when a pass finds nothing, or throws after
 * maxPasses.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace D2.Rules.Map;

/// <summary>
/// Per-type values for a normal day and for the first day, plus a per-idle-day value. Vanilla has
/// no Base entry for HealRevive, SpellResearch or Diplomacy.
/// </summary>
public sealed record AiBudgetRules(
    IReadOnlyDictionary<AiStepType, int> Base,
    IReadOnlyDictionary<AiStepType, int> FirstDay,
    int PerIdleDay = 5)
{
    public static readonly AiBudgetRules Vanilla = new(
        Base: new Dictionary<AiStepType, int>
        {
            [AiStepType.HireLeader] = 15,
            [AiStepType.UpgradeLeader] = 0,
            [AiStepType.HireUnit] = 75,
            [AiStepType.GrowCities] = 30,
            [AiStepType.Capital] = 50,
        },
        FirstDay: new Dictionary<AiStepType, int>
        {
            [AiStepType.HireUnit] = 100,
            [AiStepType.HireLeader] = 95,
            [AiStepType.Capital] = 95,
        },
        PerIdleDay: 5);
}

/// <summary>
/// One attempted step: the pass it ran in, the action, and what execute returned. Failed attempts
/// are recorded too.
/// </summary>
public sealed record AiExecuted(int Pass, AiStepAction Action, bool Ok);

public sealed record AiTurnResult(
    IReadOnlyList<AiExecuted> Steps,
    AiBudget Budget,
    IReadOnlyDictionary<(string EvalId, AiStepType Type), int> Memo);

public static class AiStrategic
{
    /// <summary>
    /// Pass queries step types in this order, and RunTurn executes only the first action found, so
    /// earlier types win each pass.
    /// </summary>
    public static readonly IReadOnlyList<AiStepType> ListOrder = new[]
    {
        AiStepType.HealRevive,
        AiStepType.UpgradeLeader,
        AiStepType.HireUnit,
        AiStepType.HireLeader,
        AiStepType.Capital,
        AiStepType.GrowCities,
        AiStepType.SpellResearch,
        AiStepType.Diplomacy,
    };

    /// <summary>
    /// Position in ListOrder, so HireUnit gives 2. A type not in the list throws.
    /// </summary>
    public static int Rank(AiStepType type)
    {
        for (var i = 0; i < ListOrder.Count; i++)
        {
            if (ListOrder[i] == type)
            {
                return i;
            }
        }

        throw new ArgumentOutOfRangeException(nameof(type), type, "не стратегический список");
    }

    /// <summary>
    /// Only these four types are skipped by the memo, so other types can be found again on the same
    /// day.
    /// </summary>
    public static bool MemoBlocks(AiStepType type)
    {
        return type switch
        {
            AiStepType.HealRevive or AiStepType.HireUnit or AiStepType.GrowCities or AiStepType.Diplomacy => true,
            _ => false,
        };
    }

    public static IReadOnlyList<AiStepAction> Pass(
        int day,
        Func<AiStepType, AiBudget, IEnumerable<AiEvaluation>> lists,
        AiBudget budget,
        IReadOnlyDictionary<(string EvalId, AiStepType Type), int> memo)
    {
        ArgumentNullException.ThrowIfNull(lists);
        ArgumentNullException.ThrowIfNull(memo);

        var found = new List<AiStepAction>();
        foreach (var type in ListOrder)
        {
            foreach (var evaluation in lists(type, budget))
            {
                // An empty EvalId is never skipped. Any other entry of a type that MemoBlocks
                // already stamped with this day or a later one is passed over.
                if (evaluation.EvalId.Length > 0
                    && MemoBlocks(type)
                    && memo.TryGetValue((evaluation.EvalId, type), out var stored)
                    && stored >= day)
                {
                    continue;
                }

                found.AddRange(evaluation.Evaluate());
            }
        }

        return found;
    }

    public static AiTurnResult RunTurn(
        int day,
        Func<AiStepType, AiBudget, IEnumerable<AiEvaluation>> lists,
        Func<AiStepAction, bool> execute,
        Func<Bank> bank,
        AiBudget budget,
        IReadOnlyDictionary<(string EvalId, AiStepType Type), int> memo,
        int maxPasses = 1000)
    {
        ArgumentNullException.ThrowIfNull(execute);
        ArgumentNullException.ThrowIfNull(bank);
        ArgumentNullException.ThrowIfNull(budget);
        ArgumentNullException.ThrowIfNull(memo);

        // Works on a copy, so the caller's dictionary is not written to. The copy is returned in
        // the result.
        var memoBuilder = memo.ToDictionary(pair => pair.Key, pair => pair.Value);
        var steps = new List<AiExecuted>();

        for (var pass = 1; pass <= maxPasses; pass++)
        {
            // For example, with ("x", HireUnit) stamped 3 on day 3, that evaluation is skipped and
            // the pass yields the next action instead.
            var actions = Pass(day, lists, budget, memoBuilder);
            if (actions.Count == 0)
            {
                return new AiTurnResult(steps, budget, memoBuilder);
            }

            // The remaining actions are discarded and found again by later passes after the memo
            // and budget change.
            var action = actions[0];
            var ok = execute(action);
            steps.Add(new AiExecuted(pass, action, ok));
            if (!ok)
            {
                // A failed action leaves memo and budget untouched, so a later pass can pick it
                // again, using up passes.
                continue;
            }

            memoBuilder[(action.Id, action.Type)] = day;
            // bank is called only after a successful execute, so Spend receives the bank as it
            // stands after the action.
            budget = budget.Spend(action.Type, bank());
        }

        throw new InvalidOperationException($"стратегия дня {day} не закончилась за {maxPasses} проходов (неудачное исполнение повторяется)");
    }

    public static IEnumerable<AiEvaluation> DiplomacyEvaluations(
        IEnumerable<string> targets,
        Func<string, AiDiploDecision> decide)
    {
        ArgumentNullException.ThrowIfNull(targets);
        ArgumentNullException.ThrowIfNull(decide);

        // Targets are sorted ordinally for a stable order. decide runs only when Pass calls
        // Evaluate, which happens once per pass for each target that is not blocked.
        return targets
            .Order(StringComparer.Ordinal)
            .Select(target => new AiEvaluation(
                target,
                () =>
                {
                    var action = decide(target).Action;
                    if (action == AiDiploAction.None)
                    {
                        return Array.Empty<AiStepAction>();
                    }

                    return new[] { new AiStepAction(AiStepType.Diplomacy, target, action.ToString()) };
                }));
    }
}
