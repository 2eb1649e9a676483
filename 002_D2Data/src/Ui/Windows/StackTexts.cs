/*
 * Builds the stack window's lookup tables from two game tables in rulesDir, all keyed ignoring
 * case.
 */
using D2.Data.Dbf;

namespace D2.Data.Ui.Windows;

/// <summary>
/// Надписи для окна отряда: названия предметов и улучшений и описания предметов;
/// <see cref="Load"/> читает их из <c>GItem.dbf</c> и <c>GleaUpg.dbf</c>.
/// </summary>
public sealed record StackTexts(IReadOnlyDictionary<string, string> Items,
    IReadOnlyDictionary<string, string> Skills, IReadOnlyDictionary<string, string>? ItemDescs = null)
{
    /// <summary>
    /// Empty leaves ItemDescs null rather than an empty dictionary.
    /// </summary>
    public static readonly StackTexts Empty = new(new Dictionary<string, string>(), new Dictionary<string, string>());

    public static StackTexts Load(string rulesDir)
    {
        // GItem is read once and used for both names and descriptions; ToDictionary throws if two
        // rows share an ITEM_ID ignoring case.
        IReadOnlyList<DbfRow> items = GameTables.Read(rulesDir, "GItem.dbf").Rows;
        return new(
            items.ToDictionary(r => r.GetString("ITEM_ID"), r => r.GetString("NAME_TXT"), StringComparer.OrdinalIgnoreCase),
            GameTables.Read(rulesDir, "GleaUpg.dbf").Rows.GroupBy(r => r.GetString("MODIF_ID"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().GetString("NAME_TXT"), StringComparer.OrdinalIgnoreCase),
            items.ToDictionary(r => r.GetString("ITEM_ID"), r => r.GetString("DESC_TXT"), StringComparer.OrdinalIgnoreCase));
    }
}
