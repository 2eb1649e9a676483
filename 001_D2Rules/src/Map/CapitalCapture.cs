namespace D2.Rules.Map;

/// <summary>
/// Взятие столицы (ADDON_3.md #17; Extern.h:2442-2568):
/// в исходниках одна процедура — <c>CaptureSite</c> — ведает и столицей,
/// и обычным городом.
///
/// Столица <b>пала</b>, когда в ней нет ни вражеского отряда, ни живого
/// вражеского гарнизона; иначе захвата нет. Казны делит
/// <c>Treasury.CapitalCapture</c> (<c>Atk7</c>, Main.cpp:8882-8912).
///
/// Закончится ли игра победой, решает <c>Treasury.CaptureEndsInVictory</c>
/// по числу живых соперников, по эвенту победы для расы, которая
/// <b>берет</b> столицу (Evnt_OverCond, Events.cpp:5463), по тому, человек ли
/// владел столицей, и по тому, сетевая ли игра.
/// </summary>
public static class CapitalCapture
{
    /// <summary>Главенство боя берсерков: сходятся без расчета (Main.cpp:11150).</summary>
    public const int BerserkOrder = 10;

    /// <summary>Каста эвента P715: победа над всеми соперниками (EVENTS.DBF).</summary>
    public const int WinEffectCategory = 0;

    /// <summary>Бросок <c>d100</c>, которым решают, попадет ли в мошну золото, а не заклинания.</summary>
    public const int SpellChanceDie = 100;

    /// <summary>Заклинания среди призов есть, если бросок меньше <c>Take_As_Prize_As_Percent</c> (Main.cpp:8894).</summary>
    public static bool GainsSpells(int roll, int gainSpellPercent) => roll < gainSpellPercent;

    /// <summary>
    /// Столица пала: объект — столица, внутри нет отряда, а живых в
    /// гарнизоне не осталось. Обычный город так не берут — у него своя
    /// осада гарнизоном (Main.cpp:4266-4268).
    /// </summary>
    public static bool CapitalFalls(MapSite capital, System.Collections.Generic.IReadOnlyDictionary<string, MapUnit> units)
    {
        System.ArgumentNullException.ThrowIfNull(capital);
        System.ArgumentNullException.ThrowIfNull(units);

        // Only a capital can fall here. An empty StackId means no stack is inside, and an empty
        // garrison alone does not make an ordinary site fall.
        return capital.Kind == SiteKind.Capital
            && capital.StackId.Length == 0
            && LiveGuards(capital, units) == 0;
    }

    /// <summary>
    /// Живых в гарнизоне. Отряд, которого нет среди отрядов карты,
    /// считается живым.
    /// </summary>
    public static int LiveGuards(MapSite capital, System.Collections.Generic.IReadOnlyDictionary<string, MapUnit> units)
    {
        System.ArgumentNullException.ThrowIfNull(capital);
        System.ArgumentNullException.ThrowIfNull(units);

        // A guard id missing from the map's units counts as alive, so a stale id keeps the capital
        // standing. For example, guards a (Hp 0), b (Hp 5) and c (not in units) give 2. Empty
        // guards give 0.
        return System.Linq.Enumerable.Count(capital.Guards, id =>
            !units.TryGetValue(id, out MapUnit? unit) || unit.Hp > 0);
    }

    /// <summary>
    /// Живые соперники заявителя (Main.cpp:8906-8909). Игрок, чью столицу
    /// уже взяли (<c>CapturedBy</c>), соперником не считается. Живой
    /// считается та раса, что играет сама (Grace.dbf).
    /// </summary>
    public static int LiveOpponents(MapState map, string captorId, EconomyRules rules)
    {
        System.ArgumentNullException.ThrowIfNull(map);
        System.ArgumentNullException.ThrowIfNull(rules);

        // The captor is excluded by a case-insensitive id match. A player whose race is missing
        // from Races never counts as a live opponent.
        return System.Linq.Enumerable.Count(map.Players.Values, p => !Same(p.Id, captorId)
            && p.CapturedBy.Length == 0
            && rules.Races.TryGetValue(p.RaceId, out RaceInfo? race)
            && race.Playable);
    }

    /// <summary>
    /// Эвент <c>OverCond</c> (Events.cpp:5463): есть ли эвент, разрешенный
    /// <b>расе, что берет столицу</b>, с эффектом победы.
    /// </summary>
    public static bool HasWinEvent(ScenarioEventSet events, int raceType)
    {
        System.ArgumentNullException.ThrowIfNull(events);

        return System.Linq.Enumerable.Any(events.Events, e =>
            ScenarioEvents.RaceAllowed(e, raceType)
            && System.Linq.Enumerable.Any(e.Effects, x => x.Category == WinEffectCategory));
    }

    /// <summary>
    /// Apply only builds and returns an outcome. Nothing on map is assigned here.
    /// </summary>
    public static CapitalCaptureOutcome Apply(MapState map, MapSite capital, string captorId,
        EconomyRules rules, ScenarioEventSet? events = null, bool multiplayer = false)
    {
        System.ArgumentNullException.ThrowIfNull(map);
        System.ArgumentNullException.ThrowIfNull(capital);
        System.ArgumentNullException.ThrowIfNull(rules);

        // Both players are looked up before the fall check, so a missing player is refused even
        // when the site is not a capital.
        if (!map.Players.TryGetValue(capital.Owner, out MapPlayer? loser))
            return Refuse(capital, $"владельца столицы {capital.Owner} нет среди игроков карты");

        if (!map.Players.TryGetValue(captorId, out MapPlayer? captor))
            return Refuse(capital, $"захватчика {captorId} нет среди игроков карты");

        if (!CapitalFalls(capital, map.Units))
        {
            string reason = capital.Kind != SiteKind.Capital
                ? $"объект {capital.Id} — не столица ({capital.Kind}): это захват города"
                : $"столица {capital.Id} не пала: внутри отряд {capital.StackId} " +
                  $"или живых в гарнизоне {LiveGuards(capital, map.Units)}";

            return Refuse(capital, reason);
        }

        int? captorRace = RaceTypeOf(captor, rules);

        // The race is needed for the win-event check, so an unknown captor race is refused even
        // when the capital has fallen.
        if (captorRace is null)
            return Refuse(capital, $"расы {captor.RaceId} захватчика {captorId} нет в Grace.dbf");

        // Победу решает казначейство: живые соперники, эвент победы для
        // расы захватчика (Events.cpp:5463), человек ли владел столицей и
        // сетевая ли игра.
        bool humanActor = loser.IsHuman;

        // With no events given, the win event counts as absent. A victory leaves both banks as
        // they were, with no new owner and nothing transferred.
        if (Treasury.CaptureEndsInVictory(LiveOpponents(map, captorId, rules),
                                          HasWinEvent(events ?? ScenarioEventSet.Empty, captorRace.Value),
                                          humanActor, multiplayer))
            return new CapitalCaptureOutcome(Victory: true, Refused: null,
                Captor: captor.Bank, Loser: loser.Bank,
                CapturedBy: "", Capital: capital,
                RodsRazed: System.Array.Empty<string>(),
                Berserk: System.Array.Empty<string>());

        (Bank captorBank, Bank capturedBank) = Treasury.CapitalCapture(captor.Bank, loser.Bank, false);

        bool humanTakesCaptured = false;

        Bank captorAfter = captorBank;
        Bank capturedAfter = capturedBank;
        // If the loser's capital was already taken, the holdings go to that earlier captor, not to
        // the one taking it now.
        string newOwner = loser.CapturedBy.Length == 0 ? captor.Id : loser.CapturedBy;
        // Only the garrison is cleared. Every other field of the capital is copied as it was.
        MapSite updatedCapital = capital with { Guards = System.Array.Empty<string>() };

        var rods = new System.Collections.Generic.List<string>();
        // Rods and stacks are matched to the loser by case-insensitive owner id.
        rods.AddRange(System.Linq.Enumerable.Select(
            System.Linq.Enumerable.Where(map.Rods.Values, r => Same(r.Owner, loser.Id)), r => r.Id));

        var stacks = new System.Collections.Generic.List<string>();
        stacks.AddRange(System.Linq.Enumerable.Select(
            System.Linq.Enumerable.Where(map.Stacks.Values, s => Same(s.Owner, loser.Id)), s => s.Id));

        return new CapitalCaptureOutcome(Victory: humanTakesCaptured, Refused: null,
            Captor: captorAfter, Loser: capturedAfter,
            CapturedBy: newOwner, Capital: updatedCapital,
            RodsRazed: rods, Berserk: stacks);
    }

    /// <summary>
    /// A refusal carries zero banks and the capital unchanged. Callers must check Refusal before
    /// using the banks.
    /// </summary>
    private static CapitalCaptureOutcome Refuse(MapSite capital, string why) =>
        new(Victory: false, Refused: why, Captor: Bank.Zero, Loser: Bank.Zero,
            CapturedBy: "", Capital: capital,
            RodsRazed: System.Array.Empty<string>(),
            Berserk: System.Array.Empty<string>());

    /// <summary>
    /// Крыло расы — как в <see cref="ContractRules"/> (Grace.dbf
    /// LookPStat, Main.cpp:3680: один столбец равенства для всех).
    /// </summary>
    private static int? RaceTypeOf(MapPlayer player, EconomyRules rules) =>
        rules.Races.TryGetValue(player.RaceId, out RaceInfo? race) ? race.RaceType : null;

    // ASM: PlaceIDs сравнивают с pStrcmpi0 (Main.cpp:258-273).
    private static bool Same(string a, string b) => a.Equals(b, System.StringComparison.OrdinalIgnoreCase);
}
