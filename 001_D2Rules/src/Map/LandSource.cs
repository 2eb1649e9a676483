namespace D2.Rules.Map;

/// <summary>
/// Источник захвата клеток карты: код, центр, квота расширений за ход, собственные клетки,
/// дни действия и ступени квоты по дням.
/// </summary>
/// <param name="Id">код источника; «RD» в коде означает кольцо.</param>
/// <param name="Centre">центр источника: (Col, Row).</param>
/// <param name="Quota">расширений за ход.</param>
/// <param name="Own">собственные клетки.</param>
/// <param name="Since">день начала (по умолчанию 0).</param>
/// <param name="Until">день окончания (по умолчанию без ограничения).</param>
/// <param name="Steps">ступени квоты [(День, Квота), …], отсортированные по дню по возрастанию; null — без ступеней.</param>
public sealed record LandSource(
    string Id,
    (int Col, int Row) Centre,
    int Quota,
    IReadOnlyList<(int Col, int Row)> Own,
    int Since = 0,
    int Until = int.MaxValue,
    IReadOnlyList<(int Day, int Quota)>? Steps = null)
{
    /// <summary>
    /// Квота на день. До первой ступени — основная, дальше — квота последней ступени с днём не позже заданного.
    /// </summary>
    public int QuotaOn(int day)
    {
        var quota = Quota;
        // Null Steps leaves the base quota. Any later entry whose day is not after the given one
        // overrides earlier ones, so list order decides. Example: Quota 3, Steps [(5,4),(9,2)]:
        // day 2 gives 3, day 7 gives 4, day 9 gives 2.
        foreach (var (stepDay, stepQuota) in Steps ?? [])
            if (stepDay <= day) quota = stepQuota;
        return quota;
    }

    /// <summary>Код содержит «RD» (без учёта регистра) — источник-кольцо.</summary>
    public bool IsRod => Id.Contains("RD", StringComparison.OrdinalIgnoreCase);
}
