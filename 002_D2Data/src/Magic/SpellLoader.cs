/*
 * Builds the spell catalogue from Gspells.dbf, keyed case-insensitively by SPELL_ID. Each row
 * becomes a Spell with costs parsed by Bank.Parse, references resolved by RulesLoader.Ref and
 * wards read from the row by RulesLoader.Wards.
 */
using System.IO;
using D2.Data.Battle;
using D2.Data.Dbf;
using D2.Rules.Magic;
using D2.Rules.Map;

namespace D2.Data.Magic;

public static class SpellLoader
{
    public static IReadOnlyDictionary<string, Spell> Load(string globalsDir)
    {
        var spells = new Dictionary<string, Spell>(StringComparer.OrdinalIgnoreCase);
        foreach (DbfRow row in GameTables.Read(globalsDir, "Gspells.dbf").Rows)
        {
            string id = row.GetString("SPELL_ID");
            var spell = new Spell(
                id,
                Category(id, row.GetInt("CATEGORY")),
                row.GetInt("LEVEL"),
                Bank.Parse(row.GetString("CASTING_C")),
                Bank.Parse(row.GetString("BUY_C")),
                row.GetInt("AREA"),
                RulesLoader.Ref(row.GetString("MODIF_ID")),
                RulesLoader.Ref(row.GetString("UNIT_ID")),
                row.GetInt("RESTORE_M"),
                row.GetInt("DAMAGE_SRC"),
                row.GetInt("DAMAGE_QTY"),
                row.GetInt("HEAL_QTY"),
                row.GetInt("GROUND_CAT"),
                RulesLoader.Wards(row));
            // A SPELL_ID that repeats, ignoring case, aborts loading with InvalidDataException.
            if (!spells.TryAdd(id, spell))
            {
                throw new InvalidDataException($"Gspells.dbf: SPELL_ID \"{id}\" встречается дважды");
            }
        }

        return spells;
    }

    private static SpellCategory Category(string id, int raw)
    {
        // Unlike ItemLoader, no category table is read here; the raw value is checked only against
        // the SpellCategory enum. For example, a CATEGORY of 99 with no matching member throws.
        if (!Enum.IsDefined((SpellCategory)raw))
        {
            throw new InvalidDataException($"Gspells.dbf: заклинание \"{id}\" — CATEGORY {raw} вне Lspell.dbf");
        }

        return (SpellCategory)raw;
    }
}
