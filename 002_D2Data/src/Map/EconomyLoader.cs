using D2.Data.Battle;
using D2.Data.Dbf;
using D2.Rules.Map;
using System.Linq;

namespace D2.Data.Map;

/// <summary>
/// Экономика и сопутствующие правила карты из таблиц <c>globals/*.DBF</c>: расы, города,
/// здания и найм, цены казны, земля, переменные мира, дипломатия, ИИ, воры и ориентиры.
/// </summary>
public static class EconomyLoader
{
    // Пустой идентификатор: ячейка-ссылка заполнена нулями.
    private const string EmptyId = "g000000000";

    // Непустые ячейки-ссылки строки из перечисленных столбцов.
    private static List<string> Refs(DbfRow r, params string[] columns) =>
        columns.Select(c => Ref(r.GetString(c)))
               .Where(id => id.Length > 0)
               .ToList();

    // Разыменование ссылки: пустая запись заменяется пустой строкой.
    private static string Ref(string id) =>
        id.Equals(EmptyId, StringComparison.OrdinalIgnoreCase) ? "" : id;

    /// <summary>
    /// This reads Grace, GcityInf, Gbuild, Gunits and GVars from globalsDir on every call, and
    /// nothing is cached between calls.
    /// </summary>
    public static EconomyRules Load(string globalsDir)
    {
        // A repeated RACE_ID (in any letter case) silently replaces the earlier row, since the
        // indexer overwrites. The same applies to buildings and units below.
        var races = new Dictionary<string, RaceInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in GameTables.Read(globalsDir, "Grace.dbf").Rows)
        {
            string id = r.GetString("RACE_ID");
            // Refs drops empty slots and closes the gaps, so a list index is not a column number:
            // if SOLDIER_2 is empty, SOLDIER_3 ends up at index 1.
            races[id] = new RaceInfo(id,
                Bank.Parse(r.GetString("INCOME")), r.GetInt("SCOUT"),
                r.GetInt("REGEN_H"), Ref(r.GetString("PROTECTION")),
                r.GetInt("RACE_TYPE"), r.GetBool("PLAYABLE"))
            { Soldiers = Refs(r, "SOLDIER_1", "SOLDIER_2", "SOLDIER_3", "SOLDIER_4", "SOLDIER_5"),
              Leaders = Refs(r, "LEADER_1", "LEADER_2", "LEADER_3", "LEADER_4", "NOBLE") };
        }

        // The city rows keep the table order and are not keyed, so repeated rows stay as separate
        // entries.
        var cities = GameTables.Read(globalsDir, "GcityInf.dbf").Rows
            .Select(r => new CityInfo(r.GetString("RACE_ID"),
                r.GetInt("SIZE"), r.GetInt("SCOUT"), r.GetInt("REGEN_F"),
                Ref(r.GetString("PROTECTION")),
                Bank.Parse(r.GetString("GROWTH")), r.GetInt("RES_M")))
            .ToList();

        var buildings = new Dictionary<string, BuildingType>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in GameTables.Read(globalsDir, "Gbuild.dbf").Rows)
        {
            string id = r.GetString("BUILD_ID");
            // An all-zero REQUIRED reference becomes "", which means the building has no
            // prerequisite.
            buildings[id] = new BuildingType(id, Ref(r.GetString("REQUIRED")),
                Bank.Parse(r.GetString("COST")), r.GetInt("LEVEL"), r.GetInt("CATEGORY"), r.GetInt("BRANCH"));
        }

        var units = new Dictionary<string, UnitHire>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in GameTables.Read(globalsDir, "Gunits.dbf").Rows)
        {
            string id = r.GetString("UNIT_ID");
            units[id] = new UnitHire(id, r.GetString("RACE_ID"),
                Bank.Parse(r.GetString("ENROLL_C")), Ref(r.GetString("ENROLL_B")), r.GetInt("LEVEL"));
        }

        // Only the first row of GVars.dbf is read, and any further rows are ignored. LoadTreasury,
        // LoadLand, LoadVars, LoadDiplomacy and LoadThieves each read the table again in the same
        // way.
        var v = GameTables.Read(globalsDir, "GVars.dbf").Rows[0];

        // The income array order is E, A, H, V, so index 0 is INCOME_E and index 3 is INCOME_V.
        return new EconomyRules(races, cities, buildings, units,
            new[] { v.GetInt("INCOME_E"), v.GetInt("INCOME_A"), v.GetInt("INCOME_H"), v.GetInt("INCOME_V") },
            v.GetInt("CRYSTAL_P"), v.GetInt("SELL_RATIO"), v.GetInt("CONST_URG"));
    }

    /// <summary>
    /// Цены казны: оживление, лечение и обучение юнитов и <c>XP_NEXT</c> из <c>globals/Gunits.DBF</c>,
    /// цена жезла из <c>globals/GVars.DBF</c> и категории владык.
    /// </summary>
    public static TreasuryRules LoadTreasury(string globalsDir)
    {
        // Gunits.dbf is read again here independently of Load, and a repeated UNIT_ID is
        // overwritten by the later row.
        var units = new Dictionary<string, UnitCosts>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in GameTables.Read(globalsDir, "Gunits.dbf").Rows)
        {
            string id = r.GetString("UNIT_ID");
            units[id] = new UnitCosts(id, Bank.Parse(r.GetString("REVIVE_C")), Bank.Parse(r.GetString("HEAL_C")),
                Bank.Parse(r.GetString("TRAINING_C")), r.GetInt("XP_NEXT"));
        }

        var v = GameTables.Read(globalsDir, "GVars.dbf").Rows[0];
        // This map is case-insensitive, so lord ids that differ only in letter case make
        // ToDictionary throw.
        var categories = D2.Data.Battle.ModifierLoader.LoadLords(globalsDir)
            .ToDictionary(p => p.Key, p => p.Value.Category, StringComparer.OrdinalIgnoreCase);
        return new TreasuryRules(units, Bank.Parse(v.GetString("ROD_COST")), categories);
    }

    /// <summary>
    /// Квоты земли из <c>globals/GVars.DBF</c>: <c>T_CAPITAL</c>, <c>T_CITY1..5</c>,
    /// <c>ROD_RANGE</c> и <c>T_CAPTURE</c>.
    /// </summary>
    public static LandQuotas LoadLand(string globalsDir)
    {
        var gvars = GameTables.Read(globalsDir, "GVars.dbf").Rows[0];
        int capital = gvars.GetInt("T_CAPITAL");
        // Index 0 holds T_CITY1 and index 4 holds T_CITY5, so a quota is found at cities[tier -
        // 1].
        IReadOnlyList<int> cities = [.. Enumerable.Range(1, 5).Select(i => gvars.GetInt($"T_CITY{i}"))];
        return new LandQuotas(capital, cities, gvars.GetInt("ROD_RANGE"), gvars.GetInt("T_CAPTURE"));
    }

    /// <summary>
    /// Прочие переменные мира из <c>GVars.DBF</c>: регенерация, мастерство оружия, заряды талисманов,
    /// предел способностей лидера, получение заклинаний и регенерация в руинах.
    /// </summary>
    public static MapVariables LoadVars(string globalsDir)
    {
        var v = GameTables.Read(globalsDir, "GVars.dbf").Rows[0];
        return new MapVariables(v.GetInt("REGEN_LWAR"), v.GetInt("WEAPN_MSTR"), v.GetInt("TALIS_CHRG"),
            v.GetInt("LDRMAXABIL"), v.GetInt("GAIN_SPELL"), v.GetInt("REGEN_RUIN"));
    }

    /// <summary>
    /// Дипломатия: цены контрактов и штрафы из <c>globals/GVars.DBF</c>.
    /// </summary>
    public static DiplomacyRules LoadDiplomacy(string globalsDir)
    {
        var v = GameTables.Read(globalsDir, "GVars.dbf").Rows[0];
        return new DiplomacyRules(v.GetInt("D_PEACE"), v.GetInt("D_WAR"), v.GetInt("D_NEUTRAL"),
            v.GetInt("D_GOLD"), v.GetInt("D_MK_ALLY"), v.GetInt("D_BK_ALLY"), v.GetInt("D_REF_ALLY"),
            v.GetInt("D_ATTAK_PC"), v.GetInt("D_ATTAK_SC"), v.GetInt("D_ATTAK_FO"), v.GetInt("D_ROD"),
            v.GetInt("D_NOBLE"));
    }

    /// <summary>
    /// ИИ в режиме чита: множители запасов и опыта отряда по уровню сложности из <c>globals/GAI.DBF</c>.
    /// </summary>
    public static AiCheatRules LoadAiCheats(string globalsDir)
    {
        // The order of this array fixes the index of every multiplier: 0 is EASY, 1 AVG, 2 HARD
        // and 3 VHARD, so D_HARD_M ends up at ResourcePercent[2].
        string[] levels = ["EASY", "AVG", "HARD", "VHARD"];
        var rows = GameTables.Read(globalsDir, "GAI.dbf").Rows
            .Select(r => new AiCheatRules(
                [.. levels.Select(l => r.GetInt($"D_{l}_M"))],
                [.. levels.Select(l => r.GetInt($"D_{l}_XP"))]))
            .ToList();
        // Множители чита должны совпадать во всех строках таблицы.
        if (rows.Count == 0 || rows.Any(r => !r.ResourcePercent.SequenceEqual(rows[0].ResourcePercent)
            || !r.UnitXpPercent.SequenceEqual(rows[0].UnitXpPercent)))
            throw new InvalidDataException("GAI.dbf: столбцы D_*_M / D_*_XP пусты или различаются по отношению ИИ");
        // Returning the first row is enough, because the check above guarantees every row carries
        // the same multipliers and that at least one row exists.
        return rows[0];
    }

    /// <summary>
    /// Стратегический ИИ по категории владыки: веса целей из <c>globals/GAI.DBF</c>.
    /// </summary>
    public static IReadOnlyDictionary<int, AiWeights> LoadAiWeights(string globalsDir) =>
        GameTables.Read(globalsDir, "GAI.dbf").Rows
            .Select(r => new AiWeights(
                r.GetInt("CATEGORY"),
                r.GetInt("I_CITIES_N"), r.GetInt("I_CITIES_R"), r.GetInt("I_CITIES_P"),
                r.GetInt("I_STACKS_N"), r.GetInt("I_STACKS_R"), r.GetInt("I_STACKS_P"),
                r.GetInt("I_BAGS"), r.GetInt("I_RUINS"), r.GetInt("I_TOWERS"), r.GetInt("I_MERCHANT"),
                r.GetInt("I_H_UNITS"), r.GetInt("I_H_MERCS"), r.GetInt("I_HEAL"),
                r.GetInt("I_P_ROD"), r.GetInt("I_A_ROD"), r.GetInt("I_N_CITIES"), r.GetInt("I_N_STACK"),
                r.GetInt("I_TRAINER")))
            .ToDictionary(w => w.Category);

    /// <summary>
    /// Доли ИИ на бойцов, жезловиков и воров и границы <c>L/T/R</c> по категории владыки из <c>globals/GAI.DBF</c>.
    /// </summary>
    public static IReadOnlyDictionary<int, AiStrategicRules.AiLeaderShares> LoadAiLeaderShares(string globalsDir) =>
        GameTables.Read(globalsDir, "GAI.dbf").Rows
            .Select(r => new AiStrategicRules.AiLeaderShares(
                r.GetInt("CATEGORY"),
                r.GetInt("PCT_FIGHTR"), r.GetInt("PCT_ROD"), r.GetInt("PCT_THIEF"),
                r.GetInt("L_MIN"), r.GetInt("L_MAX"),
                r.GetInt("T_MIN"), r.GetInt("T_MAX"),
                r.GetInt("R_MIN"), r.GetInt("R_MAX")))
            .ToDictionary(w => w.Category);

    /// <summary>
    /// Шанс действия воров по категории (<c>globals/GAction.DBF</c>)
    /// и пороги действий воров из <c>globals/GVars.DBF</c>. Повтор категории в таблице — ошибка данных.
    /// </summary>
    public static ThiefRules LoadThieves(string globalsDir)
    {
        // Unlike the races, buildings and units maps, a repeated CATEGORY here is rejected rather
        // than overwritten.
        var chances = new Dictionary<int, int>();
        foreach (var r in GameTables.Read(globalsDir, "Gaction.dbf").Rows)
        {
            int category = r.GetInt("CATEGORY");
            if (!chances.TryAdd(category, r.GetInt("CHANCE")))
                throw new InvalidDataException($"Gaction.DBF: CATEGORY {category} встречается дважды");
        }

        var v = GameTables.Read(globalsDir, "GVars.dbf").Rows[0];
        // Index 0 holds MORALE_1 and index 5 holds MORALE_6.
        IReadOnlyList<int> morale = [.. Enumerable.Range(1, 6).Select(i => v.GetInt($"MORALE_{i}"))];
        return new ThiefRules(
            chances,
            morale) {
            PoisonStack = v.GetInt("POISON_S"), PoisonCity = v.GetInt("POISON_C"),
            Bribe = v.GetInt("BRIBE"), StealRace = v.GetInt("STEAL_RACE"), StealNeut = v.GetInt("STEAL_NEUT"),
            RiotMin = v.GetInt("RIOT_MIN"), RiotMax = v.GetInt("RIOT_MAX"), RiotDamage = v.GetInt("RIOT_DMG"),
        };
    }

    /// <summary>
    /// Ориентиры-горы из <c>GLmark.DBF</c>: поле <c>MOUNTAIN</c> читается как логическое.
    /// </summary>
    public static IReadOnlySet<string> LoadMountainLandmarks(string globalsDir) =>
        GameTables.Read(globalsDir, "GLmark.dbf").Rows
            .Where(r => r.GetBool("MOUNTAIN"))
            .Select(r => r.GetString("LMARK_ID"))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    // Имя файла регистронезависимо.
    private static string FindFile(string dir, string name) =>
        Directory.EnumerateFiles(dir).FirstOrDefault(f =>
            string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase))
        ?? throw new FileNotFoundException(name + " не найден в " + dir);
}
