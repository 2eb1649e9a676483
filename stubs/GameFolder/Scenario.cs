// Stand-in generator for the original game's installed folder: one small made-up scenario (.sg), and a saga chapter of it.
namespace GameFolder;

/// <summary>
/// A 16x16 map, two playable players and the neutrals, each playable one with a 5x5 capital
/// (guardian inside) and a one-unit lord stack inside it, which a new game swaps for the lord's
/// leader. The single scenario adds, within a day's walk of the human's capital, a merchant, a mage
/// tower, a trainer, a mercenary camp, a ruin, a bag, a neutral village and a weak neutral stack;
/// the human's lord carries a wand, a scroll, a banner and an orb, knows a spell and has some mana.
/// The saga chapter (<see cref="Chapter"/>) is the plain two-capital map.
/// </summary>
internal static class Scenario
{
    public const int Size = 16;
    /// <summary>The saga and its chapter; the chapter's id follows its info's (S143IF0000 would give S143SC0000) and
    /// sorts after TWOBANNERS, which stays the game's first scenario.</summary>
    public const string Campaign = "C000CC0002", Chapter = "WB01SC0000";
    private const string Empty = "G000000000";
    private static readonly (int X, int Y)[] Capitals = [(1, 1), (10, 10)];

    /// <summary>The single scenario's sites: id, kind, corner, side.</summary>
    private static readonly (string Id, string What, int X, int Y, int Side)[] Sites =
    [
        ("S143SI0001", "CMidSiteMerchant", 7, 0, 3), ("S143SI0002", "CMidSiteMage", 11, 0, 3),
        ("S143SI0003", "CMidSiteTrainer", 0, 7, 3), ("S143SI0004", "CMidSiteMercs", 0, 11, 3),
        ("S143RU0001", "CMidRuin", 4, 7, 3), ("S143BG0001", "CMidBag", 7, 5, 1), ("S143FT0002", "CMidVillage", 4, 11, 4),
    ];

    /// <summary>The weak neutral stack a human stack can walk into, and its cell.</summary>
    public const string Weak = "S143KC0002";
    private const int WeakX = 8, WeakY = 3;

    /// <summary>Item instances: the lord's wand, scroll, banner and orb, the bag's potion, the ruin's gem.</summary>
    private static readonly (string Id, int Type)[] Items =
        [("S143IM0001", 3), ("S143IM0002", 4), ("S143IM0003", 6), ("S143IM0004", 5), ("S143IM0005", 2), ("S143IM0006", 1)];

    public static byte[] Bytes()
    {
        var sg = new Sg();
        Write(sg, false);
        return sg.Bytes();
    }

    /// <summary>The scenario's objects; the saga chapter is the plain map in smaller blocks (a Scens field holds 191 bytes).</summary>
    public static void Write(IRecords sg, bool saga)
    {
        string info = saga ? "WB01IF0000" : "S143IF0000";
        sg.Object("CScenarioInfo", info, () =>
        {
            sg.Str("INFO_ID", info);
            sg.Str("CAMPAIGN", saga ? Campaign : "");
            sg.Bool("SOURCE_M", false);
            sg.Int("QTY_CITIES", 0);
            sg.Str("NAME", saga ? "First Banner" : "Two Banners");
            sg.Str("DESC", "A small stand-in map: two realms, one river of grass between them.");
            sg.Str("BRIEFING", "Take the other capital.");
            sg.Str("DEBUNKW", "You hold the land.");
            foreach (var tag in new[] { "DEBUNKW2", "DEBUNKW3", "DEBUNKW4", "DEBUNKW5" }) sg.Str(tag, "");
            sg.Str("DEBUNKL", "Your capital has fallen.");
            sg.Str("BRIEFLONG1", "Two lords share a small valley. Only one banner will fly over it.");
            foreach (var tag in new[] { "BRIEFLONG2", "BRIEFLONG3", "BRIEFLONG4", "BRIEFLONG5" }) sg.Str(tag, "");
            sg.Bool("O", false);
            sg.Int("CUR_TURN", 0);
            sg.Int("MAX_UNIT", 5);
            sg.Int("MAX_SPELL", 5);
            sg.Int("MAX_LEADER", 5);
            sg.Int("MAX_CITY", 5);
            sg.Int("MAP_SIZE", Size);
            sg.Int("DIFFSCEN", 1);
            sg.Int("DIFFGAME", 1);
            sg.Str("CREATOR", "stand-in");
            for (int i = 1; i <= 13; i++) sg.Int($"PLAYER_{i}", 0);
            sg.Int("SUGG_LVL", 1);
            sg.Int("MAP_SEED", 20260101);
        });
        sg.Object("CMidgardMap", "S143MP0000", () => sg.Int("MAP_SIZE\0\0", Size));
        int rows = saga ? 4 : 8;
        for (int by = 0; by < Size; by += rows)
            for (int bx = 0; bx < Size; bx += 8)
                sg.Object("CMidgardMapBlock", $"S143MB{by:X2}{bx:X2}", () =>
                {
                    sg.Str("BLOCKID", $"S143MB{by:X2}{bx:X2}");
                    var tiles = new byte[rows * 32];
                    for (int k = 0; k < rows * 8; k++)
                    {
                        int x = bx + k % 8, y = by + k / 8;
                        // own land around each capital (terrain 1 and 4), neutral land elsewhere; all plain
                        tiles[k * 4] = Near(0, x, y) ? (byte)1 : Near(1, x, y) ? (byte)4 : (byte)5;
                    }
                    sg.Blob("BLOCKDATA", tiles);
                });
        sg.Object("CMidgardPlan", "S143PN0000", () =>
        {
            sg.Int("MAP_SIZE\0\0", Size);
            var cells = new List<(int X, int Y, string Id)>();
            for (int c = 0; c < Capitals.Length; c++) cells.AddRange(Square($"S143FT000{c}", Capitals[c].X, Capitals[c].Y, 5));
            if (!saga)
            {
                foreach (var site in Sites) cells.AddRange(Square(site.Id, site.X, site.Y, site.Side));
                cells.Add((WeakX, WeakY, Weak));
            }
            sg.Int("COUNT\0\0\0\0\0", cells.Count);
            foreach (var (x, y, id) in cells)
            {
                sg.Position(x, y);
                sg.Str("ELEMENT", id);
            }
        });
        string[] races = [Tables.Race0, Tables.Race1, Tables.Neutral];
        int[] subraces = [1, 2, 5];
        for (int p = 0; p < 3; p++)
        {
            int player = p;
            bool human = player == 0, rich = human && !saga;
            sg.Object("CMidPlayer", $"S143PL000{p}", () =>
            {
                sg.Str("PLAYER_ID", $"S143PL000{player}");
                sg.Str("NAME_TXT", player == 2 ? "Wildlands" : player == 0 ? "Sunward" : "Ashen");
                sg.Str("DESC_TXT", "");
                sg.Str("LORD_ID", player == 2 ? Empty : Tables.Lord(player, 0));
                sg.Str("RACE_ID", races[player]);
                sg.Str("FOG_ID", $"S143FG000{player}");
                sg.Str("KNOWN_ID", $"S143KS000{player}");
                sg.Str("BUILDS_ID", $"S143PB000{player}");
                sg.Int("FACE", 0);
                sg.Int("QTY_BREAKS", 0);
                sg.Bank("BANK", player == 2 ? 0 : 500, rich ? 50 : 0);
                sg.Bool("IS_HUMAN", human);
                sg.Bank("SPELL_BANK", 0, 0);
                sg.Int("ATTITUDE", 1);
                sg.Int("RESEAR_T", 0);
                sg.Int("CONSTR_T", 0);
                for (int i = 0; i < 3; i++) sg.Str("SPY_N", Empty);
                sg.Str("CAPT_BY", Empty);
                sg.Bool("ALWAYSAI", false);
            });
            sg.Object("CMidSubRace", $"S143SR000{p}", () =>
            {
                sg.Str("SUBRACE_ID", $"S143SR000{player}");
                sg.Int("SUBRACE", subraces[player]);
                sg.Str("PLAYER_ID", $"S143PL000{player}");
                sg.Int("NUMBER", 0);
                sg.Str("NAME_TXT", "");
                sg.Int("BANNER", player);
            });
            sg.Object("CMidgardMapFog", $"S143FG000{p}", () =>
            {
                sg.Int("COUNT\0\0\0\0\0", Size);
                for (int y = 0; y < Size; y++)
                {
                    sg.Int("POS_Y", y);
                    sg.Blob("FOG", Enumerable.Repeat((byte)0xFF, Size / 8).ToArray());
                }
            });
            sg.Object("CPlayerBuildings", $"S143PB000{p}", () => sg.Int("COUNT\0\0\0\0\0", 0));
            sg.Object("CPlayerKnownSpells", $"S143KS000{p}", () =>
            {
                sg.Int("COUNT\0\0\0\0\0", rich ? 1 : 0);
                if (rich) sg.Str("SPELL_ID", Tables.Heal);
            });
        }
        sg.Object("CMidDiplomacy", "S143DP0000", () =>
        {
            sg.Int("COUNT\0\0\0\0\0", 3);
            foreach (var (a, b) in new[] { (0, 1), (0, 4), (1, 4) })
            {
                sg.Int("RACE_1", a);
                sg.Int("RACE_2", b);
                sg.Int("RELATION", 0);
            }
        });
        for (int c = 0; c < 2; c++)
        {
            int race = c;
            var (cx, cy) = Capitals[c];
            sg.Object("CCapital", $"S143FT000{c}", () =>
            {
                City($"S143FT000{race}", race == 0 ? "Sunhold" : "Ashkeep", race, $"S143KC000{race}", cx, cy, ($"S143UN000{race + 2}", 0));
                sg.Int("COUNT\0\0\0\0\0", 0);
                sg.Int("AIPRIORITY", 3);
            });
            string[] carried = race == 0 && !saga ? [.. Items[..4].Select(i => i.Id)] : [];
            Stack($"S143KC000{race}", $"S143UN000{race}", race, cx + 4, cy + 4, $"S143FT000{race}", carried);
        }
        // the two lord-stack units, then the two capital guardians; the single scenario's weak neutral and ruin guard
        (string Type, int Hp, string Name)[] units =
        [
            (Tables.Unit(0, 1), 150, "Aldren"), (Tables.Unit(1, 1), 150, "Morvek"),
            (Tables.Unit(0, 6), 900, ""), (Tables.Unit(1, 6), 900, ""),
            (Tables.Unit(1, 2), 20, ""), (Tables.Unit(1, 4), 60, ""),
        ];
        for (int u = 0; u < (saga ? 4 : units.Length); u++)
        {
            int n = u;
            sg.Object("CMidUnit", $"S143UN000{u}", () =>
            {
                sg.Str("UNIT_ID", $"S143UN000{n}");
                sg.Str("TYPE", units[n].Type);
                sg.Int("LEVEL", 1);
                sg.Int("COUNT\0\0\0\0\0", 0);
                sg.Int("CREATION", 0);
                sg.Str("NAME_TXT", units[n].Name);
                sg.Bool("TRANSF", false);
                sg.Bool("DYNLEVEL", false);
                sg.Int("HP", units[n].Hp);
                sg.Int("XP", 0);
            });
        }
        if (saga) return;
        Stack(Weak, "S143UN0004", 2, WeakX, WeakY, "", []);
        foreach (var (id, type) in Items)
            sg.Object("CMidItem", id, () =>
            {
                sg.Str("ITEM_ID", id);
                sg.Str("ITEM_TYPE", Tables.Item(type));
            });
        foreach (var (id, what, x, y, side) in Sites)
            sg.Object(what, id, () =>
            {
                var (ex, ey) = (x + side - 1, y + side - 1);
                switch (what)
                {
                    case "CMidRuin":
                        sg.Str("RUIN_ID", id);
                        sg.Str("TITLE", "Old Watchtower");
                        sg.Str("DESC", "A broken tower with something still inside.");
                        sg.Int("IMAGE", 0);
                        sg.Position(ex, ey);
                        sg.Bank("CASH", 100, 0);
                        sg.Str("ITEM", "S143IM0006");
                        sg.Str("LOOTER", Empty);
                        sg.Int("AIPRIORITY", 3);
                        sg.Int("COUNT\0\0\0\0\0", 0);
                        sg.Group(id, ("S143UN0005", 0));
                        break;
                    case "CMidBag":
                        sg.Str("BAG_ID", id);
                        sg.Position(ex, ey);
                        sg.Int("IMAGE", 0);
                        sg.Int("AIPRIORITY", 3);
                        sg.Int("COUNT\0\0\0\0\0", 1);
                        sg.Str("ITEM_ID", "S143IM0005");
                        break;
                    case "CMidVillage":
                        City(id, "Ferndale", 2, Empty, ex, ey);
                        sg.Int("COUNT\0\0\0\0\0", 0);
                        sg.Int("AIPRIORITY", 3);
                        sg.Str("PROTECT_B", Empty);
                        sg.Int("REGEN_B", 0);
                        sg.Int("MORALE", 0);
                        sg.Int("GROWTH_T", 0);
                        sg.Int("SIZE", 1);
                        foreach (var tag in new[] { "P_O_UN", "P_O_HE", "P_O_HU", "P_O_DW" }) sg.Bool(tag, false);
                        sg.Int("RIOT_T", 0);
                        break;
                    default:
                        Site(id, what, ex, ey);
                        break;
                }
            });

        void City(string id, string name, int owner, string stack, int x, int y, params (string Unit, int Pos)[] guards)
        {
            sg.Str("CITY_ID", id);
            sg.Str("NAME_TXT", name);
            sg.Str("DESC_TXT", "");
            sg.Str("OWNER", $"S143PL000{owner}");
            sg.Str("SUBRACE", $"S143SR000{owner}");
            sg.Str("STACK", stack);
            sg.Position(x, y);
            sg.Group(id, guards);
        }

        void Stack(string id, string leader, int owner, int x, int y, string inside, string[] items) => sg.Object("CMidStack", id, () =>
        {
            sg.Group(id, (leader, 2));
            sg.Int("COUNT\0\0\0\0\0", items.Length);
            foreach (var item in items) sg.Str("ITEM_ID", item);
            sg.Str("STACK_ID", id);
            sg.Str("SRCTMPL_ID", Empty);
            sg.Str("LEADER_ID", leader);
            sg.Bool("LEADR_ALIV", true);
            sg.Position(x, y);
            sg.Int("MORALE", 0);
            sg.Int("MOVE", 20);
            sg.Int("FACING", 0);
            foreach (var slot in new[] { "BANNER", "TOME", "BATTLE1", "BATTLE2", "ARTIFACT1", "ARTIFACT2", "BOOTS" })
                sg.Str(slot, Empty);
            sg.Str("OWNER", $"S143PL000{owner}");
            sg.Str("INSIDE", inside.Length > 0 ? inside : Empty);
            sg.Str("SUBRACE", $"S143SR000{owner}");
            sg.Bool("INVISIBLE", false);
            sg.Bool("AI_IGNORE", false);
            sg.Int("UPGCOUNT", 0);
            // the lords go about their business, the neutral stands
            sg.Int("ORDER", owner == 2 ? 2 : 1);
            sg.Str("ORDER_TARG", Empty);
            sg.Int("AIORDER", owner == 2 ? 2 : 1);
            sg.Str("AIORDERTAR", Empty);
            sg.Int("AIPRIORITY", 3);
            sg.Int("CREAT_LVL", 1);
            sg.Int("NBBATTLE", 0);
        });

        // a merchant's stock and the kinds it buys, a tower's spells, a camp's units; nobody has visited yet
        void Site(string id, string what, int x, int y)
        {
            sg.Str("SITE_ID", id);
            sg.Int("IMG_ISO", 0);
            sg.Str("IMG_INTF", "");
            sg.Str("TXT_TITLE", what switch
            {
                "CMidSiteMerchant" => "Mira's Wares", "CMidSiteMage" => "Glass Tower", "CMidSiteTrainer" => "Drill Yard",
                _ => "Free Swords",
            });
            sg.Str("TXT_DESC", "");
            sg.Position(x, y);
            sg.Str("VISITER", Empty);
            sg.Int("AIPRIORITY", 3);
            switch (what)
            {
                case "CMidSiteMerchant":
                    foreach (var tag in new[] { "BUY_ARMOR", "BUY_JEWEL", "BUY_WEAPON", "BUY_BANNER", "BUY_POTION", "BUY_SCROLL", "BUY_WAND", "BUY_VALUE" })
                        sg.Bool(tag, true);
                    sg.Int("QTY_ITEM", 2);
                    foreach (var (type, count) in new[] { (1, 2), (2, 3) })
                    {
                        sg.Str("ITEM_ID", Tables.Item(type));
                        sg.Int("ITEM_COUNT", count);
                    }
                    sg.Bool("MISSION", false);
                    break;
                case "CMidSiteMage":
                    sg.Int("QTY_SPELL", 1);
                    sg.Str("SPELL_ID", Tables.Fire);
                    break;
                case "CMidSiteMercs":
                    sg.Int("QTY_UNIT", 2);
                    foreach (var unit in new[] { Tables.Unit(0, 4), Tables.Unit(0, 9) })
                    {
                        sg.Str("UNIT_ID", unit);
                        sg.Int("UNIT_LEVEL", 1);
                        sg.Bool("UNIT_UNIQ", false);
                    }
                    break;
            }
            sg.Int("COUNT\0\0\0\0\0", 0);
        }
    }

    /// <summary>The cells of a square object with its corner at x, y.</summary>
    private static IEnumerable<(int, int, string)> Square(string id, int x, int y, int side) =>
        Enumerable.Range(0, side * side).Select(k => (x + k % side, y + k / side, id));

    /// <summary>On a capital's 5x5 square or one cell around it.</summary>
    private static bool Near(int c, int x, int y) =>
        x >= Capitals[c].X - 1 && x <= Capitals[c].X + 5 && y >= Capitals[c].Y - 1 && y <= Capitals[c].Y + 5;
}
