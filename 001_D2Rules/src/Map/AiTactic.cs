/*
 * Keeps, per (stack, target, x, y), the last recorded turn and status, and ranks the actions a
 * stack may take under its order. AiTacticMemo never changes: With returns a new memo, and a
 * lookup yields the status only for the turn it was recorded on. Callers build a scored list with
 * Insert, which drops failed actions and boosts ones that made progress yesterday, then call Top
 * or Pick to rescore only the best entries. Records and From round-trip the memo through saves.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using D2.Rules.Battle;

namespace D2.Rules.Map;

/// <summary>
/// AiTacticMemo の記録 1 件。(stack, target, x, y) に対する最後のターンと Status。
/// </summary>
public sealed record AiTacticRecord(string Stack, string Target, int X, int Y, int Turn, int Status);

/// <summary>
/// (stack, target, x, y) ごとに最後に記録したターンと Status を保持する不変の記憶。
/// </summary>
public sealed class AiTacticMemo
{
    /// <summary>
    /// Key upper-cases stack and target ids, so lookups ignore their case; a later With on the same
    /// key overwrites the earlier turn and status.
    /// </summary>
    private readonly ImmutableDictionary<(string Stack, string Target, int X, int Y), (int Turn, int Status)> _last;

    private AiTacticMemo(ImmutableDictionary<(string, string, int, int), (int, int)> last) => _last = last;

    /// <summary>(stack, target, x, y) の Status。未記録、または記録のターンが turn でなければ 0。</summary>
    public int Status(string stack, string target, int x, int y, int turn)
    {
        // A record from another turn counts as absent: (turn 3, status 5) queried for turn 4
        // yields 0.
        return _last.TryGetValue((Key(stack), Key(target), x, y), out var e)
            && e.Turn == turn ? e.Status : 0;
    }

    /// <summary>(stack, target, x, y, turn, status) 1件を記憶した新しい memo。</summary>
    public AiTacticMemo With(string stack, string target, int x, int y, int turn, int status)
        => new(_last.SetItem((Key(stack), Key(target), x, y), (turn, status)));

    /// <summary>
    /// 記憶を記録として取り出す。
    /// </summary>
    public IEnumerable<AiTacticRecord> Records =>
        _last.Select(p => new AiTacticRecord(p.Key.Stack, p.Key.Target, p.Key.X, p.Key.Y, p.Value.Turn, p.Value.Status));

    /// <summary>
    /// Seed for From and for callers; since With returns a new memo, this instance is never
    /// altered.
    /// </summary>
    public static readonly AiTacticMemo Empty = new(ImmutableDictionary<(string, string, int, int), (int, int)>.Empty);

    /// <summary>記録から再構成(セーブ読込用)。</summary>
    public static AiTacticMemo From(IEnumerable<AiTacticRecord> records)
        => (records ?? throw new ArgumentNullException(nameof(records)))
            .Aggregate(Empty, (AiTacticMemo m, AiTacticRecord r) => m.With(r.Stack, r.Target, r.X, r.Y, r.Turn, r.Status));

    private static string Key(string id) => id.ToUpperInvariant();
}

/// <summary>
/// 部隊の指示(StackOrder)に沿う行動だけを残すゲートと、行動の得点付け・上位選択。
/// </summary>
public static class AiTactic
{
    public const int TopCount = 4;
    /// <summary>
    /// Sentinel meaning "no score"; Insert and Top test it by exact equality.
    /// </summary>
    public const double NoScore = -2000666.666;

    public const int StatusStuck = 1;
    public const int StatusFailed = 3;
    public const int StatusHalf = 4;
    public const int StatusProgress = 5;
    public const double ProgressFactor = 1.25;

    public const int DefendCityReach = 7;

    /// <summary>
    /// 指示 order の下で行動 type が許されるか。
    /// targetIsOrderTarget = 行動の対象が指示の対象か、
    /// orderPointDistance = 指示地点までの距離、defendRadius = 防衛半径。
    /// </summary>
    public static bool Admits(StackOrder order, AiActionType type, bool targetIsOrderTarget = false,
        int orderPointDistance = 0, int defendRadius = 0)
    {
        // Normal, Roam, Bezerk and Steal test the raw numeric value of the action type, so these
        // ranges depend on the enum numbering; for example, Normal rejects 1, 19–23 and 25–29.
        var t = (int)type;
        return order switch
        {
            StackOrder.Normal => t is not (1 or (>= 19 and <= 23) or (>= 25 and <= 29)),
            StackOrder.Guard => type == AiActionType.Guard,
            StackOrder.AttackStack => type == AiActionType.AttackParty && targetIsOrderTarget,
            StackOrder.DefendStack => type == AiActionType.DefendParty,
            StackOrder.SecureCity => type == AiActionType.SecureCity && targetIsOrderTarget,
            StackOrder.Roam => t >= 28 && t <= 31,
            StackOrder.MoveToLocation => type == AiActionType.MoveToLocation && targetIsOrderTarget,
            StackOrder.DefendLocation => type == AiActionType.DefendLocation && orderPointDistance <= defendRadius,
            StackOrder.Bezerk => t is 25 or 26,
            StackOrder.Assist => type is AiActionType.AssistMove or AiActionType.GiveItems && targetIsOrderTarget,
            StackOrder.Steal => t is 0 or (>= 33 and <= 35),
            StackOrder.DefendCity =>
                (type == AiActionType.DefendCity && targetIsOrderTarget)
                || (type == AiActionType.AttackStack && orderPointDistance <= DefendCityReach),
            _ => false
        };
    }

    /// <summary>
    /// 行動を得点付きで末尾に加えた新しい一覧を返す。今日の Status が失敗、または得点が NoScore なら
    /// 元の一覧のまま。昨日の Status が進展なら得点を ProgressFactor 倍する。
    /// </summary>
    public static IReadOnlyList<AiScored<T>> Insert<T>(
        IReadOnlyList<AiScored<T>> list, T action, double score, int statusToday, int statusYesterday)
    {
        ArgumentNullException.ThrowIfNull(list);
        // An action whose status today is Failed is dropped, whatever its score.
        if (statusToday == StatusFailed || score == NoScore)
        {
            return list;
        }
        if (statusYesterday == StatusProgress)
        {
            // For example, a score of 80 becomes 100.
            score *= ProgressFactor;
        }
        // Copies into a new list, so the caller's list is unchanged.
        return [.. list, new AiScored<T>(action, score)];
    }

    /// <summary>
    /// score の降順に並べ、rescore で再得点した先頭 TopCount 件(NoScore は除く)を降順で返す。
    /// </summary>
    public static IReadOnlyList<AiScored<T>> Top<T>(
        IReadOnlyList<AiScored<T>> inserted, Func<T, double, double> rescore)
    {
        ArgumentNullException.ThrowIfNull(inserted);
        ArgumentNullException.ThrowIfNull(rescore);
        var rescored = new List<AiScored<T>>(TopCount);
        // Walks the items by original score and stops once TopCount are kept; items rescored to
        // NoScore are skipped, which lets a lower item in. Given 10, 9, 8, 7, 6, if 9 rescores to
        // NoScore the result is built from 10, 8, 7 and 6.
        foreach (var item in SortDescending(inserted))
        {
            if (rescored.Count == TopCount)
            {
                break;
            }
            var score = rescore(item.Action, item.Score);
            if (score != NoScore)
            {
                rescored.Add(item with { Score = score });
            }
        }
        // Sorts again because rescoring can change the order.
        return SortDescending(rescored);
    }

    /// <summary>Top の先頭。無ければ null。</summary>
    public static AiScored<T>? Pick<T>(IReadOnlyList<AiScored<T>> inserted, Func<T, double, double> rescore)
    {
        var top = Top(inserted, rescore);
        // This is null when the list is empty or every entry rescored to NoScore.
        return top.Count > 0 ? top[0] : null;
    }

    private static IReadOnlyList<AiScored<T>> SortDescending<T>(IEnumerable<AiScored<T>> items)
    {
        var list = new List<AiScored<T>>();
        // OrderByDescending is stable, so tied scores keep their insertion order.
        list.AddRange(items.OrderByDescending(c => c.Score));
        return list;
    }
}
