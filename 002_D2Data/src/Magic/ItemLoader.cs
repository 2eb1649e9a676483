/*
 * Builds the item catalogue from GItem.dbf, keyed case-insensitively by ITEM_ID. It first loads
 * the LmagItm.dbf categories through EquipLoader and requires every listed id to be an
 * ItemCategory member. Each item row is then converted into an Item, with its category checked
 * against that loaded table. Costs are parsed with Bank.Parse and references with RulesLoader.Ref.
 */
using System.IO;
using D2.Data.Battle;
using D2.Data.Dbf;
using D2.Rules.Magic;
using D2.Rules.Map;

namespace D2.Data.Magic;

public static class ItemLoader
{
    /// <summary><c>GItem.DBF</c> + категории именно этой таблицы (своя нумерация).</summary>
    public static IReadOnlyDictionary<string, Item> Load(string globalsDir)
    {
        IReadOnlyDictionary<int, string> categories = EquipLoader.LoadItemCategories(globalsDir);
        // This check runs in one direction: a table id that the enum lacks fails here. The
        // Category helper covers the other direction, failing an item whose ITEM_CAT is missing
        // from the table.
        foreach ((int id, string name) in categories)
        {
            if (!Enum.IsDefined((ItemCategory)id))
            {
                throw new InvalidDataException($"LmagItm.dbf: категория {id} \"{name}\" есть в таблице игры, но не в {nameof(ItemCategory)}");
            }
        }

        var table = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
        foreach (DbfRow row in GameTables.Read(globalsDir, "GItem.dbf").Rows)
        {
            string id = row.GetString("ITEM_ID");
            var item = new Item(
                id,
                Category(id, row.GetInt("ITEM_CAT"), categories),
                Bank.Parse(row.GetString("VALUE")),
                RulesLoader.Ref(row.GetString("MOD_EQUIP")),
                RulesLoader.Ref(row.GetString("MOD_POTION")),
                row.GetInt("HP_POTION"),
                RulesLoader.Ref(row.GetString("SPELL_ID")),
                Bank.Parse(row.GetString("CASTING")),
                RulesLoader.Ref(row.GetString("ATTACK_ID")),
                RulesLoader.Ref(row.GetString("UNIT_ID")));
            // Duplicates are detected case-insensitively, so "G000" and "g000" count as the same
            // id and throw.
            if (!table.TryAdd(id, item))
            {
                throw new InvalidDataException($"GItem.DBF: ITEM_ID \"{id}\" встречается дважды");
            }
        }

        return table;
    }

    private static ItemCategory Category(string id, int raw, IReadOnlyDictionary<int, string> categories)
    {
        if (!categories.ContainsKey(raw))
        {
            throw new InvalidDataException($"GItem.DBF: предмет \"{id}\" — ITEM_CAT {raw} вне LmagItm.dbf");
        }

        // Having passed both checks, raw is a table id that is also a defined enum member, so the
        // cast yields a valid category.
        return (ItemCategory)raw;
    }
}
