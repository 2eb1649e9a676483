/*
 * Declares, as data, the field layouts of the saved-scenario object classes. Each class name maps
 * to a ClassLayout holding a table name, a key column (either may be null) and an ordered list of
 * ops built from typed field names. Shared fragments such as Group, City, Items, Site and Visitors
 * are spliced into several layouts, so editing one fragment changes every class that uses it.
 * Event conditions and effects are keyed by a numeric category and handed to Switch ops inside
 * MidEvent. Conditions and Effects must stay declared above Classes, because static field
 * initializers run in textual order and Classes reads both while it is being built.
 */
using D2.Data.Dbf;

namespace D2.Data.Sg;

/// <summary>
/// Holds no mutable state once the type is initialized. Classes is the only public member, and the
/// private helpers exist to shorten its initializer.
/// </summary>
internal static class SagaLayouts
{
    private static Op S(string m) => new Str(m);
    /// <summary>
    /// Int counterpart of S, used for numeric columns such as positions, counts, levels and
    /// priorities.
    /// </summary>
    private static Op I(string m) => new Int(m);
    /// <summary>
    /// Bool counterpart of S. MidEvent also passes it as a method group to Select, which turns its
    /// fourteen flag names into ops in one step.
    /// </summary>
    private static Op B(string m) => new Bool(m);

    /// <summary>
    /// Six unit slots, UNIT_0 to UNIT_5, followed by their six POS ints, all wrapped in one From op
    /// on SUGroup keyed by GROUP_ID. The result is a one-element array so that it can be spread. As
    /// an expression-bodied property it builds a fresh array on every read, so City, MidStack and
    /// MidRuin each get their own copy. MidStack places it first and MidRuin places it last.
    /// </summary>
    private static Op[] Group => [new From("SUGroup", "GROUP_ID",
        [S("GROUP_ID"), S("UNIT_0"), S("UNIT_1"), S("UNIT_2"), S("UNIT_3"), S("UNIT_4"), S("UNIT_5"),
         I("POS_0"), I("POS_1"), I("POS_2"), I("POS_3"), I("POS_4"), I("POS_5")])];
    /// <summary>
    /// Leading fields shared by Capital and MidVillage, which both use SFort: identity, text,
    /// owner, subrace, stack and map position, with Group appended at the end. Both layouts then
    /// add Items and AIPRIORITY, and MidVillage continues with its own fields after that.
    /// </summary>
    private static Op[] City =>
        [S("CITY_ID"), S("NAME_TXT"), S("DESC_TXT"), S("OWNER"), S("SUBRACE"), S("STACK"), I("POS_X"), I("POS_Y"), .. Group];
    /// <summary>
    /// A nested list on SInventr keyed by INV_ID, with one ITEM_ID per element. It is a single op
    /// rather than an array, so layouts insert it as one element instead of spreading it. Capital,
    /// MidVillage, MidStack and MidBag use it.
    /// </summary>
    private static Op Items => new ListOf("SInventr", "INV_ID", [S("ITEM_ID")]);
    /// <summary>
    /// The nine-field prefix shared by the four SSite classes. Each class adds its own list or
    /// flags after these fields and ends with Visitors, so MidSiteTrainer is just this prefix plus
    /// Visitors.
    /// </summary>
    private static Op[] Site => [S("SITE_ID"), I("IMG_ISO"), S("IMG_INTF"), S("TXT_TITLE"), S("TXT_DESC"),
        I("POS_X"), I("POS_Y"), S("VISITER"), I("AIPRIORITY")];
    /// <summary>
    /// A list on SSiteV keyed by SITE_ID, where each element carries the site id and one VISITER.
    /// It comes after the site-specific fields in every site layout. MidRuin uses the same pair of
    /// fields inline, on SRuinV.
    /// </summary>
    private static Op Visitors => new ListOf("SSiteV", "SITE_ID", [S("SITE_ID"), S("VISITER")]);
    /// <summary>
    /// Element fields shared by the two lists in MidSpellCast, SCSpell and SCWand. Because Cast is
    /// a property, each ListOf receives its own array.
    /// </summary>
    private static Op[] Cast => [S("PLAYER_ID"), S("ORIGIN"), I("TURN_STOP")];

    // Sinfo.MAP_SIZE — the grid size snapshot blocks iterate over.
    private static int MapSize(ScensTables t, string scen) => t.Rows("Sinfo", scen).Single().GetInt("MAP_SIZE");

    /// <summary>
    /// Per-category field lists for SEvCond rows, chosen by the CATEGORY column through the Switch
    /// op in MidEvent. The keys are 0, 2 to 12 and 14 to 18. For example, a row with CATEGORY 8 is
    /// laid out as ID_PLAYER1, ID_PLAYER2 and then the int DIPLOMACY. Category 18 holds seven ints,
    /// MISC_INT to MISC_INT7.
    /// </summary>
    private static readonly Dictionary<int, Op[]> Conditions = new()
    {
        [0] = [I("FREQUENCY")],                                  // Cond_Init_Turn
        [2] = [S("ID_LOC")],                                     // Cond_Enter_Location
        [3] = [S("ID_CITY")],                                    // Cond_City_Has_Building
        [4] = [S("ID_CITY")],                                    // Cond_City_Was_Captured
        [5] = [S("ID_STACK")],                                   // Cond_Stack_Has_Item
        [6] = [S("TYPE_ITEM")],                                  // Cond_Player_Has_Item
        [7] = [S("TYPE_ITEM"), S("ID_STACK")],                   // Cond_Player_Gets_Item
        [8] = [S("ID_PLAYER1"), S("ID_PLAYER2"), I("DIPLOMACY")],// Cond_Diplomacy_Changed
        [9] = [S("ID_PLAYER1"), S("ID_PLAYER2")],                // Cond_Peace_Broken
        [10] = [S("ID_RUIN")],                                   // Cond_Ruin_Visited
        [11] = [I("PCT_LAND")],                                  // Cond_Land_Acquired
        [12] = [S("ID_SITE")],                                   // SITE_was_visited
        [14] = [S("ID_STACK"), S("ID_LOC")],                     // Cond_Stack_Enters_Location
        [15] = [S("ID_STACK"), S("ID_CITY")],                    // Cond_Stack_Enters_City
        [16] = [S("TYPE_ITEM"), S("ID_LOC")],                    // Cond_Item_Enters_Location
        [17] = [S("ID_STACK"), I("MISC_INT")],                   // Cond_Stack_Has_X_Gold
        [18] = [I("MISC_INT"), I("MISC_INT2"), I("MISC_INT3"), I("MISC_INT4"),
                I("MISC_INT5"), I("MISC_INT6"), I("MISC_INT7")], // Cond_Player_N_Items
    };

    /// <summary>
    /// Per-category field lists for SEvEffec rows, keyed 0 to 23 without gaps. The Switch in
    /// MidEvent chooses among them by CATEGORY, and that Switch is also passed a one-op list
    /// holding the int NUM. Category 13 nests its own ListOf on SEvUnfog keyed by EVENT_ID, with
    /// EVENT_ID and PLAYER fields, placed between ID_LOC and ENABLE. As an example, CATEGORY 12
    /// yields two player ids, then an int DIPLOMACY, then a bool ENABLE, in that order.
    /// </summary>
    private static readonly Dictionary<int, Op[]> Effects = new()
    {
        [0] = [B("WIN_SCEN"), S("ID_PLAYER1")],                  // Loose_Scenario
        [1] = [S("ID_STKTEMP"), S("ID_LOC")],                    // Create_Stack
        [2] = [S("TYPE_SPELL"), S("ID_PLAYER1")],                // Create_Item
        [3] = [S("TYPE_SPELL"), S("ID_LOC"), S("ID_PLAYER1")],   // Create_Item_In_World
        [4] = [S("ID_STACK"), S("ID_PLAYER1"), B("FIRST_ONLY"), B("PLAY_ANIM")], // Hide_Garr_Player
        [5] = [S("ID_STACK")],                                   // Remove_Stack
        [6] = [S("ID_STACK"), B("FIRST_ONLY")],                  // Remove_Item_Garr
        [7] = [S("ID_EVENT"), B("ENABLE")],                      // Enable_Disable_Event
        [8] = [S("TYPE_SPELL")],                                 // Remove_Item_Player
        [9] = [I("GIVETO"), S("TYPE_ITEM")],                     // Give_Item
        [10] = [S("ID_STKTEMP"), S("ID_LOC"), B("BOOLVALUE")],   // Create_Undead
        [11] = [S("ID_PLAYER1"), S("ID_PLAYER2"), B("PERMALLI")],// Alliance_Player
        [12] = [S("ID_PLAYER1"), S("ID_PLAYER2"), I("DIPLOMACY"), B("ENABLE")],  // Diplomacy
        [13] = [S("ID_LOC"), new ListOf("SEvUnfog", "EVENT_ID", [S("EVENT_ID"), S("PLAYER")]),
                B("ENABLE"), I("NUMVALUE")],                     // Unfog_Location
        [14] = [S("ID_LOC")],                                    // Create_Landmark
        [15] = [S("ID_LMARK"), B("BOOLVALUE")],                  // Pop_Up_Convo
        [16] = [S("OBJECT_TXT")],                                // Send_Io
        [17] = [S("POPUP_TXT"), S("MUSIC"), S("SOUND"), S("IMAGE"), S("IMAGE2"), B("LEFT_SIDE"),
                S("POPUP_SHOW"), B("BOOLVALUE")],                // Print
        [18] = [S("ID_STACK"), S("ORDER_TARG"), B("FIRST_ONLY"), I("ORDER")], // Order
        [19] = [S("TYPE_ITEM"), B("TRIG_ONLY")],                 // Destroy_Item
        [20] = [S("ID_STACK"), B("FIRST_ONLY")],                 // Hide_Garr_Neutr
        [21] = [S("ID_LMARK"), S("TYPE_LMARK")],                 // Landmark_Set_Type
        [22] = [S("ID_LOC"), I("LOOKUP"), I("NUMVALUE")],        // Unfog_Location_Own
        [23] = [I("LOOKUP"), I("NUMVALUE"), I("NUMVALUE2")],     // Diplomacy_All
    };

    /// <summary>
    /// Maps each class name to its layout. Entries with a null table and key describe classes made
    /// only of lists or counts. Capital and MidVillage share SFort, and the four site classes share
    /// SSite. Ranges generate some names: PLAYER_1 to PLAYER_13 in ScenarioInfo, and in
    /// MidStackTemplate UNIT_0, UNIT_0_LVL and so on through UNIT_5_LVL, followed by POS_0 to
    /// POS_5. MidUnit's When predicate reads TRANSF from the current row and defaults to false when
    /// there is no row. MidgardPlan and MidgardMap count via MapSize, whose Single call throws
    /// unless exactly one Sinfo row matches. TurnSummary's count is always 0.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, ClassLayout> Classes = new Dictionary<string, ClassLayout>
    {
        ["ScenarioInfo"] = new("Sinfo", "INFO_ID",
        [
            S("INFO_ID"), S("CAMPAIGN"), B("SOURCE_M"), I("QTY_CITIES"), S("NAME"), S("DESC"),
            S("BRIEFING"), S("DEBUNKW"), S("DEBUNKW2"), S("DEBUNKW3"), S("DEBUNKW4"), S("DEBUNKW5"), S("DEBUNKL"),
            S("BRIEFLONG1"), S("BRIEFLONG2"), S("BRIEFLONG3"), S("BRIEFLONG4"), S("BRIEFLONG5"),
            B("O"), I("CUR_TURN"), I("MAX_UNIT"), I("MAX_SPELL"), I("MAX_LEADER"), I("MAX_CITY"),
            I("MAP_SIZE"), I("DIFFSCEN"), I("DIFFGAME"), S("CREATOR"),
            .. Enumerable.Range(1, 13).Select(k => I($"PLAYER_{k}")),
            I("SUGG_LVL"), I("MAP_SEED"),
        ]),
        ["MidMountains"] = new(null, null,
        [
            new ListOf("SMounts", null, [I("ID_MOUNT"), I("SIZE_X"), I("SIZE_Y"), I("POS_X"), I("POS_Y"), I("IMAGE"), I("RACE")]),
        ]),
        ["MidPlayer"] = new("Splayer", "PLAYER_ID",
        [
            S("PLAYER_ID"), S("NAME_TXT"), S("DESC_TXT"), S("LORD_ID"), S("RACE_ID"), S("FOG_ID"), S("KNOWN_ID"),
            S("BUILDS_ID"), I("FACE"), I("QTY_BREAKS"), new Money("BANK"), B("IS_HUMAN"), new Money("SPELL_BANK"),
            I("ATTITUDE"), I("RESEAR_T"), I("CONSTR_T"), S("SPY_1"), S("SPY_2"), S("SPY_3"), S("CAPT_BY"),
            B("ALWAYSAI"), S("EXMAPID1"), I("EXMAPTURN1"), S("EXMAPID2"), I("EXMAPTURN2"), S("EXMAPID3"), I("EXMAPTURN3"),
        ]),
        ["MidUnit"] = new("SUnit", "UNIT_ID",
        [
            S("UNIT_ID"), S("TYPE"), I("LEVEL"), new ListOf("SUnitM", "UNIT_ID", [S("MODIF_ID")]), I("CREATION"),
            S("NAME_TXT"), B("TRANSF"),
            new When(c => c.Row?.GetBool("TRANSF") ?? false,
                [S("ORIGTYPEID"), B("KEEP_HP"), I("ORIG_XP"), I("HP_BEFORE"), I("HP_BEF_MAX")]),
            B("DYNLEVEL"), I("HP"), I("XP"),
        ]),
        ["MidgardMapBlock"] = new("SMapBlck", "BLOCKID", [S("BLOCKID"), new Binary("BLOCKDATA")]),
        ["Capital"] = new("SFort", "CITY_ID", [.. City, Items, I("AIPRIORITY")]),
        ["MidVillage"] = new("SFort", "CITY_ID",
        [
            .. City, Items, I("AIPRIORITY"), S("PROTECT_B"), I("REGEN_B"), I("MORALE"), I("GROWTH_T"), I("SIZE"),
            B("P_O_UN"), B("P_O_HE"), B("P_O_HU"), B("P_O_DW"), B("P_O_EL"), I("RIOT_T"),
        ]),
        ["MidgardMapFog"] = new(null, null,
        [
            new ListOf("Sfog", "FOG_ID", [I("POS_Y"), new Binary("FOG")]),
        ]),
        ["MidDiplomacy"] = new(null, null,
        [
            new ListOf("SRel", null, [I("RACE_1"), I("RACE_2"), I("RELATION")]),
        ]),
        ["MidgardPlan"] = new(null, null,
        [
            new Count((t, s, _) => MapSize(t, s)),
            new ListOf("SMapEl", null, [I("POS_X"), I("POS_Y"), S("ELEMENT")]),
        ]),
        ["MidScenVariables"] = new(null, null, [new ListOf("SVars", null, [I("ID"), S("NAME"), I("VALUE")])]),
        ["MidStack"] = new("Sstack", "STACK_ID",
        [
            .. Group, Items, S("STACK_ID"), S("SRCTMPL_ID"),
            S("LEADER_ID"), B("LEADR_ALIV"), I("POS_X"), I("POS_Y"), I("MORALE"), I("MOVE"), I("FACING"),
            S("BANNER"), S("TOME"), S("BATTLE1"), S("BATTLE2"), S("ARTIFACT1"), S("ARTIFACT2"), S("BOOTS"),
            S("OWNER"), S("INSIDE"), S("SUBRACE"),
            B("INVISIBLE"), B("AI_IGNORE"), I("UPGCOUNT"), I("ORDER"), S("ORDER_TARG"), I("AIORDER"),
            S("AIORDERTAR"), I("AIPRIORITY"), I("CREAT_LVL"), I("NBBATTLE"),
        ]),
        ["MidStackTemplate"] = new("SStkTemp", "ID",
        [
            S("ID"), S("OWNER"), S("LEADER"), I("LEADER_LVL"), S("NAME_TXT"), S("ORDER_TARG"),
            S("SUBRACE"), I("ORDER"),
            .. Enumerable.Range(0, 6).SelectMany(k => new Op[] { S($"UNIT_{k}"), I($"UNIT_{k}_LVL") }),
            .. Enumerable.Range(0, 6).Select(k => I($"POS_{k}")),
            B("USE_FACING"), I("FACING"), new ListOf("SStkTemM", "TEMPLAT_ID", [I("UNIT_POS"), S("MODIF_ID")]), I("AIPRIORITY"),
        ]),
        ["MidgardMap"] = new(null, null, [new Count((t, s, _) => MapSize(t, s))]),
        ["MidItem"] = new("SItem", "ITEM_ID", [S("ITEM_ID"), S("ITEM_TYPE")]),
        ["MidTalismanCharges"] = new(null, null,
        [
            new ListOf("STalisCh", null, [S("ID_TALIS"), I("CHARGES")]),
        ]),
        ["MidSpellEffects"] = new(null, null,
        [
            new ListOf("SSEffec", null, [S("UNIT_ID"), S("ORIGIN_ID"), S("MODIF_ID"), S("CASTER_ID"), I("TURN_STOP")]),
        ]),
        ["MidSubRace"] = new("SSubRace", "SUBRACE_ID",
        [
            S("SUBRACE_ID"), I("SUBRACE"), S("PLAYER_ID"), I("NUMBER"), S("NAME_TXT"), I("BANNER"),
        ]),
        ["PlayerKnownSpells"] = new(null, null,
            [new ListOf("Sspell", "KSPELLS_ID", [S("SPELL_ID")])]),
        ["PlayerBuildings"] = new(null, null,
            [new ListOf("SBuild", "BLIST_ID", [S("BUILD_ID")])]),
        ["TurnSummary"] = new(null, null, [new Count((_, _, _) => 0)]),
        ["MidRoad"] = new("SRoad", "ROAD_ID",
            [S("ROAD_ID"), I("INDEX"), I("VAR"), I("POS_X"), I("POS_Y")]),

        ["MidSiteMage"] = new("SSite", "SITE_ID", [.. Site, new ListOf("SMage", "SITE_ID", [S("SPELL_ID")], "QTY_SPELL"), Visitors]),
        ["MidSiteMercs"] = new("SSite", "SITE_ID", [.. Site, new ListOf("SMercs", "SITE_ID", [S("UNIT_ID"), I("UNIT_LEVEL"), B("UNIT_UNIQ")], "QTY_UNIT"), Visitors]),
        ["MidSiteMerchant"] = new("SSite", "SITE_ID", [.. Site,
            B("BUY_ARMOR"), B("BUY_JEWEL"), B("BUY_WEAPON"), B("BUY_BANNER"), B("BUY_POTION"), B("BUY_SCROLL"), B("BUY_WAND"), B("BUY_VALUE"),
            new ListOf("SMerch", "SITE_ID", [S("ITEM_ID"), I("ITEM_COUNT")], "QTY_ITEM"), B("MISSION"), Visitors]),
        ["MidSiteTrainer"] = new("SSite", "SITE_ID", [.. Site, Visitors]),
        ["MidRuin"] = new("SRuin", "RUIN_ID",
            [S("RUIN_ID"), S("TITLE"), S("DESC"), I("IMAGE"), I("POS_X"), I("POS_Y"), new Money("CASH"), S("ITEM"), S("LOOTER"), I("AIPRIORITY"),
             new ListOf("SRuinV", "RUIN_ID", [S("RUIN_ID"), S("VISITER")]), .. Group]),
        ["MidCrystal"] = new("SCrys", "CRYSTAL_ID", [S("CRYSTAL_ID"), I("RESOURCE"), I("POS_X"), I("POS_Y"), I("AIPRIORITY")]),
        ["MidLandmark"] = new("SLmark", "LMARK_ID", [S("LMARK_ID"), S("TYPE"), I("POS_X"), I("POS_Y"), S("DESC_TXT")]),
        ["MidBag"] = new("SBag", "BAG_ID", [S("BAG_ID"), I("POS_X"), I("POS_Y"), I("IMAGE"), I("AIPRIORITY"), Items]),
        ["MidLocation"] = new("SLoc", "LOC_ID", [S("LOC_ID"), I("POS_X"), I("POS_Y"), S("NAME_TXT"), I("RADIUS")]),
        ["MidEvent"] = new("SEvent", "ID",
            [S("ID"), S("NAME_TXT"),
             .. new[] { "HUMAN", "DWARF", "UNDEAD", "HERETIC", "NEUTRAL", "ELF",
                        "VERHUMAN", "VERDWARF", "VERUNDEAD", "VERHERETIC", "VERNEUTRAL", "VERELF",
                        "ENABLED", "OCCUR_ONCE" }.Select(B),
             I("CHANCE"), I("ORDER"),
             new ListOf("SEvCond", "ID", [new Switch("CATEGORY", Conditions)], "COND_QTY"),
             new ListOf("SEvEffec", "ID", [new Switch("CATEGORY", Effects, [I("NUM")])], "EFFECT_QTY", "NUM")]),
        ["MidTomb"] = new("STomb", "TOMB_ID",
            [S("TOMB_ID"), I("POS_X"), I("POS_Y"),
             new ListOf("STombE", "TOMB_ID", [S("STACK_OWNR"), S("KILLER"), I("TURN"), S("STACK_NAME")], "QTY_EP")]),
        ["MidStackDestroyed"] = new(null, null,
            [new ListOf("SStkDstr", null, [S("ID_STACK"), S("ID_KILLER"), S("SRCTMPL_ID")])]),
        ["MidRod"] = new("SRod", "ROD_ID", [S("ROD_ID"), S("OWNER"), I("POS_X"), I("POS_Y")]),
        ["MidQuestLog"] = new(null, null,
            [new ListOf("SQLog", null, [S("ID_PLAYER"), I("SEQ_NUM"), I("CUR_TURN"), I("TYPE"), S("ID_EVENT"), I("EFF_NUM")])]),
        ["MidSpellCast"] = new(null, null,
            [new ListOf("SCSpell", null, Cast), new ListOf("SCWand", null, Cast)]),
    };
}
