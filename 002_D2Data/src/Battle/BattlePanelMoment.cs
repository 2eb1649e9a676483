namespace D2.Data.Battle;

/// <summary>
/// Что панель боя видит в этот момент — по нему решается, какая кнопка светится. Сам бой BattlePanel
/// не видит: он получает только что позволено. Перебор юнита — игровой шаг (§7.4), и BattleViewModel
/// решает его сам, не вызывая BattleFight.TakeTurn до отката.
/// </summary>
/// <param name="AwaitsHuman">Бой сидит в точке <see cref="BattleFight.NextHero"/>, а не догрывает конец.</param>
/// <param name="Allowed">Полный состав оставшихся ходов текущего раунда — Defend, Wait, Retreat.</param>
/// <param name="DraggingItem">В руке курсор со сброшенным на юнита предметом — снимок не тронут.</param>
/// <param name="Closable">
/// Сворачивается ли панель по месту: с боя, готового начаться, или досмотренного до хвоста.
/// На переднем краю следим игрока — соскочить со зрелища, смотря руку на текст очередного удара.
/// </param>
public readonly record struct BattlePanelMoment(
    bool AwaitsHuman,
    IReadOnlySet<BattleCommand> Allowed,
    bool DraggingItem,
    bool Closable);

/// <summary>
/// Какие кнопки панели боя активны и функционально обязательны в момент, когда игрок решает ход.
/// Таблица зафиксирована в работе конвертации интерфейса игрока §2 — единственное решение, против
/// которого сработал guard. Перечислена перечнем кнопок, не списком id: у кнопки свитка id не
/// фиксированный, а таблица — для тех id, что имеют фиксированный.
/// </summary>
public static class BattlePanelButtons
{
    /// <summary>«Защита» — <see cref="BattleCommand.Defend"/>.</summary>
    public const string Defend = "BTN_DEFEND";

    /// <summary>«В ожидании» — <see cref="BattleCommand.Wait"/>.</summary>
    public const string Wait = "BTN_WAIT";

    /// <summary>«Отступление» — <see cref="BattleCommand.Retreat"/>.</summary>
    public const string Retreat = "BTN_RETREAT";

    /// <summary>«Показать группы противников» — функциональна по уговору §2: не командует боем, прогоняет
    /// его через <see cref="BattleReplay"/> перед показом, и во время зрелища открывателя не работает.</summary>
    public const string Groups = "TOG_RIGHTUNITS";

    /// <summary>
    /// Кнопка панели боя в момент <paramref name="moment"/>. <see cref="BattleCommand.Defend"/>/<see cref="BattleCommand.Wait"/>/
    /// <see cref="BattleCommand.Retreat"/> — пересечение с тем, что <see cref="BattleFight.NextHeroCommands"/>
    /// отдал; от любого другого с них отступится сам <see cref="BattleFight.TakeTurn"/> (§7.4).
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="element"/> не кнопка панели боя.</exception>
    public static bool Enabled(string element, BattlePanelMoment moment)
    {
        // Allowed is the only reference field, and a default(BattlePanelMoment) leaves it null.
        // The check runs before the switch, so a null set throws ArgumentNullException even for an
        // unknown element name.
        ArgumentNullException.ThrowIfNull(moment.Allowed);
        // Names match exactly and case-sensitively. Defend, Wait and Retreat need both a waiting
        // human and the command in Allowed; an empty set disables all three. Groups is on while
        // the human decides with no item in hand, and whenever Closable is set, regardless of
        // whose turn it is.
        return element switch
        {
            Defend => moment.AwaitsHuman && moment.Allowed.Contains(BattleCommand.Defend),
            Wait => moment.AwaitsHuman && moment.Allowed.Contains(BattleCommand.Wait),
            Retreat => moment.AwaitsHuman && moment.Allowed.Contains(BattleCommand.Retreat),
            Groups => (moment.AwaitsHuman && !moment.DraggingItem) || moment.Closable,
            _ => throw new ArgumentOutOfRangeException(nameof(element), element, "не кнопка панели боя"),
        };
    }

    /// <summary>Кнопки панели боя, у которых id фиксирован таблицей, — в таком порядке.</summary>
    public static readonly IReadOnlyList<string> Elements = [Defend, Wait, Retreat, Groups];
}
