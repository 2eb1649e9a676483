/*
 * Gathers the game's rule tables from a rules directory into one read-only object that play logic
 * consults. Load reads the dbf tables and passes four loader results to the private constructor,
 * which derives the per-unit move, scout and upgrade-building maps. The remaining properties are
 * filled in by the object initializer. Most string-keyed maps ignore case. The query methods first
 * resolve a unit type id to its global id through TryGlobal, then look it up in the rules, extras,
 * economy or dynamic-upgrade tables. When a lookup fails they return a default such as 0, "", -1
 * or null instead of throwing.
 */
using D2.Data.Battle;
using D2.Data.Dbf;
using D2.Data.Magic;
using D2.Data.Map;
using D2.Rules.Magic;
using D2.Rules.Map;
using D2.Rules.Battle;
using D2.Rules.Units;
using static D2.Data.Battle.RulesLoader;

namespace D2.Data.Play;

/// <summary>Everything play logic needs, loaded once.</summary>
public sealed class GameBook
{
    /// <summary>
    /// Lord id → Glord.CATEGORY. It is private and read only through LordCategory.
    /// </summary>
    private IReadOnlyDictionary<string, int> Lords { get; init; } = new Dictionary<string, int>();
    /// <summary>
    /// For each race, its LEADER_1–LEADER_4 and NOBLE ids in that column order. Empty cells and
    /// "g000000000" are dropped, so a list can be shorter than five or empty.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> RaceLeaders { get; private init; }
        = new Dictionary<string, IReadOnlyList<string>>();
    /// <summary>
    /// Only rows with SEX_M set are kept. Names are grouped by race and trimmed, and keep their
    /// table order.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> LeaderNames { get; private init; }
        = new Dictionary<string, IReadOnlyList<string>>();
    /// <summary>
    /// PROT_1 to PROT_5 from GVars, so index 0 holds PROT_1.
    /// </summary>
    public IReadOnlyList<int> AiCityArmor { get; private init; } = [];
    public LandQuotas Land { get; private init; } = LandQuotas.Vanilla;
    public IReadOnlySet<string> MountainLandmarks { get; private init; } = new HashSet<string>();
    /// <summary>
    /// Each lord's building ids are sorted case-insensitively, not kept in table order.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> LordBuildings { get; private init; }
        = new Dictionary<string, IReadOnlyList<string>>();
    /// <summary>
    /// Until Load assigns it, this holds empty cost tables and a zero bank.
    /// </summary>
    public TreasuryRules Treasury { get; private init; } = new(new Dictionary<string, UnitCosts>(), Bank.Zero, new Dictionary<string, int>());
    /// <summary>
    /// This and the other int-keyed AI maps are keyed by a GAI.dbf CATEGORY. A repeated category
    /// makes ToDictionary throw during Load.
    /// </summary>
    public IReadOnlyDictionary<int, AiWeights> AiWeights { get; private init; } = new Dictionary<int, AiWeights>();
    public IReadOnlyDictionary<int, AiStrategicRules.AiLeaderShares> AiLeaderShares { get; private init; }
        = new Dictionary<int, AiStrategicRules.AiLeaderShares>();
    public IReadOnlyDictionary<int, int> AiTacticPurseShare { get; private init; } = new Dictionary<int, int>();
    public IReadOnlyDictionary<int, IReadOnlyDictionary<AiStepType, int>> AiBudgetBases { get; private init; }
        = new Dictionary<int, IReadOnlyDictionary<AiStepType, int>>();
    public IReadOnlyDictionary<int, int> AiStayMinHp { get; private init; } = new Dictionary<int, int>();
    public IReadOnlyDictionary<int, int> AiHealMinHp { get; private init; } = new Dictionary<int, int>();
    /// <summary>
    /// Until Load assigns it, this holds four 100s and four zeros.
    /// </summary>
    public AiCheatRules AiCheats { get; private init; } = new([100, 100, 100, 100], new int[4]);
    /// <summary>Race →enroll building id (Gunits.ENROLL_B) for its sideshow units.</summary>
    private IReadOnlyDictionary<string, string> Sideshow { get; init; } = new Dictionary<string, string>();
    /// <summary>
    /// The properties initialized here hold only until Load overwrites them.
    /// </summary>
    public IReadOnlyList<LeaderUpgrade> LeaderUpgrades { get; private init; } = [];
    public IReadOnlyDictionary<string, IReadOnlyList<int>> InnateAbilities { get; private init; }
        = new Dictionary<string, IReadOnlyList<int>>();
    public IReadOnlyDictionary<string, Spell> Spells { get; private init; } = new Dictionary<string, Spell>();
    public IReadOnlyDictionary<string, Item> Items { get; private init; } = new Dictionary<string, Item>();
    /// <summary>Spell id → the AI's grouping (Gspells.AI_CAT).</summary>
    public IReadOnlyDictionary<string, int> SpellAiCategory { get; private init; } = new Dictionary<string, int>();
    /// <summary>
    /// Per lord, the spells it can research with their research cost, in table order. RESEARCH is
    /// parsed with Bank.Parse.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<(string Spell, Bank Research)>> LordResearch { get; private init; }
        = new Dictionary<string, IReadOnlyList<(string, Bank)>>();
    /// <summary>Spell id → its race's RACE_TYPE, for scroll icons.</summary>
    private IReadOnlyDictionary<string, int> SpellRaceType { get; init; } = new Dictionary<string, int>();
    public DiplomacyRules Diplomacy { get; private init; } = DiplomacyRules.Vanilla;
    public ThiefRules Thieves { get; private init; } = ThiefRules.Vanilla;
    public int SpyDiscovery { get; private init; } = 10;
    /// <summary>Ranges out from a guarded cell (GVars.GU_RANGE).</summary>
    public int GuardRange { get; private init; } = 5;
    /// <summary>… out from a stack's square (GVars.PA_RANGE).</summary>
    public int PartyRange { get; private init; } = 5;
    /// <summary>… out from a city or ruin before it is spotted (GVars.LO_RANGE).</summary>
    public int LocationRange { get; private init; } = 3;
    /// <summary>The chance-of-alliance-break roll each turn (GVars.D_BKA_TURN / D_BKA_CHNC).</summary>
    public (int Turn, int ChancePercent) AllianceBreak { get; private init; } = (10, 5);
    /// <summary>
    /// IsElf compares against this value, and ItemIcon maps race type 5 to the elf scroll icon.
    /// </summary>
    public const int ElfRaceType = 5;
    private const int HumanRace = 0;
    /// <summary>
    /// Keyed "RACE_ID|MSG_CAT". A row with MSG_CAT 2 for race R lands under "R|2", and AiMessages
    /// rebuilds that key from the enum's integer value.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlyList<string>> Messages { get; init; }
        = new Dictionary<string, IReadOnlyList<string>>();
    /// <summary>Global spell-power percentage by tier 0‑4 (GVars.SPLPWR_0–4).</summary>
    public IReadOnlyList<int> SpellPower { get; private init; } = [100, 80, 60, 40, 30];
    /// <summary>Starting gold percentage by difficulty (GVars.BONUS_E/A/H/V).</summary>
    public IReadOnlyList<int> StartBankPercent { get; private init; } = [100, 100, 100, 100];

    /// <summary>
    /// Each dbf file is read once here. Repeated ids in a table keyed with ToDictionary (Glord,
    /// Grace, Gspells, GAI) make Load throw rather than pick one.
    /// </summary>
    public static GameBook Load(string rulesDir)
    {
        // Only the first GVars row is used; the scalar settings below all come from it.
        var gvars = GameTables.Read(rulesDir, "GVars.dbf").Rows[0];
        // The GAI rows are kept once and reused for the four AI maps built below.
        IReadOnlyList<DbfRow> ai = GameTables.Read(rulesDir, "GAI.dbf").Rows;
        // The constructor runs first with the four loader results. The initializer then sets the
        // private-init properties, which is allowed because it sits inside the class.
        var book = new GameBook(
            RulesLoader.Load(rulesDir),
            RulesLoader.LoadExtras(rulesDir),
            EconomyLoader.Load(rulesDir),
            EconomyLoader.LoadVars(rulesDir))
        {
            Lords = GameTables.Read(rulesDir, "Glord.dbf").Rows
                .ToDictionary(r => r.GetString("LORD_ID"), r => r.GetInt("CATEGORY"),
                    StringComparer.OrdinalIgnoreCase),
            RaceLeaders = GameTables.Read(rulesDir, "Grace.dbf").Rows
                .ToDictionary(r => r.GetString("RACE_ID"),
                    r => (IReadOnlyList<string>)new[]
                    {
                        "LEADER_1", "LEADER_2", "LEADER_3", "LEADER_4", "NOBLE",
                    }.Select(r.GetString).Where(id => id.Length > 0
                        && !id.Equals("g000000000", StringComparison.OrdinalIgnoreCase)).ToList(),
                    StringComparer.OrdinalIgnoreCase),
            LeaderNames = GameTables.Read(rulesDir, "Tleader.dbf").Rows.Where(r => r.GetBool("SEX_M"))
                .GroupBy(r => r.GetString("RACE_ID"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key,
                    g => (IReadOnlyList<string>)g.Select(r => r.GetString("TEXT").Trim()).ToList(),
                    StringComparer.OrdinalIgnoreCase),
            LordBuildings = GameTables.Read(rulesDir, "GbuiList.dbf").Rows
                .GroupBy(r => r.GetString("LORD_ID"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key,
                    g => (IReadOnlyList<string>)g.Select(r => r.GetString("BUILD_ID"))
                        .OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToList(),
                    StringComparer.OrdinalIgnoreCase),
            AiCheats = EconomyLoader.LoadAiCheats(rulesDir),
            AiWeights = EconomyLoader.LoadAiWeights(rulesDir),
            AiLeaderShares = EconomyLoader.LoadAiLeaderShares(rulesDir),
            AiTacticPurseShare = ai.ToDictionary(r => r.GetInt("CATEGORY"), r => r.GetInt("B_ISO")),
            AiBudgetBases = ai.ToDictionary(r => r.GetInt("CATEGORY"),
                r => (IReadOnlyDictionary<AiStepType, int>)new Dictionary<AiStepType, int>
                {
                    // Only these four step types get a budget base. AiStepType values not listed
                    // are absent from each inner map.
                    [AiStepType.HireUnit] = r.GetInt("B_UNITS"),
                    [AiStepType.HireLeader] = r.GetInt("B_LEADERS"),
                    [AiStepType.Capital] = r.GetInt("B_CAP"),
                    [AiStepType.GrowCities] = r.GetInt("B_CITIES"),
                }),
            AiStayMinHp = ai.ToDictionary(r => r.GetInt("CATEGORY"), r => r.GetInt("HP_STAYMIN")),
            AiHealMinHp = ai.ToDictionary(r => r.GetInt("CATEGORY"), r => r.GetInt("HP_HEALMIN")),
            Sideshow = GameTables.Read(rulesDir, "Gunits.dbf").Rows
                .Where(r => r.GetInt("UNIT_CAT") == 0 && r.GetInt("BRANCH") == UnitBranch.Fighter
                    && (r.GetString("PREV_ID").Length == 0
                        || r.GetString("PREV_ID").Equals("g000000000", StringComparison.OrdinalIgnoreCase))
                    && r.GetString("ENROLL_B").Length > 0
                    && !r.GetString("ENROLL_B").Equals("g000000000", StringComparison.OrdinalIgnoreCase))
                .GroupBy(r => r.GetString("RACE_ID"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().GetString("ENROLL_B"),
                    StringComparer.OrdinalIgnoreCase),
            Treasury = EconomyLoader.LoadTreasury(rulesDir),
            LeaderUpgrades = ModifierLoader.LoadLeaderUpgrades(rulesDir),
            Spells = SpellLoader.Load(rulesDir),
            Items = ItemLoader.Load(rulesDir),
            SpellAiCategory = GameTables.Read(rulesDir, "Gspells.dbf").Rows
                .ToDictionary(r => r.GetString("SPELL_ID"), r => r.GetInt("AI_CAT"),
                    StringComparer.OrdinalIgnoreCase),
            LordResearch = GameTables.Read(rulesDir, "GspellR.dbf").Rows
                .GroupBy(r => r.GetString("LORD_ID"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key,
                    g => (IReadOnlyList<(string, Bank)>)g.Select(r =>
                        (r.GetString("SPELL_ID"), Bank.Parse(r.GetString("RESEARCH")))).ToList(),
                    StringComparer.OrdinalIgnoreCase),
            SpellRaceType = SpellRaces(rulesDir),
            InnateAbilities = EquipLoader.LoadInnateAbilities(rulesDir),
            Diplomacy = EconomyLoader.LoadDiplomacy(rulesDir),
            AllianceBreak = (gvars.GetInt("D_BKA_TURN"), gvars.GetInt("D_BKA_CHNC")),
            GuardRange = gvars.GetInt("GU_RANGE"),
            PartyRange = gvars.GetInt("PA_RANGE"),
            LocationRange = gvars.GetInt("LO_RANGE"),
            Thieves = EconomyLoader.LoadThieves(rulesDir),
            SpyDiscovery = gvars.GetInt("SPY_DISCOV"),
            SpellPower = [.. Enumerable.Range(0, 5).Select(i => gvars.GetInt($"SPLPWR_{i}"))],
            Messages = GameTables.Read(rulesDir, "TAiMsg.dbf").Rows
                .GroupBy(r => $"{r.GetString("RACE_ID")}|{r.GetInt("MSG_CAT")}",
                    StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key,
                    g => (IReadOnlyList<string>)g.Select(r => r.GetString("TEXT").Trim()).ToList(),
                    StringComparer.OrdinalIgnoreCase),
            StartBankPercent = [gvars.GetInt("BONUS_E"), gvars.GetInt("BONUS_A"),
                gvars.GetInt("BONUS_H"), gvars.GetInt("BONUS_V")],
            AiCityArmor = [.. Enumerable.Range(1, 5).Select(i => gvars.GetInt($"PROT_{i}"))],
            AiCapitalArmor = gvars.GetInt("PROT_CAP"),
            Land = EconomyLoader.LoadLand(rulesDir),
            MountainLandmarks = EconomyLoader.LoadMountainLandmarks(rulesDir),
        };
        // From here on, no member of the book changes.
        return book;
    }

    /// <summary>Models don't carry the spell table's race ids.</summary>
    private static Dictionary<string, int> SpellRaces(string rulesDir)
    {
        // Race id → RACE_TYPE, used to give each lord's spells that lord's race type.
        Dictionary<string, int> raceType = GameTables.Read(rulesDir, "Grace.dbf").Rows
            .ToDictionary(r => r.GetString("RACE_ID"), r => r.GetInt("RACE_TYPE"),
                StringComparer.OrdinalIgnoreCase);
        // The research table is grouped by lord again. Only the spell ids are kept here, without
        // their costs.
        Dictionary<string, List<string>> raceSpells = GameTables.Read(rulesDir, "GspellR.dbf").Rows
            .GroupBy(r => r.GetString("LORD_ID"), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(r => r.GetString("SPELL_ID")).ToList(),
                StringComparer.OrdinalIgnoreCase);
        // Spell id → race type. It ignores case, like the other spell-keyed maps.
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Walks lords in Glord order, because a spell's race type comes from the lord that offers
        // it.
        foreach (DbfRow l in GameTables.Read(rulesDir, "Glord.dbf").Rows)
        {
            // A lord with an unknown race or no research rows adds nothing.
            if (!raceType.TryGetValue(l.GetString("RACE_ID"), out int type)
                || !raceSpells.TryGetValue(l.GetString("LORD_ID"), out List<string>? spells)) continue;
            // TryAdd keeps the first lord's race type when several lords offer the same spell.
            foreach (string spell in spells)
                result.TryAdd(spell, type);
        }
        return result;
    }

    /// <summary>
    /// The three unit maps are built from extras.Units, keyed by each unit's Id. A repeated Id
    /// throws.
    /// </summary>
    private GameBook(GameRules rules, RulesExtras extras, EconomyRules economy, MapVariables vars)
    {
        Rules = rules;
        Extras = extras;
        Economy = economy;
        Vars = vars;
        UpgradeBuilding = extras.Units.Values
            .ToDictionary(u => u.Id, u => u.UpgradeBuildingId, StringComparer.OrdinalIgnoreCase);
        MoveByType = extras.Units.Values.ToDictionary(u => u.Id, u => u.Move,
            StringComparer.OrdinalIgnoreCase);
        ScoutByType = extras.Units.Values.ToDictionary(u => u.Id, u => u.Scout,
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Lord category — Glord.CATEGORY; -1 for an unknown lord.</summary>
    public int LordCategory(string lordId) =>
        Lords.TryGetValue(lordId, out int cat) ? cat : -1;
    public EconomyRules Economy { get; }
    public MapVariables Vars { get; }
    /// <summary>
    /// Unit id → Move from extras. Unlike the query methods, these maps take global ids directly
    /// and do no TryGlobal resolution.
    /// </summary>
    public IReadOnlyDictionary<string, int> MoveByType { get; }
    public IReadOnlyDictionary<string, int> ScoutByType { get; }
    public GameRules Rules { get; }
    public RulesExtras Extras { get; }
    /// <summary>Unit type → the building that upgrades it (UNITS.UPGRADE_B).</summary>
    public IReadOnlyDictionary<string, string> UpgradeBuilding { get; }
    /// <summary>Capital protection for AI players (GVars.PROT_CAP).</summary>
    public int AiCapitalArmor { get; private init; }

    /// <summary>
    /// Returns "" when the id cannot be resolved or has no extras row.
    /// </summary>
    public string RaceOf(string typeId) =>
        TryGlobal(typeId, out string global, out _) && Extras.Units.TryGetValue(global, out UnitExtra? e)
            ? e.Race : "";

    /// <summary>
    /// An unresolved type gives "" from RaceOf. The race lookup then misses and the result is
    /// false.
    /// </summary>
    public bool IsElf(string typeId) =>
        Economy.Races.TryGetValue(RaceOf(typeId), out RaceInfo? r) && r.RaceType == ElfRaceType;
    /// <summary>
    /// Built in Load from Gunits rows with UNIT_CAT 0, the Fighter branch, no previous unit and a
    /// real ENROLL_B. The first such row per race wins. Unknown races get "".
    /// </summary>
    public string SideshowBuilding(string raceId) => Sideshow.GetValueOrDefault(raceId, "");

    /// <summary>The icon name for an item; a spell scroll's is named after its spell's race.</summary>
    public string ItemIcon(string itemType)
    {
        // Null throws before any lookup. An empty string simply falls through to the non-scroll
        // path.
        ArgumentNullException.ThrowIfNull(itemType);
        // Unknown items and non-scroll items use their own id upper-cased, so "abc" becomes "ABC".
        if (!Items.TryGetValue(itemType, out Item? i) || i.Category != ItemCategory.Scroll)
            return itemType.ToUpperInvariant();
        // A scroll whose spell has no race type counts as 0 and so gets SCROLLHU. Race types 4, 6
        // and above get "".
        int raceType = SpellRaceType.TryGetValue(i.SpellId, out int t) ? t : 0;
        return raceType switch
        {
            0 => "SCROLLHU", 1 => "SCROLLUN", 2 => "SCROLLHE", 3 => "SCROLLDW", 5 => "SCROLLEL",
            _ => "",
        };
    }

    /// <summary>
    /// An unknown race or category yields an empty list, never null.
    /// </summary>
    public IReadOnlyList<string> AiMessages(string raceId, AiMessage category) =>
        Messages.GetValueOrDefault($"{raceId}|{(int)category}") ?? [];

    /// <summary>Resolves a unit type id to its global type id and level.</summary>
    public bool TryGlobal(string implId, out string globalId, out int level)
    {
        // Out values start as the input id and level 0, which is what a caller sees for an id
        // found in neither source.
        globalId = implId; level = 0;
        // An id present in Rules.Units is already global, so only its level needs filling in.
        if (Rules.Units.TryGetValue(implId, out UnitType? own))
        { level = own.Level; return true; }
        // With no Generator, the ?. yields null, which is not true, so the result is false.
        return Rules.Generator?.TryDecode(implId, out globalId, out level) == true;
    }

    /// <summary>A unit advanced to a level, with its real statistics.</summary>
    public GrownUnit? Grown(string typeId, int level)
    {
        // All three lookups must succeed. A type missing from either rules or extras gives null.
        if (!TryGlobal(typeId, out string global, out _)
            || !Rules.Units.TryGetValue(global, out UnitType? type)
            || !Extras.Units.TryGetValue(global, out UnitExtra? extra)) return null;
        // Math.Max keeps a requested level below the type's base level at the base. For example,
        // base 2 and request 1 grow the unit at level 2.
        return UnitGrowth.Of(type, extra.DynUpgLevel, Math.Max(level, type.Level),
            Upgrade(extra.DynUpg1Id), Upgrade(extra.DynUpg2Id), extra.Regen, extra.Move);
    }

    /// <summary>
    /// Unknown types report 0 XP to the next level.
    /// </summary>
    public int XpNextOf(string typeId, int level) => Grown(typeId, level)?.Type.XpNext ?? 0;

    /// <summary>A type's asking price, at whatever level it already stands at.</summary>
    public Bank? HirePrice(string typeId, int level)
    {
        // Returns null when the type is unresolved or has no hire or extras row. The level passed
        // in goes straight to HireCost.
        if (!TryGlobal(typeId, out string global, out _)
            || !Economy.Hire.TryGetValue(global, out UnitHire? hire)
            || !Extras.Units.TryGetValue(global, out UnitExtra? extra)) return null;
        // Missing or empty dynamic-upgrade ids reach HireCost as null rows.
        return D2.Rules.Map.Economy.HireCost(hire, level, extra.DynUpgLevel, DynRow(extra.DynUpg1Id), DynRow(extra.DynUpg2Id));
    }

    /// <summary>
    /// An empty id, or one missing from DynUpgrades, yields null.
    /// </summary>
    private DynUpgrade? DynRow(string id) =>
        id.Length > 0 && Extras.DynUpgrades.TryGetValue(id, out DynUpgrade? d) ? d : null;

    /// <summary>Negotiation value of a unit type at the given level.</summary>
    public int NegotiateOf(string typeId, int level)
    {
        // Unknown types are worth 0.
        if (!TryGlobal(typeId, out string global, out _)
            || !Extras.Units.TryGetValue(global, out UnitExtra? extra)
            || !Rules.Units.TryGetValue(global, out UnitType? t)) return 0;
        // At or below the base level, the base negotiation value applies unchanged.
        if (level <= t.Level) return extra.Negotiate;
        // StepsFor splits the levels gained between the two dynamic upgrades, with DynUpgLevel as
        // the switch-over level.
        GrowthSteps steps = UnitGrowth.StepsFor(t.Level, extra.DynUpgLevel, level);
        // Each step adds its upgrade's Negotiate. With a base of 10, steps 2 and 1, and upgrades
        // of 3 and 5, the result is 10 + 6 + 5 = 21.
        return extra.Negotiate + steps.First * UpgradeNegotiate(extra.DynUpg1Id) + steps.Second * UpgradeNegotiate(extra.DynUpg2Id);
    }

    /// <summary>
    /// False when the type is unresolved, as well as when it is not water-only.
    /// </summary>
    public bool WaterOnlyOf(string typeId) =>
        TryGlobal(typeId, out string global, out _) && Extras.Units.TryGetValue(global, out UnitExtra? e) && e.WaterOnly;

    /// <summary>UNITS.SUBRACE; 0 for an unknown type.</summary>
    public int SubraceOf(string typeId) =>
        TryGlobal(typeId, out string global, out _) && Extras.Units.TryGetValue(global, out UnitExtra? e)
            ? e.Subrace : 0;

    /// <summary>Turns of upkeep a temporary unit runs for; 0 for a permanent one.</summary>
    public int LifeTimeOf(string typeId) =>
        TryGlobal(typeId, out string global, out _) && Extras.Units.TryGetValue(global, out UnitExtra? e)
            ? e.LifeTime : 0;

    /// <summary>UNITS.UNIT_CAT; null for an unknown type.</summary>
    public int? CategoryOf(string typeId) =>
        TryGlobal(typeId, out string global, out _) && Extras.Units.TryGetValue(global, out UnitExtra? e)
            ? e.Category : null;

    /// <summary>
    /// Same lookup as DynRow, used by Grown. An empty or unknown id gives null, which UnitGrowth
    /// receives as no upgrade.
    /// </summary>
    private DynUpgrade? Upgrade(string id) =>
        id.Length > 0 && Extras.DynUpgrades.TryGetValue(id, out DynUpgrade? d) ? d : null;
    /// <summary>
    /// A missing upgrade contributes 0 per step, so NegotiateOf falls back to the base value plus
    /// whichever upgrade exists.
    /// </summary>
    private int UpgradeNegotiate(string dyn) =>
        dyn.Length > 0 && Extras.DynUpgrades.TryGetValue(dyn, out DynUpgrade? d) ? d.Negotiate : 0;

    /// <summary>UNITS.LEADER_CAT; 0 for an unknown type.</summary>
    public int LeaderCategoryOf(string typeId) =>
        TryGlobal(typeId, out string global, out _) && Extras.Units.TryGetValue(global, out UnitExtra? e)
            ? e.LeaderCategory : 0;
}
