/*
 * Supplies the game that other tests start from. WriteRules writes the rules tables once into a
 * temp folder that Book reads, and Scenario builds the map by hand. Begin passes both, with
 * Catalog and Setup, through NewGame.Begin with a Random seeded with 1. The Lazy Dir means the
 * folder is created and filled on first use only, and every later Book call reads the same files.
 * The id constants tie the tables, the catalog and the scenario together, so changing one needs
 * the same change everywhere it is used.
 */
using System.Text.Json;
using D2.Data.Game;
using D2.Data.Map;
using D2.Data.Menu;
using D2.Data.Play;
using D2.Rules.Battle;
using D2.Rules.Map;
using RaceInfo = D2.Data.Game.RaceInfo;

namespace D2.Tests;

/// <summary>
/// A small game for the tests: rules tables in the JSON shape GameTables reads (written to a temp
/// folder, where GameBook.Load reads them), and a 12×12 scenario with two races, each player with
/// a capital holding a lone unit that NewGame turns into the race's leader. The stacks carry the
/// scenario files' orders (Normal, the AI's own), so the computer acts; its leader walks less far
/// than the human's, so its first day does not reach the human's side of the map.
/// </summary>
static class SmallGame
{
    /// <summary>
    /// These player ids are the keys of Players and the Owner of each capital's site and stack.
    /// </summary>
    public const string Human = "S143PL0001", Computer = "S143PL0002";
    /// <summary>
    /// The race ids link the Grace and Gunits rows, the catalog's races and each player's RaceId.
    /// </summary>
    public const string HumanRace = "G000RR0000", ComputerRace = "G000RR0001";
    public const string HumanLord = "G000LR0001", ComputerLord = "G000LR0002";
    /// <summary>
    /// The unit type ids name the Gunits rows, and the race table's SOLDIER_1 and LEADER_1 columns
    /// point at the first four.
    /// </summary>
    public const string HumanLeader = "G000UU0001", ComputerLeader = "G000UU0002", Soldier = "G000UU0003",
        ComputerSoldier = "G000UU0004", RodLeader = "G000UU0007", Healer = "G000UU0008", Illusion = "G000UU0009";
    /// <summary>An attack spell no one knows yet.</summary>
    public const string Spell = "G000SS0002";
    public const string HumanCapital = "S143FT0001", ComputerCapital = "S143FT0002";
    public const int Size = 12;

    /// <summary>
    /// Lazy's default mode creates and fills the temp folder once per test process, even if several
    /// tests ask at the same moment. Nothing here deletes it.
    /// </summary>
    static readonly Lazy<string> Dir = new(() => WriteRules(Directory.CreateTempSubdirectory("d2-rules-").FullName));

    public static string RulesDir => Dir.Value;

    /// <summary>
    /// Each call loads the book again from the same files.
    /// </summary>
    public static GameBook Book() => GameBook.Load(RulesDir);

    /// <summary>
    /// Each race has a single lord whose id matches its row in Glord.
    /// </summary>
    public static GameCatalog Catalog() => new()
    {
        Races =
        [
            new RaceInfo { Type = 0, Id = HumanRace, Code = "HU", NameText = "", Playable = true,
                Lords = [new LordInfo(HumanLord, 1, "", "")] },
            new RaceInfo { Type = 1, Id = ComputerRace, Code = "UN", NameText = "", Playable = true,
                Lords = [new LordInfo(ComputerLord, 1, "", "")] },
        ],
    };

    /// <summary>
    /// Race 0 and StartGold 500 are the values the race screen and hire tests start from.
    /// </summary>
    public static NewGameSetup Setup() => new()
    {
        Scenario = new ScenarioInfo { Id = "S143SC0001", File = "", Name = "small" },
        Race = 0, LordName = "Lord", StartGold = 500,
    };

    /// <summary>The game as the menu starts it: NewGame.Begin over the scenario.</summary>
    public static GameSession Begin() =>
        NewGame.Begin(Scenario(), Setup(), Catalog(), Book(), MapArtData.Empty, new Random(1), 7);

    /// <summary>
    /// Builds the 12×12 map with default tiles, the two capitals with their stacks, and the two
    /// players, then wraps it as scenario data.
    /// </summary>
    public static ScenarioData Scenario()
    {
        var tiles = new Tile[Size, Size];
        // Fog grids are keyed by the FogId that Player below builds from the number n, so the
        // suffixes 1 and 2 must match. Every cell starts false.
        var fog = new Dictionary<string, bool[,]>(StringComparer.OrdinalIgnoreCase)
        {
            ["S143FG0001"] = new bool[Size, Size], ["S143FG0002"] = new bool[Size, Size],
        };
        // Plan maps a cell to the ids of what occupies it.
        var plan = new Dictionary<(int, int), IReadOnlyList<string>>();
        var stacks = new Dictionary<string, MapStack>(StringComparer.OrdinalIgnoreCase);
        var units = new Dictionary<string, MapUnit>(StringComparer.OrdinalIgnoreCase);
        var objects = new Dictionary<string, MapObject>(StringComparer.OrdinalIgnoreCase);
        var sites = new List<MapSite>();
        var looks = new List<StackLook>();
        // Adds one capital: the fort object and site, a one-unit guard stack of a Soldier with 50
        // Hp, and that stack's look. The stack's leader is this lone unit.
        void Capital(string id, string owner, string stack, string unit, string subrace, int x, int y)
        {
            // A 2×2 fort whose lower-right cell is the entrance, where its stack stands inside.
            for (var dx = -1; dx <= 0; dx++)
                for (var dy = -1; dy <= 0; dy++)
                    plan[(x + dx, y + dy)] = [id];
            // Overwrites the entrance entry set by the loop so that it also lists the stack
            // standing inside.
            plan[(x, y)] = [id, stack];
            // The fort object and site sit at the top-left corner (x-1, y-1) while the stack
            // stands at (x, y). For the human capital at (2,2), the fort covers cells 1 to 2 on
            // both axes.
            objects[id] = new MapObject { Id = id, Kind = "FT", X = x - 1, Y = y - 1 };
            sites.Add(new MapSite { Id = id, Kind = SiteKind.Capital, RawKind = "FT", X = x - 1, Y = y - 1,
                Owner = owner, Subrace = subrace, StackId = stack, Size = 5 });
            units[unit] = new MapUnit { Id = unit, TypeId = Soldier, Hp = 50 };
            // Slots puts the unit in position 0 and marks the other five positions -1. Equipment
            // holds seven empty entries, and Order and AiOrder are both 1.
            stacks[stack] = new MapStack { Id = stack, Owner = owner, Subrace = subrace, LeaderId = unit, X = x, Y = y,
                Inside = id, UnitIds = [unit], Slots = [0, -1, -1, -1, -1, -1], Equipment = [.. Enumerable.Repeat("", 7)],
                Order = 1, AiOrder = 1 };
            looks.Add(new StackLook(stack, x, y, owner, subrace, Soldier, true, true, 0, id, false));
        }
        // The capitals at (2,2) and (9,9) sit near opposite corners of the 12-cell map.
        Capital(HumanCapital, Human, "S143KC0001", "S143UN0001", "S143SR0001", 2, 2);
        Capital(ComputerCapital, Computer, "S143KC0002", "S143UN0002", "S143SR0002", 9, 9);
        // The player's name, fog id and buildings id all end in n, and Bank starts at Zero.
        MapPlayer Player(string id, string race, string lord, string n) => new()
        {
            Id = id, RaceId = race, LordId = lord, Name = "P" + n, Bank = Bank.Zero, FogId = "S143FG000" + n,
            BuildingsId = "S143PB000" + n, Buildings = [],
        };
        // IdNext starts KC, UN and FT at 3, one past the 0001 and 0002 numbers used above.
        // Subraces gives each stack's subrace id a number.
        var map = new MapState
        {
            Size = Size, Tiles = tiles, Stacks = stacks, Units = units, Objects = objects, Plan = plan, Fog = fog,
            Players = new Dictionary<string, MapPlayer>(StringComparer.OrdinalIgnoreCase)
            {
                [Human] = Player(Human, HumanRace, HumanLord, "1"), [Computer] = Player(Computer, ComputerRace, ComputerLord, "2"),
            },
            Sites = sites, Turn = 1,
            Subraces = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { ["S143SR0001"] = 1, ["S143SR0002"] = 2 },
            IdNext = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { ["KC"] = 3, ["UN"] = 3, ["FT"] = 3 },
        };
        // The tree image and group grids are all zeros, and the scenario has no events.
        return new ScenarioData("S143SC0001",
            new MapLooks { Map = map, TreeImage = new byte[Size, Size], TreeGroup = new byte[Size, Size], Stacks = looks },
            ScenarioEventSet.Empty);
    }

    /// <summary>One rules table in GameTables' JSON shape; a column's type follows its first
    /// non-null value (text C, number N, logical L).</summary>
    public static void Table(string dir, string name, string columns, params object?[][] rows)
    {
        // Column names are split on spaces, and an empty string gives a table with no fields.
        var names = columns.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Each column's type comes from the first row whose value there is not null. For example,
        // LEADER_CAT is null for soldiers but 1 in the first unit row, so it is numeric. A column
        // that is null in every row, or holds a string, becomes text.
        var fields = names.Select((n, i) => rows.Select(r => r[i]).FirstOrDefault(v => v is not null) switch
        {
            bool => new { Name = n, Type = "L", Length = 1, Decimals = 0 },
            int or long => new { Name = n, Type = "N", Length = 10, Decimals = 0 },
            _ => new { Name = n, Type = "C", Length = 40, Decimals = 0 },
        });
        // Writes name.json holding the Fields list and the rows' raw values in column order.
        File.WriteAllText(Path.Combine(dir, name + ".json"), JsonSerializer.Serialize(new { Fields = fields, Rows = rows }));
    }

    /// <summary>A one-row table from NAME=value pairs (numbers, T/F, else text).</summary>
    static void Row(string dir, string name, string pairs)
    {
        // Each pair is split at '=', with the name in the first part and the value in the second.
        var kv = pairs.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=')).ToList();
        // The names become the columns and the parsed values the single row. For example,
        // BAT_INIT=10 becomes the number 10, T becomes true, and ROD_COST=g100 stays text.
        Table(dir, name, string.Join(' ', kv.Select(p => p[0])),
            [.. kv.Select(p => int.TryParse(p[1], out var n) ? n : p[1] is "T" or "F" ? p[1] == "T" : (object)p[1])]);
    }

    static string WriteRules(string dir)
    {
        // The Unit helper below must supply its values in exactly this column order.
        const string unitColumns = "UNIT_ID RACE_ID UNIT_CAT LEADER_CAT LEVEL HIT_POINT ARMOR ATTACK_ID ATTACK2_ID ATCK_TWICE "
            + "SIZE_SMALL XP_KILLED XP_NEXT PREV_ID BRANCH DYN_UPG1 DYN_UPG_LV DYN_UPG2 UPGRADE_B LEADERSHIP SCOUT MOVE "
            + "REGEN NEGOTIATE SUBRACE WATER_ONLY LIFE_TIME ENROLL_C ENROLL_B REVIVE_C HEAL_C TRAINING_C BASE_UNIT NAME_TXT";
        // Fills all 34 unit columns. A null leader marks a non-leader and sets LEADERSHIP to 0
        // instead of 3, and move fills MOVE.
        object?[] Unit(string id, string race, int category, int? leader, int hp, int move, string cost, string attack = "G000AA0001") =>
            [id, race, category, leader, 1, hp, 0, attack, "", false, true, 10, 100, "", 0, "", 0, "", "",
             leader is null ? 0 : 3, 3, move, 10, 0, 0, false, 0, cost, "", "g50", "g1", "g10", "", ""];
        // The two playable leaders differ in MOVE, 20 for the human against 8 for the computer.
        Table(dir, "Gunits", unitColumns,
            Unit(HumanLeader, HumanRace, 2, 1, 150, 20, "g100"),
            Unit(ComputerLeader, ComputerRace, 2, 1, 150, 8, "g100"),
            Unit(Soldier, HumanRace, 0, null, 50, 0, "g50"),
            Unit(ComputerSoldier, ComputerRace, 0, null, 50, 0, "g50"),
            // A rod planter, a leader who heals and an illusion, none of them hired.
            Unit(RodLeader, ComputerRace, 2, 4, 150, 8, "g100"),
            Unit(Healer, HumanRace, 2, 1, 150, 20, "g100", "G000AA0002"),
            Unit(Illusion, ComputerRace, 5, null, 50, 0, "g50"));
        // G000AA0001 is the default attack of every unit but the healer. G000AA0002 uses the Heal
        // class with a heal quantity of 25 and no damage.
        Table(dir, "Gattacks", "ATT_ID INITIATIVE CLASS POWER REACH QTY_DAM QTY_HEAL CRIT_HIT LEVEL INFINITE SOURCE "
            + "WARD1 WARD2 WARD3 WARD4 ALT_ATTACK QTY_WARDS NAME_TXT",
            ["G000AA0001", 50, 1, 80, 3, 25, 0, false, 1, false, 0, "", "", "", "", "", 0, ""],
            ["G000AA0002", 50, (int)AttackClass.Heal, 100, 3, 0, 25, false, 1, false, 0, "", "", "", "", "", 0, ""]);
        // A town of the computer's race, for a test that gives it one.
        Table(dir, "GcityInf", "RACE_ID SIZE SCOUT REGEN_F PROTECTION GROWTH RES_M", [ComputerRace, 1, 3, 10, "", "g100", 0]);
        // The single spell costs w10 to cast and g50 to buy, with a damage quantity of 30.
        Table(dir, "Gspells", "SPELL_ID CATEGORY LEVEL CASTING_C BUY_C AREA MODIF_ID UNIT_ID RESTORE_M DAMAGE_SRC "
            + "DAMAGE_QTY HEAL_QTY GROUND_CAT WARD1 WARD2 WARD3 WARD4 AI_CAT NAME_TXT DESC_TXT MODIF_TXT",
            [Spell, 0, 1, "w10", "g50", 1, "", "", 0, 0, 30, 0, 0, "", "", "", "", 0, "", "", ""]);
        const string raceColumns = "RACE_ID RACE_TYPE PLAYABLE INCOME SCOUT REGEN_H PROTECTION "
            + "SOLDIER_1 SOLDIER_2 SOLDIER_3 SOLDIER_4 SOLDIER_5 LEADER_1 LEADER_2 LEADER_3 LEADER_4 NOBLE";
        // Each race fills only SOLDIER_1 and LEADER_1 and leaves its other soldier and leader
        // slots empty.
        Table(dir, "Grace", raceColumns,
            [HumanRace, 0, true, "g100", 3, 10, "", Soldier, "", "", "", "", HumanLeader, "", "", "", ""],
            [ComputerRace, 1, true, "g100", 3, 10, "", ComputerSoldier, "", "", "", "", ComputerLeader, "", "", "", ""]);
        Table(dir, "Glord", "LORD_ID RACE_ID CATEGORY NAME_TXT DESC_TXT",
            [HumanLord, HumanRace, 1, "", ""], [ComputerLord, ComputerRace, 1, "", ""]);
        // GVars is one row of named constants. BAT_INIT, BAT_DAMAGE and DFENDBONUS match the
        // RulesConstants in the battle test, and RIOT_MIN 1 with RIOT_MAX 3 match its ThiefRules.
        Row(dir, "GVars", "BAT_INIT=10 BAT_DAMAGE=1 DFENDBONUS=50 BAT_BREAK=90 BAT_BMODIF=10 BATBOOSTD1=25 "
            + "BATBOOSTD2=50 BATBOOSTD3=75 BATBOOSTD4=100 BATLOWERD1=50 BATLOWERD2=33 BATLOWERI1=50 BAT_ROUND=10 "
            + "INCOME_E=0 INCOME_A=0 INCOME_H=0 INCOME_V=0 CRYSTAL_P=50 SELL_RATIO=50 CONST_URG=0 ROD_COST=g100 "
            + "T_CAPITAL=3 T_CITY1=1 T_CITY2=1 T_CITY3=2 T_CITY4=2 T_CITY5=3 ROD_RANGE=3 T_CAPTURE=1 REGEN_LWAR=10 "
            + "WEAPN_MSTR=0 TALIS_CHRG=5 LDRMAXABIL=3 GAIN_SPELL=0 REGEN_RUIN=0 D_PEACE=0 D_WAR=0 D_NEUTRAL=0 "
            + "D_GOLD=0 D_MK_ALLY=0 D_BK_ALLY=0 D_REF_ALLY=0 D_ATTAK_PC=0 D_ATTAK_SC=0 D_ATTAK_FO=0 D_ROD=0 "
            + "D_NOBLE=0 MORALE_1=0 MORALE_2=0 MORALE_3=0 MORALE_4=0 MORALE_5=0 MORALE_6=0 POISON_S=0 POISON_C=0 "
            + "BRIBE=0 STEAL_RACE=0 STEAL_NEUT=0 RIOT_MIN=1 RIOT_MAX=3 RIOT_DMG=0 BONUS_E=100 BONUS_A=100 "
            + "BONUS_H=100 BONUS_V=100 PROT_1=0 PROT_2=0 PROT_3=0 PROT_4=0 PROT_5=0 PROT_CAP=0 SPLPWR_0=100 "
            + "SPLPWR_1=80 SPLPWR_2=60 SPLPWR_3=40 SPLPWR_4=30 GU_RANGE=5 PA_RANGE=5 LO_RANGE=3 D_BKA_TURN=10 "
            + "D_BKA_CHNC=5 SPY_DISCOV=10");
        const string aiColumns = "CATEGORY B_ISO B_UNITS B_LEADERS B_CAP B_CITIES HP_STAYMIN HP_HEALMIN D_EASY_M D_AVG_M "
            + "D_HARD_M D_VHARD_M D_EASY_XP D_AVG_XP D_HARD_XP D_VHARD_XP I_CITIES_N I_CITIES_R I_CITIES_P I_STACKS_N "
            + "I_STACKS_R I_STACKS_P I_BAGS I_RUINS I_TOWERS I_MERCHANT I_H_UNITS I_H_MERCS I_HEAL I_P_ROD I_A_ROD "
            + "I_N_CITIES I_N_STACK I_TRAINER PCT_FIGHTR PCT_ROD PCT_THIEF L_MIN L_MAX T_MIN T_MAX R_MIN R_MAX";
        // Gives one row per category 0 to 2, with identical values apart from the category.
        object?[] Ai(int category) =>
            [category, 50, 50, 50, 50, 50, 50, 50, 100, 100, 100, 100, 100, 100, 100, 100,
             10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 60, 20, 20, 1, 3, 0, 1, 0, 1];
        Table(dir, "GAI", aiColumns, Ai(0), Ai(1), Ai(2));
        // Tables the small game leaves empty.
        foreach (var name in "Gimmu GimmuC Gtransf GDynUpgr Gmodif GmodifL GleaUpg Gbuild Gaction GLmark GItem "
                     .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                     .Concat("GLabi GspellR Tleader GbuiList TAiMsg LmagItm LleadA Lspell GUmodif".Split(' ')))
            Table(dir, name, "");
        // The empty tables above get no fields and no rows. The folder path is returned so that
        // Lazy can keep it.
        return dir;
    }
}
