namespace D2.Data.Battle;

/// <summary>
/// Пометка хода для панели боя: кто и какой знак — письмо «БИТВА_ХОДЫ» <c>Хгто.dbf</c> м.111.
/// Заготовлена C10.15b; панель писать её начнёт, когда BattleViewModel ляжет в её след (§7.4, §6).
/// </summary>
/// <remarks>
/// <see cref="AtTurnStart"/> — начальная пометка хода («старт»); на заметку одного отыгранного
/// призыва накладывается конечная («финиш») ход — её <see cref="AtTurnStart"/> ложь.
/// </remarks>
/// <param name="UnitId">Юнит, чей ход.</param>
/// <param name="Kind">Флаги хода.</param>
/// <param name="AtTurnStart">Пометка хода или же только заметка отыгрыша его призыва.</param>
public sealed record BattleTurnNote(string UnitId, BattleTurnShow Kind, bool AtTurnStart = false);
