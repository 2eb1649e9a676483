using D2.Rules.Units;

namespace D2.Data.Battle;

/// <summary>
/// Таблицы модификаторов: модификаторы по ключу, элементы-сироты, сборки лидеров и лорды.
/// </summary>
public sealed record ModifierTables(
    IReadOnlyDictionary<string, Modifier> Modifiers,
    IReadOnlyList<OrphanElement> Orphans,
    IReadOnlyList<LeaderUpgrade> LeaderUpgrades,
    IReadOnlyDictionary<string, Lord> Lords);
