using D2.Rules.Battle;

namespace D2.Rules.Map;

/// <summary>
/// Правила тактики о приказах отрядам. Сюда входят смена приказа, оборона городов,
/// раздел приказов между отрядами и очередь хода.
/// </summary>
public static class AiTacticOrders
{
    private const int FullShare = 100;
    private const int HalfShare = 50;
    /// <summary>
    /// Integer division makes this 33, so FullShare - ThirdShare is 67 and three thirds add up to
    /// 99.
    /// </summary>
    private const int ThirdShare = 1 * FullShare / 3;
    private const int StealCut = 20;

    /// <summary>Смена приказа отряда тактикой: новый приказ и признак <c>NoConsumption</c>;
    /// <c>null</c> — приказ остается прежним.</summary>
    public static (StackOrder Order, bool NoConsumption)? ChangeOrder(StackOrder order, StackOrder aiOrder, bool nobleOrRod, bool ownerNeutral) => order switch
    {
        StackOrder.Normal when aiOrder == StackOrder.Normal && nobleOrRod => (StackOrder.Assist, true),
        StackOrder.Normal when aiOrder == StackOrder.Steal => (StackOrder.Assist, true),
        StackOrder.Normal => null,
        _ when order == StackOrder.AttackStack => (StackOrder.Bezerk, false),
        _ => (ownerNeutral ? StackOrder.BezerkCity : StackOrder.Normal, false),
    };

    /// <summary>Порядок городов для обороны: по убыванию числа защитников на клетке города;
    /// первые два помечаются для обороны.</summary>
    public static IReadOnlyList<(string From, bool Defend)> CityOrder(IEnumerable<(string From, int Defenders)> cities)
    {
        ArgumentNullException.ThrowIfNull(cities);
        List<(string, bool)> list = [];
        // OrderBy is stable, so Reverse puts tied cities in reverse input order. Input A=3, B=5,
        // C=5 gives C, B, A, and C and B are marked.
        list.AddRange(cities.OrderBy(c => c.Defenders).Reverse().Select((c, i) => (c.From, i < 2)));
        return list;
    }

    /// <summary>Отряды с приказом <c>DefendCity</c>, не стоящие у помеченного своего города:
    /// если города есть, последний из них посылается оборонять первый город, иначе все
    /// возвращаются к обычному приказу.</summary>
    public static IReadOnlyList<AiOrderChange> Operational(IReadOnlyList<(string From, bool Defend)> cities, IEnumerable<AiDefender> stacks)
    {
        ArgumentNullException.ThrowIfNull(cities);
        ArgumentNullException.ThrowIfNull(stacks);
        // A stack already targeting its own city that is marked Defend is left alone. An empty
        // target never counts as such a city.
        List<AiDefender> list = [.. stacks.Where(s => s.EffectiveOrder == StackOrder.DefendCity
            && !(s.Target.Length != 0 && s.TargetOwn && cities.Any(c => c.Defend && Same(c.From, s.Target))))];
        if (list.Count == 0) return [];
        // When cities exist, only the last remaining stack gets a new order. The other stacks keep
        // DefendCity.
        return cities.Count > 0
            ? [new AiOrderChange(list[^1].Id, StackOrder.DefendCity, cities[0].From)]
            : [.. list.Select(s => new AiOrderChange(s.Id, StackOrder.Normal, ""))];
    }

    /// <summary>
    /// Раздел приказов: грабители делятся между обычным приказом, помощью и грабежом,
    /// остальные — между обычным приказом, обороной города и помощью.
    /// </summary>
    public static IReadOnlyList<AiOrderChange> Strategic(IReadOnlyList<string> thieves, IReadOnlyList<string> others,
        bool assist, bool defendCity, bool steal)
    {
        ArgumentNullException.ThrowIfNull(thieves);
        ArgumentNullException.ThrowIfNull(others);
        // Example: with assist and steal, first is 50 - 20 = 30. Assist gets 50 and Steal gets the
        // remaining 20.
        int first = (assist ? HalfShare : FullShare) - (steal ? StealCut : 0);
        // Example: with defendCity and assist, first is 67 - 33 = 34. DefendCity gets 33 and
        // Assist gets the rest.
        int second = (defendCity ? FullShare - ThirdShare : FullShare) - (assist ? ThirdShare : 0);
        IReadOnlyList<AiOrderChange> a = Distribute(thieves, first, assist ? HalfShare : 0, StackOrder.Normal, StackOrder.Assist, StackOrder.Steal);
        IReadOnlyList<AiOrderChange> b = Distribute(others, second, defendCity ? ThirdShare : 0, StackOrder.Normal, StackOrder.DefendCity, StackOrder.Assist);
        return [.. a, .. b];
    }

    /// <summary>
    /// Делит отряды между тремя приказами: первые <paramref name="pctFirst"/> процентов получают
    /// первый, следующие <paramref name="pctSecond"/> — второй, остальные — третий. Один отряд
    /// получает первый приказ, два-три — по одному первому и второму. Обычный приказ не выдается.
    /// </summary>
    public static IReadOnlyList<AiOrderChange> Distribute(IReadOnlyList<string> stacks, int pctFirst, int pctSecond,
        StackOrder first, StackOrder second, StackOrder third)
    {
        ArgumentNullException.ThrowIfNull(stacks);
        (int, int) split = stacks.Count switch
        {
            0 => (0, 0),
            1 => (1, 0),
            2 or 3 => (1, 1),
            var c => (Math.Max(1, c * pctFirst / FullShare), Math.Max(1, c * pctSecond / FullShare)),
        };
        // For four or more stacks, a + b can exceed the count. The surplus is simply never
        // reached.
        int a = split.Item1; int b = split.Item2;
        List<AiOrderChange> result = [];
        for (int i = 0; i < stacks.Count; i++)
        {
            // Orders depend only on position, so the caller's list order decides which stacks get
            // which order.
            StackOrder order = i < a ? first : i < a + b ? second : third;
            if (order != StackOrder.Normal) result.Add(new AiOrderChange(stacks[i], order, ""));
        }
        return result;
    }

    /// <summary>
    /// Очередь хода: отряды делятся на группы и внутри группы идут по ключу; отряд
    /// <paramref name="first"/> встает в начало своей группы. Сначала идут оборона города,
    /// призванные, знатные и жезлы, потом прочие, за каждым — помогающие ему отряды;
    /// <paramref name="first"/> с помощниками ставится в самое начало. Оставшиеся помощники — в конце.
    /// </summary>
    public static IReadOnlyList<string> TurnQueue(IEnumerable<AiQueued> stacks, string? first)
    {
        ArgumentNullException.ThrowIfNull(stacks);
        Dictionary<AiStackGroup, List<AiQueued>> groups = stacks.GroupBy(s => s.Group)
            .ToDictionary(g => g.Key, g => Front(g.OrderBy(s => s.Key).ToList(), first));
        List<AiQueued> GroupOf(AiStackGroup key) => groups.TryGetValue(key, out List<AiQueued>? found) ? found : [];
        List<string> result = [];
        // Groups are queued in this fixed order, each already sorted by key.
        foreach (AiStackGroup key in (AiStackGroup[]) [AiStackGroup.DefendCity, AiStackGroup.Summon, AiStackGroup.Noble, AiStackGroup.Rod])
            result.AddRange(GroupOf(key).Select(s => s.Id));
        List<AiQueued> assist = GroupOf(AiStackGroup.Assist);
        foreach (AiQueued s in GroupOf(AiStackGroup.Other))
        {
            // The first stack goes to index 0 even though DefendCity and other groups were queued
            // earlier.
            bool atFront = first != null && Same(s.Id, first);
            if (atFront) result.Insert(0, s.Id); else result.Add(s.Id);
            // Iterate over a copy, because removing from the list being enumerated would throw.
            foreach (AiQueued a in assist.Where(a => Same(a.AssistTarget, s.Id)).ToList())
            {
                // Each insert at index 1 lands before the previous helper, so helpers of the front
                // stack end up in reverse key order.
                if (atFront) result.Insert(1, a.Id); else result.Add(a.Id);
                assist.Remove(a);
            }
        }
        // These are helpers whose target is not an Other stack.
        result.AddRange(assist.Select(s => s.Id));
        return result;
    }

    private static List<AiQueued> Front(List<AiQueued> list, string? first)
    {
        int i = first == null ? -1 : list.FindIndex(s => Same(s.Id, first));
        // An index of -1 (not found) or 0 (already first) needs no move.
        if (i > 0) { AiQueued s = list[i]; list.RemoveAt(i); list.Insert(0, s); }
        return list;
    }

    /// <summary>
    /// Ids compare ordinal and case-insensitive, and two nulls count as equal.
    /// </summary>
    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
