// Stand-in generator for the original game's installed folder: the Globals tables, with made-up content.
namespace GameFolder;

/// <summary>Two playable races (type 0 and 1) and the neutrals, three lords and nine units a race, a summoned
/// sprite, seven items, two spells and a leader skill.</summary>
internal static class Tables
{
    public const string Race0 = "G000RR0000", Race1 = "G000RR0001", Neutral = "G000RR0004";
    private const string Empty = "G000000000";
    private const string Cost = "g{0:0000}:r0000:y0000:e0000:w0000:b0000";

    private static string Gold(int gold) => string.Format(Cost, gold);

    /// <summary>Unit ids of a race: 1-3 leaders (warrior, scout, mage), 4 fighter, 5 archer, 6 guardian, 7 thief,
    /// 8 rod planter, 9 summoner.</summary>
    public static string Unit(int race, int n) => $"G000UU00{race}{n}";

    /// <summary>What the summoner calls up: a neutral sprite.</summary>
    public const string Sprite = "G000UU0090";

    /// <summary>Items: a gem, a healing potion, a wand, a scroll, an orb, a banner and a horn (a special battle item).</summary>
    public static string Item(int n) => $"G000IG000{n}";

    public const string Heal = "G000SS0001", Fire = "G000SS0002", Skill = "G000UM0001", BannerMod = "G000UM0002";

    public static string Lord(int race, int category) => $"G000LR000{race * 3 + category}";

    public static IEnumerable<(string File, Dbf Table)> All()
    {
        yield return ("Gattacks.dbf", Attacks());
        yield return ("Gunits.dbf", Units());
        yield return ("GVars.dbf", Vars());
        yield return ("Gimmu.dbf", new Dbf("UNIT_ID:C10 IMMUNITY:N3 IMMUNECAT:N3"));
        yield return ("GimmuC.dbf", new Dbf("UNIT_ID:C10 IMMUNITY:N3 IMMUNECAT:N3"));
        yield return ("Gtransf.dbf", new Dbf("ATTACK_ID:C10 TRANSF_ID:C10").Row($"ATTACK_ID=G000AA0005|TRANSF_ID={Sprite}"));
        yield return ("GDynUpgr.dbf", new Dbf("UPGRADE_ID:C10 ENROLL_C:C40 HIT_POINT:N5 ARMOR:N5 REGEN:N5 XP_KILLED:N5 XP_NEXT:N5 "
            + "MOVE:N5 NEGOTIATE:N5 DAMAGE:N5 HEAL:N5 INITIATIVE:N5 POWER:N5")
            .Row($"UPGRADE_ID=G000UG0001|ENROLL_C={Gold(10)}|HIT_POINT=10|XP_KILLED=5|XP_NEXT=50|DAMAGE=5"));
        // the skill adds a fifth to the leader's hit points (NUMBER 2 would make PERCENT a flat amount),
        // the banner 10 armour to its stack
        yield return ("Gmodif.dbf", new Dbf("MODIF_ID:C10 SOURCE:N3 DESC_TXT:C10")
            .Row($"MODIF_ID={Skill}|SOURCE=0|DESC_TXT=X900TG0602").Row($"MODIF_ID={BannerMod}|SOURCE=0|DESC_TXT=X900TG0416"));
        yield return ("GmodifL.dbf", new Dbf("BELONGS_TO:C10 TYPE:N3 PERCENT:N5 NUMBER:N5 ABILITY:N3 IMMUNITY:N3 IMMUNECAT:N3 MOVE:N3 IMMUNITYC:N3 IMMUNECATC:N3")
            .Row($"BELONGS_TO={Skill}|TYPE=6|PERCENT=20|NUMBER=0").Row($"BELONGS_TO={BannerMod}|TYPE=5|NUMBER=10"));
        var skills = new Dbf("BELONGS_TO:C10 MODIF_ID:C10 MIN_LEVEL:N3 PRIORITY:N3 NAME_TXT:C10 DESC_TXT:C10");
        for (int lord = 0; lord < 6; lord++)
            skills.Row($"BELONGS_TO=G000LR000{lord}|MODIF_ID={Skill}|MIN_LEVEL=1|PRIORITY=1|NAME_TXT=X900TG0601|DESC_TXT=X900TG0602");
        yield return ("GleaUpg.dbf", skills);
        yield return ("Glord.dbf", Lords());
        yield return ("Grace.dbf", Races());
        // leaders use wands and scrolls (7), banners (9) and orbs (14); the warrior also weapons and armour (8)
        var abilities = new Dbf("UNIT_ID:C10 L_ABILITY:N3");
        for (int race = 0; race < 2; race++)
            foreach (var (n, ability) in new[] { (1, 7), (1, 8), (1, 9), (1, 14), (2, 14), (3, 7), (3, 14) })
                abilities.Row($"UNIT_ID={Unit(race, n)}|L_ABILITY={ability}");
        yield return ("GLabi.dbf", abilities);
        var items = new Dbf("ITEM_ID:C10 ITEM_CAT:N3 NAME_TXT:C10 DESC_TXT:C10 VALUE:C40 MOD_EQUIP:C10 MOD_POTION:C10 "
            + "HP_POTION:N5 SPELL_ID:C10 CASTING:C40 ATTACK_ID:C10 UNIT_ID:C10");
        (int Cat, int Gold, string Payload)[] kinds =
        [
            (10, 200, ""), (5, 50, "HP_POTION=50"), (9, 300, $"SPELL_ID={Heal}|CASTING=g0000:r0000:y0005:e0000:w0000:b0000"),
            (8, 100, $"SPELL_ID={Fire}"), (11, 250, "ATTACK_ID=G000AA0006"), (3, 300, $"MOD_EQUIP={BannerMod}"), (14, 0, "ATTACK_ID=G000AA0003"),
        ];
        for (int i = 0; i < kinds.Length; i++)
            items.Row($"ITEM_ID={Item(i + 1)}|ITEM_CAT={kinds[i].Cat}|NAME_TXT=X900TG040{i + 1}|DESC_TXT=X900TG041{i + 1}|"
                + $"VALUE={Gold(kinds[i].Gold)}|{kinds[i].Payload}");
        yield return ("GItem.dbf", items);
        yield return ("Gspells.dbf", new Dbf("SPELL_ID:C10 CATEGORY:N3 LEVEL:N3 CASTING_C:C40 BUY_C:C40 AREA:N3 MODIF_ID:C10 UNIT_ID:C10 "
            + "RESTORE_M:N3 DAMAGE_SRC:N3 DAMAGE_QTY:N5 HEAL_QTY:N5 GROUND_CAT:N3 WARD1:C10 WARD2:C10 WARD3:C10 WARD4:C10 AI_CAT:N3 "
            + "NAME_TXT:C10 DESC_TXT:C10 MODIF_TXT:C10")
            .Row($"SPELL_ID={Heal}|CATEGORY=2|LEVEL=1|CASTING_C=g0000:r0000:y0010:e0000:w0000:b0000|BUY_C={Gold(100)}|AREA=1|"
                + "HEAL_QTY=30|AI_CAT=0|NAME_TXT=X900TG0501|DESC_TXT=X900TG0511")
            .Row($"SPELL_ID={Fire}|CATEGORY=0|LEVEL=1|CASTING_C=g0000:r0010:y0000:e0000:w0000:b0000|BUY_C={Gold(150)}|AREA=1|"
                + "DAMAGE_SRC=4|DAMAGE_QTY=20|AI_CAT=0|NAME_TXT=X900TG0502|DESC_TXT=X900TG0512"));
        yield return ("GAI.dbf", Ai());
        // a village of each level for each race: its sight, healing and the price to grow it
        var cities = new Dbf("RACE_ID:C10 SIZE:N3 SCOUT:N3 REGEN_F:N3 PROTECTION:C10 GROWTH:C40 RES_M:N3");
        foreach (var race in new[] { Race0, Race1, Neutral })
            for (int size = 1; size <= 5; size++)
                cities.Row($"RACE_ID={race}|SIZE={size}|SCOUT=2|REGEN_F={size * 5}|PROTECTION={Empty}|GROWTH={Gold(size * 100)}|RES_M=0");
        yield return ("GcityInf.dbf", cities);
        yield return ("Gbuild.dbf", Buildings());
        // the thief's fourteen actions, each with an even chance
        var actions = new Dbf("CATEGORY:N3 CHANCE:N3 NAME_TXT:C10 DESC_TXT:C10");
        for (int a = 0; a < 14; a++) actions.Row($"CATEGORY={a}|CHANCE=50|NAME_TXT=X900TG08{a:00}|DESC_TXT=X900TG0850");
        yield return ("Gaction.dbf", actions);
        yield return ("GLmark.dbf", new Dbf("LMARK_ID:C10 NAME_TXT:C10 CX:N3 CY:N3 MOUNTAIN:L1"));
        yield return ("GMabi.dbf", new Dbf("UNIT_ID:C10 ABILITY:N3"));
        yield return ("LleadA.dbf", new Dbf("ID:N3 TEXT:C30").Row("ID=7|TEXT=L_WAND_SCROLL_USE").Row("ID=8|TEXT=L_WEAPON_ARMOR_USE")
            .Row("ID=9|TEXT=L_BANNER_USE").Row("ID=14|TEXT=L_ORB_USE"));
        yield return ("LmagItm.dbf", new Dbf("ID:N3 TEXT:C30").Row("ID=3|TEXT=L_BANNER").Row("ID=5|TEXT=L_POTION_HEAL")
            .Row("ID=8|TEXT=L_SCROLL").Row("ID=9|TEXT=L_WAND").Row("ID=10|TEXT=L_VALUABLE").Row("ID=11|TEXT=L_ORB").Row("ID=14|TEXT=L_SPECIAL"));
        yield return ("LDthAnim.dbf", new Dbf("ID:N3 TEXT:C30").Row("ID=0|TEXT=L_COMMON"));
        yield return ("LattS.dbf", Names("L_WEAPON", "L_MIND", "L_LIFE", "L_DEATH", "L_FIRE", "L_WATER", "L_EARTH", "L_AIR"));
        yield return ("LAttR.dbf", new Dbf("ID:N3 TEXT:C30").Row("ID=1|TEXT=L_ALL").Row("ID=2|TEXT=L_ANY").Row("ID=3|TEXT=L_ADJACENT"));
        yield return ("LattC.dbf", new Dbf("ID:N3 TEXT:C30").Row("ID=1|TEXT=L_DAMAGE"));
        yield return ("GbuiList.dbf", BuildingLists());
        yield return ("Tleader.dbf", new Dbf("RACE_ID:C10 SEX_M:L1 TEXT:C40")
            .Row($"RACE_ID={Race0}|SEX_M=T|TEXT=Aldren").Row($"RACE_ID={Race0}|SEX_M=T|TEXT=Borin")
            .Row($"RACE_ID={Race0}|SEX_M=F|TEXT=Calla").Row($"RACE_ID={Race1}|SEX_M=T|TEXT=Morvek")
            .Row($"RACE_ID={Race1}|SEX_M=T|TEXT=Skarn").Row($"RACE_ID={Race1}|SEX_M=F|TEXT=Veyla"));
        var research = new Dbf("LORD_ID:C10 SPELL_ID:C10 RESEARCH:C40");
        for (int lord = 0; lord < 6; lord++)
            research.Row($"LORD_ID=G000LR000{lord}|SPELL_ID={Heal}|RESEARCH={Gold(100)}").Row($"LORD_ID=G000LR000{lord}|SPELL_ID={Fire}|RESEARCH={Gold(150)}");
        yield return ("GspellR.dbf", research);
        // a computer lord's chat line for each message category (001 AiMessage), the same for both races
        string[] chat = ["Together we stand.", "You will regret this.", "Our alliance is over.", "You break faith with us.",
            "Let us be allies.", "Your gold is welcome.", "Take this gold.", "A fair trade.", "We refuse this trade.",
            "We will not forget this.", "You lack the gold.", "A generous gift."];
        var messages = new Dbf("RACE_ID:C10 MSG_CAT:N3 TEXT:C200");
        foreach (var race in new[] { Race0, Race1 })
            for (int category = 0; category < chat.Length; category++)
                messages.Row($"RACE_ID={race}|MSG_CAT={category}|TEXT={chat[category]}");
        yield return ("TAiMsg.dbf", messages);
        yield return ("Tglobal.dbf", Texts());
    }

    /// <summary>The campaign tables: the empire's saga, its one chapter the stand-in map.</summary>
    public static IEnumerable<(string File, Dbf Table)> Saga()
    {
        yield return ("CCamp.dbf", new Dbf("CAMP_ID:C10 SKIRMISH:L1 PLAY_RACE:N3 NAME_ID:C10 DESC_ID:C10 CONCLUSION:C10 CANIMPORT:L1")
            .Row($"CAMP_ID={Scenario.Campaign}|SKIRMISH=F|PLAY_RACE=0|NAME_ID=X900TG0701|DESC_ID=X900TG0702|CONCLUSION=X900TG0703|CANIMPORT=F"));
        yield return ("CScen.dbf", new Dbf("CAMP_ID:C10 SCEN_ID:C10 SCEN_NO:N3 SMK_WIN:C10 SMK_LOSE:C10 WAV_WIN:C10 SMK_BRIEF:C10")
            .Row($"CAMP_ID={Scenario.Campaign}|SCEN_ID={Scenario.Chapter}|SCEN_NO=1"));
    }

    private static Dbf Names(params string[] names)
    {
        var t = new Dbf("ID:N3 TEXT:C30");
        for (int i = 0; i < names.Length; i++) t.Row($"ID={i}|TEXT={names[i]}");
        return t;
    }

    private static Dbf Attacks() =>
        new Dbf("ATT_ID:C10 NAME_TXT:C10 DESC_TXT:C10 INITIATIVE:N3 SOURCE:N3 CLASS:N3 POWER:N3 REACH:N3 QTY_HEAL:N5 QTY_DAM:N5 "
            + "LEVEL:N3 ALT_ATTACK:C10 INFINITE:L1 QTY_WARDS:N3 WARD1:C10 WARD2:C10 WARD3:C10 WARD4:C10 CRIT_HIT:L1")
        .Row("ATT_ID=G000AA0001|NAME_TXT=X900TG0101|INITIATIVE=50|SOURCE=0|CLASS=1|POWER=80|REACH=3|QTY_DAM=30|LEVEL=1|INFINITE=F|CRIT_HIT=F")
        .Row("ATT_ID=G000AA0002|NAME_TXT=X900TG0102|INITIATIVE=60|SOURCE=0|CLASS=1|POWER=75|REACH=2|QTY_DAM=20|LEVEL=1|INFINITE=F|CRIT_HIT=F")
        .Row("ATT_ID=G000AA0003|NAME_TXT=X900TG0103|INITIATIVE=40|SOURCE=4|CLASS=1|POWER=80|REACH=1|QTY_DAM=25|LEVEL=1|INFINITE=F|CRIT_HIT=F")
        .Row("ATT_ID=G000AA0004|NAME_TXT=X900TG0104|INITIATIVE=30|SOURCE=0|CLASS=1|POWER=90|REACH=1|QTY_DAM=100|LEVEL=1|INFINITE=F|CRIT_HIT=F")
        .Row("ATT_ID=G000AA0005|NAME_TXT=X900TG0105|INITIATIVE=45|SOURCE=0|CLASS=17|POWER=100|REACH=2|LEVEL=1|INFINITE=F|CRIT_HIT=F")
        .Row("ATT_ID=G000AA0006|NAME_TXT=X900TG0106|INITIATIVE=50|SOURCE=4|CLASS=1|POWER=100|REACH=1|QTY_DAM=30|LEVEL=1|INFINITE=F|CRIT_HIT=F");

    private static Dbf Units()
    {
        var t = new Dbf("UNIT_ID:C10 UNIT_CAT:N3 LEVEL:N3 PREV_ID:C10 RACE_ID:C10 SUBRACE:N3 BRANCH:N3 SIZE_SMALL:L1 SEX_M:L1 "
            + "ENROLL_C:C40 ENROLL_B:C10 NAME_TXT:C10 DESC_TXT:C10 ABIL_TXT:C10 ATTACK_ID:C10 ATTACK2_ID:C10 ATCK_TWICE:L1 "
            + "HIT_POINT:N5 BASE_UNIT:C10 ARMOR:N3 REGEN:N3 REVIVE_C:C40 HEAL_C:C40 TRAINING_C:C40 XP_KILLED:N5 UPGRADE_B:C10 "
            + "XP_NEXT:N5 MOVE:N3 SCOUT:N3 LIFE_TIME:N3 LEADERSHIP:N3 NEGOTIATE:N3 LEADER_CAT:N3 DYN_UPG1:C10 DYN_UPG_LV:N3 "
            + "DYN_UPG2:C10 WATER_ONLY:L1 DEATH_ANIM:N3");
        for (int race = 0; race < 2; race++)
        {
            string raceId = race == 0 ? Race0 : Race1, subrace = race == 0 ? "1" : "2";
            string common = $"LEVEL=1|PREV_ID={Empty}|RACE_ID={raceId}|SUBRACE={subrace}|SEX_M=T|ENROLL_B={Empty}|ATTACK2_ID={Empty}|"
                + $"ATCK_TWICE=F|BASE_UNIT={Empty}|REGEN=0|REVIVE_C={Gold(50)}|HEAL_C={Gold(1)}|TRAINING_C={Gold(10)}|UPGRADE_B={Empty}|"
                + $"LIFE_TIME=0|NEGOTIATE=0|DYN_UPG1=G000UG0001|DYN_UPG_LV=10|DYN_UPG2=G000UG0001|WATER_ONLY=F|DEATH_ANIM=0|ABIL_TXT=X900TG0100";
            (int N, int Cat, int Branch, bool Small, int Gold, string Attack, int Hp, int Armor, int Xp, int Next, int Move, int Scout, int Lead, int LeaderCat)[] rows =
            [
                (1, 2, 5, true, 100, "G000AA0001", 150, 0, 40, 150, 20, 4, 3, 1),
                (2, 2, 5, true, 100, "G000AA0002", 90, 0, 35, 150, 24, 5, 3, 2),
                (3, 2, 5, true, 100, "G000AA0003", 80, 0, 35, 150, 20, 4, 3, 3),
                (4, 0, 0, true, 50, "G000AA0001", 120, 0, 20, 80, 0, 0, 0, 0),
                (5, 0, 1, true, 50, "G000AA0002", 60, 0, 20, 80, 0, 0, 0, 0),
                (6, 8, 0, false, 0, "G000AA0004", 900, 50, 500, 0, 0, 0, 0, 0),
                (7, 1, 5, true, 100, "G000AA0002", 60, 0, 30, 150, 20, 4, 1, 5),
                (8, 2, 5, true, 100, "G000AA0001", 70, 0, 30, 150, 20, 3, 1, 4),
                (9, 0, 2, true, 80, "G000AA0005", 50, 0, 25, 90, 0, 0, 0, 0),
            ];
            foreach (var u in rows)
            {
                string id = Unit(race, u.N), text = $"X900TG{race + 2}{u.N:000}";
                t.Row($"UNIT_ID={id}|UNIT_CAT={u.Cat}|BRANCH={u.Branch}|SIZE_SMALL={(u.Small ? "T" : "F")}|ENROLL_C={Gold(u.Gold)}|"
                    + $"NAME_TXT={text}|DESC_TXT={text}|ATTACK_ID={u.Attack}|HIT_POINT={u.Hp}|ARMOR={u.Armor}|XP_KILLED={u.Xp}|"
                    + $"XP_NEXT={u.Next}|MOVE={u.Move}|SCOUT={u.Scout}|LEADERSHIP={u.Lead}|{(u.LeaderCat > 0 ? $"LEADER_CAT={u.LeaderCat}|" : "")}{common}");
            }
        }
        t.Row($"UNIT_ID={Sprite}|UNIT_CAT=4|LEVEL=1|PREV_ID={Empty}|RACE_ID={Neutral}|SUBRACE=5|BRANCH=0|SIZE_SMALL=T|SEX_M=T|"
            + $"ENROLL_C={Gold(0)}|ENROLL_B={Empty}|NAME_TXT=X900TG0109|DESC_TXT=X900TG0109|ABIL_TXT=X900TG0100|ATTACK_ID=G000AA0002|"
            + $"ATTACK2_ID={Empty}|ATCK_TWICE=F|HIT_POINT=40|BASE_UNIT={Empty}|ARMOR=0|REGEN=0|REVIVE_C={Gold(0)}|HEAL_C={Gold(0)}|"
            + $"TRAINING_C={Gold(0)}|XP_KILLED=10|UPGRADE_B={Empty}|XP_NEXT=0|MOVE=0|SCOUT=0|LIFE_TIME=1|LEADERSHIP=0|NEGOTIATE=0|"
            + $"DYN_UPG1=G000UG0001|DYN_UPG_LV=10|DYN_UPG2=G000UG0001|WATER_ONLY=F|DEATH_ANIM=0");
        return t;
    }

    private static Dbf Vars()
    {
        string cols = "BAT_INIT BAT_DAMAGE DFENDBONUS BAT_BREAK BAT_BMODIF BATBOOSTD1 BATBOOSTD2 BATBOOSTD3 BATBOOSTD4 BATLOWERD1 "
            + "BATLOWERD2 BATLOWERI1 BAT_ROUND INCOME_E INCOME_A INCOME_H INCOME_V CRYSTAL_P SELL_RATIO CONST_URG T_CAPITAL T_CITY1 "
            + "T_CITY2 T_CITY3 T_CITY4 T_CITY5 ROD_RANGE T_CAPTURE REGEN_LWAR WEAPN_MSTR TALIS_CHRG LDRMAXABIL GAIN_SPELL REGEN_RUIN "
            + "D_PEACE D_WAR D_NEUTRAL D_GOLD D_MK_ALLY D_BK_ALLY D_REF_ALLY D_ATTAK_PC D_ATTAK_SC D_ATTAK_FO D_ROD D_NOBLE MORALE_1 "
            + "MORALE_2 MORALE_3 MORALE_4 MORALE_5 MORALE_6 POISON_S POISON_C BRIBE STEAL_RACE STEAL_NEUT RIOT_MIN RIOT_MAX RIOT_DMG "
            + "D_BKA_TURN D_BKA_CHNC GU_RANGE PA_RANGE LO_RANGE SPY_DISCOV SPLPWR_0 SPLPWR_1 SPLPWR_2 SPLPWR_3 SPLPWR_4 BONUS_E "
            + "BONUS_A BONUS_H BONUS_V PROT_1 PROT_2 PROT_3 PROT_4 PROT_5 PROT_CAP";
        int[] values =
        [
            10, 10, 50, 30, 2, 25, 50, 75, 100, 50, 33, 50, 20, 100, 100, 100, 100, 50, 50, 2, 7, 1,
            2, 3, 4, 5, 3, 4, 15, 10, 5, 6, 1, 10,
            100, 33, 66, 50, 100, 10, 50, 66, -7, -10, -15, -5, 10,
            20, 30, 40, 50, 60, 20, 30, 50, 20, 40, 1, 3, 5,
            10, 5, 5, 5, 3, 10, 100, 80, 60, 40, 30, 150,
            100, 75, 50, 10, 20, 30, 40, 50, 60,
        ];
        string[] names = cols.Split(' ');
        if (names.Length != values.Length) throw new InvalidOperationException("GVars: колонок и значений не поровну");
        // ROD_COST is a price, written like the other banks
        return new Dbf(string.Join(' ', names.Select(n => n + ":N5")) + " ROD_COST:C40")
            .Row(string.Join('|', names.Zip(values, (n, v) => $"{n}={v}")) + $"|ROD_COST={Gold(100)}");
    }

    private static Dbf Lords()
    {
        var t = new Dbf("LORD_ID:C10 RACE_ID:C10 CATEGORY:N3 NAME_TXT:C10 DESC_TXT:C10");
        for (int race = 0; race < 2; race++)
            for (int cat = 0; cat < 3; cat++)
                t.Row($"LORD_ID={Lord(race, cat)}|RACE_ID={(race == 0 ? Race0 : Race1)}|CATEGORY={cat}|"
                    + $"NAME_TXT=X900TG00{race * 3 + cat + 10}|DESC_TXT=X900TG00{race * 3 + cat + 20}");
        return t;
    }

    private static Dbf Races()
    {
        var t = new Dbf("RACE_ID:C10 RACE_TYPE:N3 NAME_TXT:C10 PLAYABLE:L1 INCOME:C40 SCOUT:N3 REGEN_H:N3 PROTECTION:C10 "
            + "SOLDIER_1:C10 SOLDIER_2:C10 SOLDIER_3:C10 SOLDIER_4:C10 SOLDIER_5:C10 LEADER_1:C10 LEADER_2:C10 LEADER_3:C10 "
            + "LEADER_4:C10 NOBLE:C10");
        for (int race = 0; race < 2; race++)
            t.Row($"RACE_ID={(race == 0 ? Race0 : Race1)}|RACE_TYPE={race}|NAME_TXT=X900TG000{race + 1}|PLAYABLE=T|INCOME={Gold(100)}|"
                + $"SCOUT=4|REGEN_H=15|PROTECTION={Unit(race, 6)}|SOLDIER_1={Unit(race, 4)}|SOLDIER_2={Unit(race, 5)}|"
                + $"SOLDIER_3={Unit(race, 9)}|SOLDIER_4={Empty}|SOLDIER_5={Empty}|LEADER_1={Unit(race, 1)}|LEADER_2={Unit(race, 2)}|"
                + $"LEADER_3={Unit(race, 3)}|LEADER_4={Unit(race, 8)}|NOBLE={Unit(race, 7)}");
        t.Row($"RACE_ID={Neutral}|RACE_TYPE=4|NAME_TXT=X900TG0003|PLAYABLE=F|INCOME={Gold(0)}|SCOUT=0|REGEN_H=0|PROTECTION={Empty}|"
            + $"SOLDIER_1={Empty}|SOLDIER_2={Empty}|SOLDIER_3={Empty}|SOLDIER_4={Empty}|SOLDIER_5={Empty}|LEADER_1={Empty}|"
            + $"LEADER_2={Empty}|LEADER_3={Empty}|LEADER_4={Empty}|NOBLE={Empty}");
        return t;
    }

    private static Dbf Ai()
    {
        string cols = "B_ISO B_UNITS B_LEADERS B_CAP B_CITIES HP_STAYMIN HP_HEALMIN D_EASY_M D_AVG_M D_HARD_M D_VHARD_M D_EASY_XP "
            + "D_AVG_XP D_HARD_XP D_VHARD_XP I_CITIES_N I_CITIES_R I_CITIES_P I_STACKS_N I_STACKS_R I_STACKS_P I_BAGS I_RUINS "
            + "I_TOWERS I_MERCHANT I_H_UNITS I_H_MERCS I_HEAL I_P_ROD I_A_ROD I_N_CITIES I_N_STACK I_TRAINER PCT_FIGHTR PCT_ROD "
            + "PCT_THIEF L_MIN L_MAX T_MIN T_MAX R_MIN R_MAX";
        int[] values = [25, 40, 30, 20, 10, 50, 30, 50, 100, 150, 200, 50, 100, 150, 200,
            10, 10, 10, 10, 10, 10, 5, 5, 5, 5, 10, 5, 10, 5, 5, 10, 10, 5, 60, 20, 20, 1, 3, 0, 1, 0, 1];
        string[] names = cols.Split(' ');
        if (names.Length != values.Length) throw new InvalidOperationException("GAI: колонок и значений не поровну");
        var t = new Dbf("CATEGORY:N3 " + string.Join(' ', names.Select(n => n + ":N5")));
        for (int cat = 0; cat < 3; cat++)
            t.Row($"CATEGORY={cat}|" + string.Join('|', names.Zip(values, (n, v) => $"{n}={v}")));
        return t;
    }

    private static Dbf Buildings()
    {
        var t = new Dbf("BUILD_ID:C10 CATEGORY:N3 BRANCH:N3 LEVEL:N3 REQUIRED:C10 COST:C40 NAME_TXT:C10 DESC_TXT:C10");
        for (int race = 0; race < 2; race++)
        {
            t.Row($"BUILD_ID=G000BB000{race * 2 + 1}|CATEGORY=0|BRANCH=0|LEVEL=1|REQUIRED={Empty}|COST={Gold(200)}|"
                + $"NAME_TXT=X900TG00{race * 2 + 30}|DESC_TXT=X900TG00{race * 2 + 30}");
            t.Row($"BUILD_ID=G000BB000{race * 2 + 2}|CATEGORY=2|BRANCH=0|LEVEL=1|REQUIRED={Empty}|COST={Gold(300)}|"
                + $"NAME_TXT=X900TG00{race * 2 + 31}|DESC_TXT=X900TG00{race * 2 + 31}");
        }
        return t;
    }

    private static Dbf BuildingLists()
    {
        var t = new Dbf("LORD_ID:C10 BUILD_ID:C10");
        for (int race = 0; race < 2; race++)
            for (int cat = 0; cat < 3; cat++)
                for (int b = 1; b <= 2; b++)
                    t.Row($"LORD_ID={Lord(race, cat)}|BUILD_ID=G000BB000{race * 2 + b}");
        return t;
    }

    /// <summary>Texts the tables and the menu screens name.</summary>
    private static Dbf Texts()
    {
        var t = new Dbf("TXT_ID:C10 TEXT:C200");
        (string Id, string Text)[] texts =
        [
            ("X900TG0001", "Sunward Realm"), ("X900TG0002", "Ashen Court"), ("X900TG0003", "Wildlands"),
            ("X900TG0010", "Archmage"), ("X900TG0011", "Warlord"), ("X900TG0012", "Guildmaster"),
            ("X900TG0013", "Bone Archmage"), ("X900TG0014", "Bone Warlord"), ("X900TG0015", "Bone Guildmaster"),
            ("X900TG0020", "A lord of spells."), ("X900TG0021", "A lord who leads from the front."), ("X900TG0022", "A lord of trade and thieves."),
            ("X900TG0023", "A lord of spells."), ("X900TG0024", "A lord who leads from the front."), ("X900TG0025", "A lord of trade and thieves."),
            ("X900TG0030", "Guild Hall"), ("X900TG0031", "Spell Tower"), ("X900TG0032", "Crypt Guild"), ("X900TG0033", "Bone Tower"),
            ("X900TG0100", ""), ("X900TG0101", "Strike"), ("X900TG0102", "Arrow"), ("X900TG0103", "Flare"), ("X900TG0104", "Sweep"),
            ("X900TG2001", "Knight-Captain"), ("X900TG2002", "Wayfinder"), ("X900TG2003", "Sun Magus"), ("X900TG2004", "Pikeman"),
            ("X900TG2005", "Bowman"), ("X900TG2006", "Sun Warden"),
            ("X900TG3001", "Grave Knight"), ("X900TG3002", "Ghoul Scout"), ("X900TG3003", "Bone Magus"), ("X900TG3004", "Skeleton"),
            ("X900TG3005", "Bone Archer"), ("X900TG3006", "Crypt Warden"),
            ("X900TG0200", "New Game"), ("X900TG0201", "Load Game"), ("X900TG0202", "Options"), ("X900TG0203", "Quit"),
            ("X900TG0204", "Single Player"), ("X900TG0205", "Hotseat"), ("X900TG0206", "Back"), ("X900TG0207", "Next"),
            ("X900TG0208", "Previous"), ("X900TG0209", "Play"), ("X900TG0210", "Continue"), ("X900TG0211", "End Turn"),
            ("X900TG0212", "Intro"), ("X900TG0213", "Credits"), ("X900TG0214", "Campaign"), ("X900TG0215", "Custom Campaign"),
            ("X900TG0216", "Load Skirmish"), ("X900TG0217", "Load Campaign"), ("X900TG0218", "Load Custom Campaign"),
            ("X900TG0219", "OK"), ("X900TG0220", "Cancel"), ("X900TG0221", "Close"), ("X900TG0222", "Save"),
            ("X900TG0223", "Capital"), ("X900TG0224", "Garrison"), ("X900TG0225", "Build"), ("X900TG0226", "Quests"),
            ("X900TG0227", "Report"), ("X900TG0228", "Easy"), ("X900TG0229", "Average"), ("X900TG0230", "Hard"),
            ("X900TG0231", "Very Hard"), ("X900TG0232", "A made-up game folder for tests."), ("X900TG0233", "Warrior"),
            ("X900TG0234", "Mage"), ("X900TG0235", "Diplomat"),
            ("X005TA0479", "This race is not available."), ("X005TA0484", "You have chosen %RACE%."), ("X005TA0830", "Choose your lord"),
            ("X100TA0128", "<"), ("X100TA0129", ">"),
            // the content added for the game's windows: units, attacks, items, spells, the skill and the saga
            ("X900TG2007", "Sun Cutpurse"), ("X900TG2008", "Sun Rodbearer"), ("X900TG2009", "Sun Caller"),
            ("X900TG3007", "Grave Cutpurse"), ("X900TG3008", "Grave Rodbearer"), ("X900TG3009", "Grave Caller"),
            ("X900TG0109", "Sun Sprite"), ("X900TG0105", "Call"), ("X900TG0106", "Flame Burst"),
            ("X900TG0401", "Sun Gem"), ("X900TG0402", "Healing Draught"), ("X900TG0403", "Wand of Mending"), ("X900TG0404", "Scroll of Fire"),
            ("X900TG0405", "Orb of Flame"), ("X900TG0406", "War Banner"), ("X900TG0407", "Thunder Horn"),
            ("X900TG0411", "Worth its weight in gold."), ("X900TG0412", "Heals 50 hit points."), ("X900TG0413", "Casts Mending."),
            ("X900TG0414", "Casts Fire Rain once."), ("X900TG0415", "Bursts into flame in battle."), ("X900TG0416", "+10 armour to the stack."),
            ("X900TG0417", "Its blast strikes one foe."),
            ("X900TG0501", "Mending"), ("X900TG0502", "Fire Rain"), ("X900TG0511", "Heals a stack by 30."), ("X900TG0512", "Burns a stack for 20."),
            ("X900TG0601", "Toughness"), ("X900TG0602", "+20% hit points."),
            ("X900TG0800", "Poison the stack"), ("X900TG0801", "Spy"), ("X900TG0802", "Steal an item"), ("X900TG0803", "Assassinate"),
            ("X900TG0804", "Sow discord"), ("X900TG0805", "Duel"), ("X900TG0806", "Poison the city"), ("X900TG0807", "Steal a spell"),
            ("X900TG0808", "Bribe"), ("X900TG0809", "Steal gold"), ("X900TG0810", "Rob the merchant"), ("X900TG0811", "Rob the tower"),
            ("X900TG0812", "Search the ruin"), ("X900TG0813", "Start a riot"), ("X900TG0850", "A thief's trick."),
            ("X900TG0701", "The Sunward Saga"), ("X900TG0702", "The first banner is raised."), ("X900TG0703", "The valley is yours."),
            // the cards
            ("X005TA0409", "%NAME% of the %RACE%"), ("X005TA0887", "Battles won: %QTY%"), ("X005TA0783", "%NAME%"), ("X005TA0784", "%NAME% (leader)"),
            ("X005TA0429", "%NAME% %RIOT%\\nLevel: %LEVEL%  Race: %RACE%\\nRegeneration: %HP%%"), ("X005TA0690", "(riot)"),
            ("X005TA0095", "Capital"), ("X005TA0663", "%LEVEL%"), ("X005TA0431", "Visitor: %LEADER%"), ("X005TA0619", "No visitor"),
            ("X005TA0432", "Garrison"), ("X005TA0433", "%NAME%, a city of the %RACE%"), ("X005TA0772", "%NAME%, taken from the %RACE%"),
            ("X005TA0186", "%RUINNAME% has been looted."), ("X005TA0187", "%RUINNAME%: nobody knows what is inside."), ("X005TA0171", "A bag of items"),
            ("X005TA0868", "%NAME% (%TYPE%)\\n%DESC%"), ("X005TA0873", "mercenaries"), ("X005TA0874", "mage tower"), ("X005TA0875", "merchant"),
            ("X005TA0876", "trainer"), ("X005TA0869", "%TYPE% %INCOME%\\n%TXT%\\n%TXT2%"), ("X005TA0870", "Free mana source"),
            ("X005TA0871", "Owned mana source"), ("X005TA0341", "It pays its owner daily."), ("X005TA0342", "Nobody holds it."),
            ("X005TA0343", "Hold its land to take it."), ("X005TA0658", "A rod of %NAME%"), ("X005TA0877", "%NAME%"),
            ("X005TA0097", "Here lie:"), ("X005TA0098", "\\n%NAME%%DEFEATED%"), ("X005TA0099", ", defeated by %KILLER%"),
            // unit, item, spell, skill, building and player cards
            ("X005TA0567", "%NAME%"), ("X005TA0422", "%DESC%"), ("X005TA0423", "Level %LEVEL%  XP %XP%\\nHP %HP1%/%HP2%  Armour %ARMOR%\\nImmune: %IMMU%\\nWards: %WARD%"),
            ("X005TA0648", "max"), ("X005TA0649", "%XP1%/%XP2%"), ("X005TA0469", "none"), ("X005TA0424", "%PART1%\\n%PART2%"),
            ("X005TA0787", "Attack: %ATTACK%%SECOND%%ALTATTACK% %TWICE%\\nHits: %HIT%%HIT2%"), ("X005TA0786", "(twice)"),
            ("X005TA0785", " / %ATTACK%"), ("X005TA0829", " or %ATTACK%"), ("X005TA0881", " / %POWER%"),
            ("X005TA0788", "Damage: %DAMAGE%  Source: %SOURCE%%SOURCE2%\\nInitiative: %INIT%  Reach: %REACH%"), ("X005TA0816", " / %SOURCE%"),
            ("X005TA0200", "any"), ("X005TA0201", "adjacent"), ("X005TA0674", "one"), ("X005TA0675", "all"),
            ("X005TA0809", "%LDRSHP%  %AP%  %NBBAT%"), ("X005TA0583", "Leadership %MAX%"), ("X005TA0650", "Moves %AP%"), ("X005TA0737", "Battles %VALUE%"),
            ("X005TA0185", "Leader skills"), ("X005TA0891", "%ABIL%"), ("X005TA0513", "Needs %BUILDING%"), ("X005TA0459", ", "),
            ("X005TA0822", "No upgrade for the %RACE%"), ("X005TA0941", "Grows by experience"),
            ("X005TA0660", "%NAME%\\n%DESC%%CASTCOST%%ITEMCAT%"), ("X005TA0661", "\\nCasting: %CASTCOST%"), ("X005TA0529", "Price: %PRICE%"),
            ("X005TA0653", "%NAME%\\n%DESC%\\n%AREA%\\n%INFO%"), ("X005TA0710", "Area: %AREA%"), ("X005TA0711", "one stack"),
            ("X005TA0712", "%W%x%H%"), ("X005TA0713", "the whole map"), ("X005TA0530", "Price: %COST%"), ("X005TA0496", "Casting cost"),
            ("X005TA0497", "Casting cost:"), ("X005TA0911", "%NAME%\\n%DESC%"), ("X005TA0657", "%NAME%"),
            ("X005TA0065", "Archmage"), ("X005TA0066", "Warlord"), ("X005TA0067", "Guildmaster"),
            // the build window
            ("X005TA0094", "City development"), ("X005TA0120", "Not enough gold."), ("X005TA0239", "One building a day."),
            ("X005TA0240", "Build %NAME% for %PRICE% gold?"), ("X005TA0055", "%QTY% gold"), ("X005TA0449", "%NAME%: %COST%"),
            ("X005TA0307", "Can be built"), ("X005TA0308", "Built"), ("X005TA0310", "Needs an earlier building"), ("X005TA0312", "Another path was taken"),
            ("X005TA0384", "Upgrades to"), ("X005TA0677", "Trains"), ("X005TA0382", "Unit"), ("X005TA0383", "From %NAME%"),
            ("X005TA0282", "You have %NUMBER%"), ("X005TA0381", "%URGENT% ready to upgrade"),
            // stack, items, wands and rods
            ("X005TA0156", "Click a cell next to the stack to drop its items."), ("X005TA0157", "Click a stack next to this one."),
            ("X005TA0284", "Click a cell to plant the rod."), ("X005TA0206", "Available mana"), ("X005TA0617", "Cast %NAME%: pick the target."),
            ("X005TA0283", "You get an item"), ("X005TA0773", "You get a spell"), ("X005TA0774", "You learn a spell"), ("X005TA0516", "%ITEM% x%QTY%"),
            ("X005TA0401", "Nothing was given."), ("X005TA0634", "Items on the ground"), ("X005TA0635", "Drag items between the bag and the ground."),
            // diplomacy, offers and chat
            ("X005TA0324", "Lord %LORDNAME%"), ("X005TA0325", "Choose a lord."), ("X005TA0314", "%LORD% of the %RACE%, %TYPE%\\n%STATE%"),
            ("X005TA0373", "Neutral to %RACE%"), ("X005TA0374", "At war with %RACE%"), ("X005TA0375", "Wary of %RACE%"), ("X005TA0376", "Allied to %RACE%"),
            ("X005TA0289", "%PLAYER% of the %RACE% offers an alliance."), ("X160TA0008", "%PLAYER% of the %RACE% offers to exchange maps."),
            ("X005TA0290", "%PLAYER% of the %RACE% accepts."), ("X005TA0300", "%PLAYER% of the %RACE% refuses."),
            ("X005TA0606", "%NAME% of the %RACE%: %MSG%"), ("X005TA0586", "%PLAYER% of the %RACE% offers %OFFER% for %PRICE% gold."),
            ("X005TA0587", "%PLAYER% of the %RACE% offers the spell %OFFER% for %PRICE% gold."), ("X005TA0329", "Gold for %PLAYER%"),
            ("X005TA0322", "How much gold?"), ("X005TA0330", "Offer to %PLAYER%"), ("X005TA0320", "%NAME% for %PRICE% gold"),
            ("X005TA0321", "%NAME% for %PRICE% gold"), ("X005TA0584", "Trade an item"),
            // thief
            ("X005TA0531", "%NAME%: %DESCRIPTION% (chance %CHANCE%%)"), ("X005TA0545", "%NAME%: %DESCRIPTION%"), ("X005TA0539", "Pick an item to steal."),
            ("X005TA0540", "Pick a spell to steal."), ("X005TA0031", "Failure"), ("X005TA0032", "Success"), ("X005TA0526", "Nothing to do in this city."),
            ("X005TA0527", "Nothing to do with this stack."), ("X005TA0528", "Nothing to do here."),
            // turn, upgrade and end
            ("X005TA0917", "This turn"), ("X005TA0476", "%NAME% has grown: choose a skill."), ("X005TA0292", "Carry over to the next chapter"),
            ("X005TA0293", "The leader who goes on"), ("X005TA0725", "%NAME%, level %LEVEL%, %NBBATTLE% battles"),
            ("X005TA0727", "%NAME% was saved."), ("X005TA0728", "No leader to save."),
            // the briefing
            ("X005TA0832", "%NAME%\\n\\n%BRIEFING%\\n\\nObjective: %OBJECTIVE%"), ("X005TA0517", "%NAME%\\n%DESC%\\nObjective: %OBJECTIVE%"),
        ];
        foreach (var (id, text) in texts) t.Row($"TXT_ID={id}|TEXT={text}");
        return t;
    }
}
