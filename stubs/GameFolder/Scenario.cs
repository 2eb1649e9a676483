// Stand-in generator for the original game's installed folder: one small made-up scenario (.sg).
namespace GameFolder;

/// <summary>
/// A 16x16 map in four 8x8 blocks, two playable players and the neutrals, each playable one with a
/// 5x5 capital (guardian inside) and a one-unit lord stack inside it, which a new game swaps for
/// the lord's leader.
/// </summary>
internal static class Scenario
{
    public const int Size = 16;
    private const string Empty = "G000000000";
    private static readonly (int X, int Y)[] Capitals = [(1, 1), (10, 10)];

    public static byte[] Bytes()
    {
        var sg = new Sg();
        sg.Object("CScenarioInfo", "S143IF0000", () =>
        {
            sg.Str("INFO_ID", "S143IF0000");
            sg.Str("CAMPAIGN", "");
            sg.Bool("SOURCE_M", false);
            sg.Int("QTY_CITIES", 0);
            sg.Str("NAME", "Two Banners");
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
        for (int by = 0; by < Size; by += 8)
            for (int bx = 0; bx < Size; bx += 8)
                sg.Object("CMidgardMapBlock", $"S143MB{by:X2}{bx:X2}", () =>
                {
                    sg.Str("BLOCKID", $"S143MB{by:X2}{bx:X2}");
                    sg.Int("BLOCKDATA", 64 * 4);
                    for (int k = 0; k < 64; k++)
                    {
                        int x = bx + k % 8, y = by + k / 8;
                        // own land around each capital (terrain 1 and 4), neutral land elsewhere; all plain
                        byte terrain = Near(0, x, y) ? (byte)1 : Near(1, x, y) ? (byte)4 : (byte)5;
                        sg.Raw([terrain, 0, 0, 0]);
                    }
                });
        sg.Object("CMidgardPlan", "S143PN0000", () =>
        {
            sg.Int("MAP_SIZE\0\0", Size);
            sg.Int("COUNT\0\0\0\0\0", Capitals.Length * 25);
            for (int c = 0; c < Capitals.Length; c++)
                for (int dy = 0; dy < 5; dy++)
                    for (int dx = 0; dx < 5; dx++)
                    {
                        sg.Position(Capitals[c].X + dx, Capitals[c].Y + dy);
                        sg.Str("ELEMENT", $"S143FT000{c}");
                    }
        });
        string[] races = [Tables.Race0, Tables.Race1, Tables.Neutral];
        int[] subraces = [1, 2, 5];
        for (int p = 0; p < 3; p++)
        {
            int player = p;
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
                sg.Bank("BANK", player == 2 ? 0 : 500, 0);
                sg.Bool("IS_HUMAN", player == 0);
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
                    sg.Int("FOG", Size / 8);
                    sg.Raw(Enumerable.Repeat((byte)0xFF, Size / 8).ToArray());
                }
            });
            sg.Object("CPlayerBuildings", $"S143PB000{p}", () => sg.Int("COUNT\0\0\0\0\0", 0));
            sg.Object("CPlayerKnownSpells", $"S143KS000{p}", () => sg.Int("COUNT\0\0\0\0\0", 0));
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
                sg.Str("CITY_ID", $"S143FT000{race}");
                sg.Str("NAME_TXT", race == 0 ? "Sunhold" : "Ashkeep");
                sg.Str("DESC_TXT", "");
                sg.Str("OWNER", $"S143PL000{race}");
                sg.Str("SUBRACE", $"S143SR000{race}");
                sg.Str("STACK", $"S143KC000{race}");
                sg.Position(cx, cy);
                sg.Group($"S143FT000{race}", ($"S143UN000{race + 2}", 0));
                sg.Int("COUNT\0\0\0\0\0", 0);
                sg.Int("AIPRIORITY", 3);
            });
            sg.Object("CMidStack", $"S143KC000{c}", () =>
            {
                sg.Group($"S143KC000{race}", ($"S143UN000{race}", 2));
                sg.Int("COUNT\0\0\0\0\0", 0);
                sg.Str("STACK_ID", $"S143KC000{race}");
                sg.Str("SRCTMPL_ID", Empty);
                sg.Str("LEADER_ID", $"S143UN000{race}");
                sg.Bool("LEADR_ALIV", true);
                sg.Position(cx + 4, cy + 4);
                sg.Int("MORALE", 0);
                sg.Int("MOVE", 20);
                sg.Int("FACING", 0);
                foreach (var slot in new[] { "BANNER", "TOME", "BATTLE1", "BATTLE2", "ARTIFACT1", "ARTIFACT2", "BOOTS" })
                    sg.Str(slot, Empty);
                sg.Str("OWNER", $"S143PL000{race}");
                sg.Str("INSIDE", $"S143FT000{race}");
                sg.Str("SUBRACE", $"S143SR000{race}");
                sg.Bool("INVISIBLE", false);
                sg.Bool("AI_IGNORE", false);
                sg.Int("UPGCOUNT", 0);
                sg.Int("ORDER", 1);
                sg.Str("ORDER_TARG", Empty);
                sg.Int("AIORDER", 1);
                sg.Str("AIORDERTAR", Empty);
                sg.Int("AIPRIORITY", 3);
                sg.Int("CREAT_LVL", 1);
                sg.Int("NBBATTLE", 0);
            });
        }
        // the two lord-stack units, then the two capital guardians
        (string Type, int Hp, string Name)[] units =
        [
            (Tables.Unit(0, 1), 150, "Aldren"), (Tables.Unit(1, 1), 150, "Morvek"),
            (Tables.Unit(0, 6), 900, ""), (Tables.Unit(1, 6), 900, ""),
        ];
        for (int u = 0; u < units.Length; u++)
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
        return sg.Bytes();
    }

    /// <summary>On a capital's 5x5 square or one cell around it.</summary>
    private static bool Near(int c, int x, int y) =>
        x >= Capitals[c].X - 1 && x <= Capitals[c].X + 5 && y >= Capitals[c].Y - 1 && y <= Capitals[c].Y + 5;
}
