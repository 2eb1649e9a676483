using D2.Data.Dbf;

namespace D2.Data.Ui.Windows;

/// <summary>Подписи навыков героя из GleaUpg.dbf: имя и описание по коду модификатора.</summary>
public sealed record SkillTexts(IReadOnlyDictionary<string, (string Name, string Description)> Skills)
{
    /// <summary>Подписей нет.</summary>
    public static readonly SkillTexts Empty = new(new Dictionary<string, (string Name, string Description)>());

    /// <summary>Читает подписи из каталога правил.</summary>
    public static SkillTexts Load(string rulesDir) => new(GameTables.Read(rulesDir, "GleaUpg.dbf").Rows
        .GroupBy(r => r.GetString("MODIF_ID"), StringComparer.OrdinalIgnoreCase)
        .ToDictionary(g => g.Key, g => (g.First().GetString("NAME_TXT"), g.First().GetString("DESC_TXT")),
            StringComparer.OrdinalIgnoreCase));
}
