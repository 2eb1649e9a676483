using D2.Rules.Units;

namespace D2.Data.Battle;

/// <summary>
/// Пара «элемент цепочки модификаторов + владелец».
/// </summary>
public sealed record OrphanElement(string BelongsTo, ModifierElement Element);
