using D2.Rules.Map;

namespace D2.Data.Ui.Windows;

/// <summary>
/// Удаление и остановка роста юнита.
/// </summary>
public static class UnitOrders
{
    /// <summary>
    /// Удаление. Юнит, нужный заданию, удалить нельзя; код 2 сообщается игроку;
    /// любой ненулевой код – отказ; иначе вопрос с именем юнита, «да» удаляет его.
    /// Код провала отдаётся в журнал.
    /// </summary>
    public static string? Dismiss(WindowContext c, UiRequests requests, string groupId, string unitId, Action<string?> done)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(requests);
        // The quest check runs before DismissCheck, so a quest-bound unit always gets that
        // message, whatever its code.
        if (c.Session.NeededByQuest(groupId, unitId))
        {
            requests.Add(new UiTell(c.Text("X005TA0883")));
            return "герой нужен заданию";
        }
        var code = c.Session.DismissCheck(groupId, unitId);
        // Only code 2 is shown. Other non-zero codes refuse silently, and their text goes back for
        // the log.
        if (code == 2) requests.Add(new UiTell(c.Text("X005TA0450")));
        if (code != 0) return $"код {code}";
        requests.Add(new UiAsk(UiTemplate.Fill(c.Text("X002TA0033"), ("UNITNAME", Name(c, unitId))),
            () =>
            {
                // Dismissal happens only on "yes". done gets null on success, else the failing
                // code.
                var result = c.Session.DismissUnit(groupId, unitId);
                done(result == 0 ? null : $"код {result}");
            }));
        return null;
    }

    /// <summary>
    /// Стоп росту. Коды 17–19 сообщаются игроку; любой ненулевой код – отказ;
    /// иначе вопрос с именем юнита, «да» останавливает рост.
    /// </summary>
    public static string? StopGrowth(WindowContext c, UiRequests requests, string unitId, Action<string?> done)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(requests);
        var code = c.Session.DynLevelCheck(unitId);
        // Codes 17–19 have messages. Other non-zero codes refuse silently.
        var tell = code switch { 19 => "X005TA0939", 18 => "X005TA0936", 17 => "X005TA0937", _ => null };
        if (tell != null) requests.Add(new UiTell(c.Text(tell)));
        if (code != 0) return $"код {code}";
        requests.Add(new UiAsk(UiTemplate.Fill(c.Text("X005TA0938"), ("UNITNAME", Name(c, unitId))),
            () =>
            {
                var result = c.Session.ForceDynLevel(unitId);
                done(result == 0 ? null : $"код {result}");
            }));
        return null;
    }

    /// <summary>
    /// A unit missing from the map is named by its id.
    /// </summary>
    private static string Name(WindowContext c, string unitId) =>
        c.Map.Units.TryGetValue(unitId, out var unit) ? c.UnitName(unit.TypeId) : unitId;
}
