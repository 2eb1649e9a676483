// Stand-in generator for the original game's installed folder: the menu and game dialogs (Interf.dlg) and their blank pictures.
using System.Text;

namespace GameFolder;

/// <summary>
/// The screens of the menu path and of the game (the ones data/ui/flow.json names and the windows they open),
/// with the element ids their logic uses. Lines are
/// "KIND ID,x1,y1,x2,y2,..." inside "DIALOG ID,x1,y1,x2,y2,background,cursor" ... BEGIN ... END.
/// </summary>
internal static class Screens
{
    private const string Style = @"\fNormal;\hC;\vC;";
    private static readonly Dictionary<string, (int W, int H)> Backgrounds = [];

    private sealed class Dialog(StringBuilder text, int left, int top, int rows)
    {
        private int _row;

        private (int, int, int, int) Next(int w = 200, int h = 32)
        {
            int column = _row / rows, row = _row++ % rows;
            return (left + column * 240, top + row * 38, left + column * 240 + w, top + row * 38 + h);
        }

        /// <summary>A line with its own place.</summary>
        public Dialog Place(string kind, string element, int x, int y, int w, int h, string rest)
        {
            text.Append($"\t{kind}\t{element},{x},{y},{x + w},{y + h},{rest}\r\n");
            return this;
        }

        /// <summary>The given place, or the next free row.</summary>
        private (int, int, int, int) At((int X, int Y, int W, int H)? at, int w = 200, int h = 32) =>
            at is var (x, y, cw, ch) ? (x, y, x + cw, y + ch) : Next(w, h);

        /// <summary>Esc backs out, Enter goes on.</summary>
        private static int Key(string element) => element switch
        {
            "BTN_BACK" or "BTN_CANCEL" => 27,
            "BTN_OK" or "BTN_CONTINUE" => 13,
            _ => 0,
        };

        public Dialog Button(string element, string textId = "", (int, int, int, int)? at = null)
        {
            var (a, b, c, d) = At(at);
            text.Append($"\tBUTTON\t{element},{a},{b},{c},{d},BTN_N,BTN_H,BTN_P,BTN_D,{textId},0,{Key(element)}\r\n");
            return this;
        }

        public Dialog Text(string element, string textId = "", int w = 200, int h = 32, (int, int, int, int)? at = null)
        {
            var (a, b, c, d) = At(at, w, h);
            text.Append($"\tTEXT\t{element},{a},{b},{c},{d},{Style},{textId}\r\n");
            return this;
        }

        public Dialog Image(string element, (int, int, int, int)? at = null)
        {
            var (a, b, c, d) = At(at, 64, 32);
            text.Append($"\tIMAGE\t{element},{a},{b},{c},{d},,\r\n");
            return this;
        }

        public Dialog Toggle(string element, string textId = "", (int, int, int, int)? at = null)
        {
            var (a, b, c, d) = At(at);
            text.Append($"\tTOGGLE\t{element},{a},{b},{c},{d},BTN_N,BTN_H,BTN_P,BTN_D,BTN_P,BTN_P,BTN_D,{textId},0\r\n");
            return this;
        }

        /// <summary>A radio group of toggles, each with its text id (Member=TEXTID).</summary>
        public Dialog Radio(string element, params string[] members)
        {
            var ids = members.Select(m => m.Split('=')[0]).ToArray();
            foreach (var m in members) Toggle(m.Split('=')[0], m.Contains('=') ? m.Split('=')[1] : "");
            text.Append($"\tRADIO\t{element},{string.Join(',', ids)}\r\n");
            return this;
        }

        /// <summary>A counter with its decrement and increment buttons.</summary>
        public Dialog Spin(string element, string decrement, string increment)
        {
            Button(decrement).Button(increment);
            var (a, b, c, d) = Next();
            text.Append($"\tSPIN\t{element},{a},{b},{c},{d},{increment},{decrement},{Style},\r\n");
            return this;
        }

        public Dialog Edit(string element, (int, int, int, int)? at = null)
        {
            var (a, b, c, d) = At(at);
            text.Append($"\tEDIT\t{element},{a},{b},{c},{d},{Style}\r\n");
            return this;
        }

        /// <summary>A list four rows high, or more to show three of its cells (2 apart), kept in one column,
        /// at least as wide as its cells.</summary>
        private (int, int, int, int) Tall(int w = 200, int cell = 36)
        {
            int n = Math.Max(4, (3 * cell + 47) / 38);
            if (_row % rows + n > rows) _row += rows - _row % rows;
            var place = Next(Math.Max(200, w), 32 + 38 * (n - 1));
            _row += n - 1;
            return place;
        }

        /// <summary>A text list (rows 36 high, four seen) with its scroll buttons.</summary>
        public Dialog List(string element)
        {
            var (a, b, c, d) = Tall();
            text.Append($"\tTLBOX\t{element},{a},{b},{c},{d},36,4,1,BTN_{element}_UP,BTN_{element}_DOWN,,,,,,{Style},{Style}\r\n");
            return Button($"BTN_{element}_UP").Button($"BTN_{element}_DOWN");
        }

        /// <summary>A list of cells (cards), cell by cell, with no scroll buttons.</summary>
        public Dialog Cells(string element, int w = 200, int h = 36)
        {
            var (a, b, c, d) = Tall(w, h);
            text.Append($"\tLBOX\t{element},{a},{b},{c},{d},{w},{h},4,2,,,,,,,,\r\n");
            return this;
        }
    }

    public static string Dlg()
    {
        var text = new StringBuilder("; stand-in generator for the original game's installed folder: menu dialogs\r\n");
        void Screen(string id, Action<Dialog> body, int w = 800, int h = 600, int left = 40, int top = 60)
        {
            Backgrounds[id + "_BG"] = (w, h);
            text.Append($"DIALOG\t{id},0,0,{w},{h},{id}_BG,\r\nBEGIN\r\n");
            body(new Dialog(text, left, top, Math.Max(1, (h - top) / 38)));
            text.Append("END\r\n\r\n");
        }
        const string Back = "X900TG0206", Ok = "X900TG0219", Cancel = "X900TG0220", Close = "X900TG0221";
        // the menu path
        Screen("DLG_CINEMATIC", d => d.Image("IMG_ANIM", (80, 94, 640, 360)));
        Screen("DLG_MAIN_MENU", d => d.Button("BTN_SINGLE_PLAYER", "X900TG0204").Button("BTN_HOTSEAT", "X900TG0205")
            .Button("BTN_OPTIONS", "X900TG0202").Button("BTN_INTRO", "X900TG0212").Button("BTN_CREDITS", "X900TG0213")
            .Button("BTN_QUIT", "X900TG0203"));
        Screen("DLG_CREDITS", d => d.Text("TXT_CREDITS", "X900TG0232", 700, 400));
        Screen("DLG_SINGLE_PLAYER", d => d.Button("BTN_NEW_SKIRMISH", "X900TG0200").Button("BTN_NEW_TOURNEMENT", "X900TG0214")
            .Button("BTN_CUSTOM_TOURNEMENT", "X900TG0215").Button("BTN_LOAD_SKIRMISH", "X900TG0216")
            .Button("BTN_LOAD_TOURNEMENT", "X900TG0217").Button("BTN_LOAD_CUSTOM_TOURNEMENT", "X900TG0218").Button("BTN_BACK", Back));
        Screen("DLG_HOTSEAT", d => d.Button("BTN_NEW_GAME", "X900TG0200").Button("BTN_LOAD_GAME", "X900TG0201")
            .Button("BTN_BACK", Back));
        foreach (var id in new[] { "DLG_CHOOSE_SKIRMISH", "DLG_HOTSEAT_NEW" })
            Screen(id, d => d.List("TLBOX_GAME_SLOT").Text("TXT_DESCRIPTION", "", 200, 100).Text("TXT_MAP_SIZE")
                .Image("IMG_RACE_1").Image("IMG_RACE_2").Image("IMG_RACE_3").Image("IMG_RACE_4")
                .Button("BTN_LOAD", "X900TG0209").Button("BTN_BACK", Back));
        Screen("DLG_NEW_CUSTOM_TOURNEMENT", d => d.List("TLBOX_GAME_SLOT").Text("TXT_QTY").Text("TXT_LEVEL").Text("TXT_AUTHOR")
            .Image("IMG_RACE_1").Button("BTN_LOAD", "X900TG0209").Button("BTN_BACK", Back));
        Screen("DLG_CHOOSE_RACE", d => d.Image("IMG_WATER").Image("IMG_FIREFLY").Text("TXT_RACE_DESC", "", 300, 60)
            .Button("BTN_PREV_RACE", "X100TA0128").Button("BTN_NEXT_RACE", "X100TA0129").Button("BTN_OK", "X900TG0207")
            .Button("BTN_BACK", Back));
        Screen("DLG_CHOOSE_LORD", d => d.Text("TXT_TITLE").Edit("EDIT_LORD_NAME").Button("BTN_FACE")
            .Radio("RAD_LORD", "TOG_LORD_WARRIOR=X900TG0233", "TOG_LORD_MAGE=X900TG0234", "TOG_LORD_DIPLOMAT=X900TG0235")
            .Text("TXT_LORD_TYPE", "", 300, 60)
            .Radio("RAD_DIFF", "TOG_DIFF_EASY=X900TG0228", "TOG_DIFF_AVERAGE=X900TG0229", "TOG_DIFF_HARD=X900TG0230",
                "TOG_DIFF_VERYHARD=X900TG0231").Text("TXT_DIFF")
            .Button("BTN_IMPORT_LEADER").Text("TXT_IMPORT_NAME").Button("BTN_OK", "X900TG0207").Button("BTN_BACK", Back));
        // no BTN_BACK: a loaded save or the next chapter starts on the briefing
        Screen("DLG_SCENARIO_BRIEFING", d => d.Image("IMG_BRIEFING").Text("TXT_DESC", "", 300, 100)
            .Text("TXT_TEXT_SCROLL", "", 300, 100).Button("BTN_SCROLL_UP").Button("BTN_SCROLL_DOWN")
            .Button("BTN_CONTINUE", "X900TG0210").Button("BTN_REPLAY"));
        foreach (var id in new[] { "DLG_LOAD", "DLG_LOAD_TOURNEMENT", "DLG_LOAD_CUSTOM_TOURNEMENT" })
            Screen(id, d => d.List("TLBOX_GAME_LIST").Text("TXT_DESCRIPTION", "", 200, 100)
                .Button("BTN_LOAD", "X900TG0201").Button("BTN_BACK", Back));
        // the lobby draws a DLG_HOTSEAT_LOBBY_RACE cell on each holder
        Screen("DLG_HOTSEAT_LOBBY", d =>
        {
            for (int i = 0; i < 4; i++) d.Image($"IMG_RACE{i + 1}_HOLDER", (10 + i * 195, 10, 180, 330));
            d.Spin("SPIN_GOLD", "BTN_GOLD_LEFT", "BTN_GOLD_RIGHT").Spin("SPIN_MANA", "BTN_MANA_LEFT", "BTN_MANA_RIGHT")
                .Radio("RAD_DIFF", "TOG_DIFF_EASY=X900TG0228", "TOG_DIFF_AVERAGE=X900TG0229", "TOG_DIFF_HARD=X900TG0230",
                    "TOG_DIFF_VERYHARD=X900TG0231")
                .Button("BTN_OK", "X900TG0209").Button("BTN_BACK", Back);
        }, top: 350);
        Screen("DLG_HOTSEAT_LOBBY_RACE", d => d.Image("IMG_RACE", (10, 10, 160, 80)).Button("BTN_FACE", "", (10, 100, 160, 32))
            .Button("BTN_LORD", "", (10, 140, 160, 32)).Edit("EDT_NAME", (10, 180, 160, 30))
            .Button("BTN_IMPORT_LEADER", "", (10, 215, 160, 30)).Text("TXT_IMPORT_NAME", "", 0, 0, (10, 250, 160, 30))
            .Image("IMG_COVERER", (0, 0, 180, 330)).Toggle("TOG_PLAYERTYPE", "", (10, 290, 160, 30)), 180, 330);
        Screen("DLG_IMPORT_LEADER", d => d.Cells("LBOX_LEADERS").Text("TXT_SUGG_LEVEL").Button("BTN_VIEW_LEADER")
            .Button("BTN_DELETE").Button("BTN_OK", Ok).Button("BTN_CANCEL", Cancel));
        Screen("DLG_VIEW_EXPLEAD", d =>
        {
            d.Text("TXT_NAME").Text("TXT_STACK_STATS", "", 200, 60).Text("TXT_LEADER_ABILITY").Cells("LBOX_ITEM_ICON", 158, 36)
                .Image("IMG_SLOTLEADER").Image("IMG_LEADER_FACE");
            foreach (var slot in Slots) d.Image(slot);
            d.Button("BTN_CLOSE", Close);
        });
        // menu and game
        Screen("DLG_OPTIONS", d =>
        {
            foreach (var (s, dec, inc) in new[] { ("FX_VOLUME", "FX_LEFT", "FX_RIGHT"), ("MUSIC_VOLUME", "MUSIC_LEFT", "MUSIC_RIGHT"),
                ("MOVEMENT_SPEED", "PLAYER_LEFT", "PLAYER_RIGHT"), ("OPPONENT_SPEED", "OPPONENT_LEFT", "OPPONENT_RIGHT"),
                ("SCROLL_SPEED", "SCROLL_LEFT", "SCROLL_RIGHT"), ("BATTLE_SPEED", "BATSPEED_LEFT", "BATSPEED_RIGHT"),
                ("ACKNO", "ACKNOLEFT", "ACKNORIGHT"), ("AUDIORGN", "AUDIRGN_LEFT", "AUDIRGN_RIGHT") })
                d.Spin("SPIN_" + s, "BTN_" + dec, "BTN_" + inc);
            foreach (var b in "HIGHEND LOWEND EXPORT LOAD SAVE QUIT".Split(' '))
                d.Button("BTN_" + b);
            d.Button("BTN_OK", Ok);
            foreach (var t in "ANIMISO AUTOSAVE BATTLEANIM CONFIRM_EOT FLIPBATTLE HIGHALPHA INVERSEDPALMAP ISOCLOUDS ISOHIGHLIGHT LOWENDVIDCARD PATHBATTLE PLAYAIISOANIM SHOWTURNSUMMARY SMOOTHSCROLL STACKSMOOTHSCROLL".Split(' '))
                d.Toggle("TOG_" + t).Text("TXT_" + t);
            foreach (var t in "ACKNO AUDIORGN BATTLE_SPEED FX_VOLUME GAMESETTINGS GRAPHICS HELP MUSIC_VOLUME OPPONENT_MOVEMENT PERFORMANCE SCROLL_SPEED SOUNDMUSIC TITLE UNIT_MOVEMENT".Split(' '))
                d.Text("TXT_" + t);
        }, 1240, 760);
        Screen("DLG_MESSAGE_BOX", d => d.Text("TXT_INFO", "", 300, 100).Button("BTN_OK", Ok).Button("BTN_YES").Button("BTN_NO"));
        // the map screen: the map frame and the frames its panels sit in
        Screen("DLG_ISO_VIEW", d => d.Place("IMAGE", "IMG_MAIN", 0, 0, 600, 600, ",").Place("IMAGE", "IMG_PALETTE", 600, 0, 200, 400, ",")
            .Place("IMAGE", "IMG_RESOURCE", 600, 400, 200, 200, ","));
        Screen("DLG_ISO", d => d.Place("TEXT", "TXT_CHAT_AREA", 10, 10, 380, 60, Style + ","), 400, 80);
        // the palette and its land twin: the same buttons and ticks, the land one with the race shares
        foreach (var id in new[] { "DLG_ISO_PAL", "DLG_ISO_LAND" })
            Screen(id, d =>
            {
                if (id == "DLG_ISO_PAL") d.Image("IMG_PALMAP", (10, 10, 180, 120));
                else
                    for (int i = 1; i <= 5; i++)
                        d.Image($"IMG_RACE_{i}", (10, i * 24 - 14, 24, 20)).Text($"TXT_RACE_{i}", "", 0, 0, (40, i * 24 - 14, 150, 20));
                d.Button("BTN_REPORT", "X900TG0227", (10, 140, 56, 32)).Button("BTN_QUESTLOG", "X900TG0226", (72, 140, 56, 32))
                    .Button("BTN_OPTIONS", "X900TG0202", (134, 140, 56, 32)).Toggle("TOG_RESPOPUP", "", (10, 176, 56, 20))
                    .Toggle("TOG_BANNERS", "", (72, 176, 56, 20)).Button("BTN_RES_PAL", "", (134, 176, 56, 20));
            }, 200, 200);
        Screen("DLG_ISO_RESPOPUP", d =>
        {
            int y = 10;
            foreach (var t in "GOLD ROUGE JAUNE ORANGE BLANC BLUE".Split(' '))
                d.Place("TEXT", "TXT_" + t, 10, (y += 26) - 26, 180, 24, Style + ",");
        }, 200, 170);
        Screen("DLG_ISO_GOLDPOPUP", d => d.Place("TEXT", "TXT_GOLD", 10, 10, 180, 24, Style + ","), 200, 44);
        Screen("DLG_STRATEGIC", d =>
        {
            int n = 0;
            foreach (var b in "CAPITAL CAST_SPELL CONT_MOVE DIPLOMACY DROP_ROD END_TURN EXCHANGE GUARD NEXT_LEADER OPTIONS WAND_SCROLL".Split(' '))
                d.Place("BUTTON", "BTN_" + b, 10 + n % 2 * 95, 230 + n++ / 2 * 28, 85, 26,
                    $"BTN_N,BTN_H,BTN_P,BTN_D,{(b == "END_TURN" ? "X900TG0211" : b == "CAPITAL" ? "X900TG0223" : "")},0,0");
            d.Place("IMAGE", "IMG_LEADER", 50, 10, 100, 120, ",").Place("TEXT", "TXT_LEADER_NAME", 10, 135, 180, 24, Style + ",")
                .Place("TEXT", "TXT_LEADER_STATS", 10, 160, 180, 40, Style + ",").Place("TEXT", "TXT_TURNNB", 10, 202, 180, 24, Style + ",");
        }, 200, 400);
        // the capital's panel, in place of the command panel
        Screen("DLG_CAPITAL", d => d.Image("IMG_LEADER", (50, 10, 100, 120)).Text("TXT_LEADER_NAME", "", 0, 0, (10, 135, 180, 24))
            .Text("TXT_LEADER_STATS", "", 0, 0, (10, 160, 180, 40)).Button("BTN_CITY_STACK", "X900TG0224", (10, 210, 180, 30))
            .Button("BTN_BUILD_STRUCTURE", "X900TG0225", (10, 245, 180, 30)).Button("BTN_RESEARCH_SPELL", "", (10, 280, 180, 30))
            .Button("BTN_EXIT_CAPITAL", "", (10, 315, 180, 30)).Button("BTN_CLOSE", Close, (10, 350, 180, 30)), 200, 400);
        // the log's rows are plain lines, so a text list draws them
        Screen("DLG_QUEST_LOG", d => d.List("LBOX_LOGS").Text("TXT_TEXT", "", 300, 100).Image("IMG_LEFTSIDE")
            .Image("IMG_RIGHTSIDE").Button("BTN_CLOSE", Close));
        Screen("DLG_SAVE_GAME", d => d.List("TLBOX_SAVE_LIST").Edit("EDIT_SAVE_EDIT").Text("TXT_DESCRIPTION", "", 200, 100)
            .Button("BTN_SAVE", "X900TG0222").Button("BTN_DELETE_SLOT").Button("BTN_CANCEL", Cancel));
        Screen("DLG_LOAD_GAME", d => d.List("TLBOX_GAME_LIST").Text("TXT_DESCRIPTION", "", 200, 100)
            .Button("BTN_LOAD", "X900TG0201").Button("BTN_CANCEL", Cancel));
        // windows: a unit group grows from its first cell (six cells, 150 by 297) left of the rows
        Screen("DLG_CITY_STACK", d =>
        {
            d.Image("IMG_PAPERDOLL_BG", (10, 40, 340, 330)).Image("IMG_LSLOT1", (20, 60, 70, 85)).Image("IMG_RSLOT1", (270, 60, 70, 85))
                .Cells("MLBOX_LINVENTORY", 40, 40).Cells("MLBOX_RINVENTORY", 40, 40).Cells("MLBOX_ITEM_ICON", 36, 36);
            foreach (var t in "HEAL REVIVE DISMISS DYNLEVEL PAPERDOLL ENROLL".Split(' ')) d.Toggle("TOG_" + t);
            foreach (var t in "CITYNAME GOLD LEFT_NAME LSTACK_STATS RSTACK_STATS".Split(' ')) d.Text("TXT_" + t);
            d.Image("IMG_CITY").Image("IMG_LEADER").Image("IMG_MANA_GOLD").Button("BTN_GROW_CITY").Button("BTN_EXIT_CITY")
                .Button("BTN_PREV_CITY", "X100TA0128").Button("BTN_NEXT_CITY", "X100TA0129").Button("BTN_CLOSE", Close);
        }, 1080, left: 360);
        Screen("DLG_BUILD_STRUCTURE", d =>
        {
            d.Image("IMG_FRAME_DLG", (20, 60, 320, 400))
                .Radio("RAD_BUILDING_TYPE", "TOG_FIGHTER", "TOG_ARCHER", "TOG_MAGE", "TOG_SUPPORT");
            // the big portrait and its text are the window's own copies of IMG_FACE and TXT_UNIT_INFO (BuildLogic.Shape)
            foreach (var t in "CITY_DEVELOPMENT UPGRADED UPGRADING UPGRADE_INFO GOLD INFO COST STATUS UNIT_INFO".Split(' '))
                d.Text("TXT_" + t);
            d.Image("IMG_FACE").Button("BTN_BUILD", "X900TG0225").Button("BTN_CLOSE", Close);
        }, 840, left: 360);
        Screen("DLG_EXCHANGE", d =>
        {
            d.Image("IMG_LPAPERDOLL_BG", (10, 40, 340, 330)).Image("IMG_RPAPERDOLL_BG", (360, 40, 340, 330))
                .Image("IMG_LSLOT1", (20, 60, 70, 85)).Image("IMG_RSLOT1", (610, 60, 70, 85))
                .Cells("MLBOX_LINVENTORY", 40, 40).Cells("MLBOX_RINVENTORY", 40, 40).Cells("LBOX_L_ITEM_ICON", 36, 36)
                .Cells("LBOX_R_ITEM_ICON", 36, 36).Image("IMG_LLEADER").Image("IMG_RLEADER").Toggle("TOG_PAPERDOLL");
            // each side's seven item slots, seen with the paperdoll
            string[] slots = ["BANNER", "TOME", "BATTLE1", "BATTLE2", "ARTIFACT1", "ARTIFACT2", "BOOTS"];
            for (int i = 0; i < slots.Length; i++)
                d.Image("IMG_L" + slots[i], (20 + i * 44, 380, 40, 40)).Image("IMG_R" + slots[i], (370 + i * 44, 380, 40, 40));
            foreach (var t in "LEFT_NAME RIGHT_NAME LSTACK_STATS RSTACK_STATS".Split(' ')) d.Text("TXT_" + t);
            d.Button("BTN_CLOSE", Close);
        }, 1200, left: 720);
        Screen("DLG_PICKUP_DROP", d => d.Image("IMG_PAPERDOLL_BG", (10, 40, 340, 330)).Cells("MLBOX_LINVENTORY", 40, 40)
            .Cells("MLBOX_RINVENTORY", 40, 40).Image("IMG_LEADER").Text("TXT_LEADER_NAME").Text("TXT_TITLE")
            .Text("TXT_DESCRIPTION", "", 200, 60).Text("TXT_GOLD").Toggle("TOG_PAPERDOLL").Button("BTN_BACK", Back), 840, left: 360);
        Screen("DLG_MANAGE_STACK", d => d.Image("IMG_PAPERDOLL_BG", (10, 40, 340, 330)).Image("IMG_SLOT1", (20, 60, 70, 85))
            .Cells("MLBOX_INVENTORY", 40, 40).Cells("LBOX_ITEM_ICON", 158, 36).Image("IMG_LEADER_FACE").Text("TXT_NAME")
            .Text("TXT_STACK_STATS", "", 200, 60).Text("TXT_LEADER_ABILITY").Toggle("TOG_DISMISS").Toggle("TOG_DYNLEVEL")
            .Button("BTN_PICK_UP_DROP").Button("BTN_CLOSE", Close), 840, left: 360);
        Screen("DLG_HIRE_LEADER_2", d => d.Cells("LBOX_LEADER", 200, 60).Text("TXT_LEGENDE").Text("TXT_GOLD")
            .Button("BTN_HIRE_LEADER").Button("BTN_CLOSE", Close));
        Screen("DLG_GETINFO_BOX", d => d.Text("TXT_EXPLANATION", "", 300, 60).Image("IMG_FACE").Edit("EDIT_GET_INFO")
            .Button("BTN_CLOSE", Ok));
        foreach (var (id, action) in new[] { ("DLG_CAST_SPELL", "BTN_CAST_SPELL"), ("DLG_RESEARCH_SPELL", "BTN_RESEARCH_SPELL") })
            Screen(id, d =>
            {
                d.Radio("RAD_SPELL_LEVEL", "TOG_LEVEL1", "TOG_LEVEL2", "TOG_LEVEL3", "TOG_LEVEL4", "TOG_LEVEL5")
                    .Cells("LBOX_SPELL_LIST").Image("IMG_SPELL");
                foreach (var t in "NO_SPELL AVAILABLE SPELL_INFO_2 SPELL_STATS COST ORANGE BLANC JAUNE ROUGE BLUE".Split(' '))
                    d.Text("TXT_" + t);
                d.Button(action);
                if (id == "DLG_CAST_SPELL") d.Button("BTN_TRADE_SPELL");
                d.Button("BTN_CLOSE", Close);
            });
        // the sites: the visiting group, its leader and the owner's gold
        void Site(string id, string anchor, string name, Action<Dialog> body) => Screen(id, d =>
        {
            body(d.Image(anchor, (20, 60, 70, 85)).Image("IMG_LEADER").Text(name).Text("TXT_LABEL1").Text("TXT_GOLD"));
            d.Button("BTN_CLOSE", Close);
        }, 840, left: 360);
        Site("DLG_MERCHANT", "IMG_SLOT1", "TXT_LEADER_NAME", d => d.Image("IMG_PAPERDOLL_BG", (10, 40, 340, 330))
            .Cells("MLBOX_LINVENTORY", 40, 40).Cells("MLBOX_RINVENTORY", 40, 40).Image("IMG_MERCHANT").Toggle("TOG_PAPERDOLL")
            .Text("TXT_LEADER").Text("TXT_DESCRIPTION", "", 200, 60).Text("TXT_DDFEEDBACK"));
        Site("DLG_MAGE", "IMG_RSLOT01", "TXT_LDR_NAME", d => d.Cells("LBOX_MAGE_INV").Cells("LBOX_SPELL").Text("TXT_MAGE_NAME")
            .Text("TXT_LABEL2").Button("BTN_KNOWN_SPELL"));
        Site("DLG_MERCENARIES", "IMG_RSLOT01", "TXT_LEADER_NAME", d => d.Cells("LBOX_UNIT_LIST", 200, 60).Text("TXT_DISPLAY1")
            .Text("TXT_PRICE").Text("TXT_STACK_INFO").Toggle("TOG_DISMISS"));
        Site("DLG_TRAINING_CAMP", "IMG_RSLOT01", "TXT_LDR_NAME", d => d.Text("TXT_STACK_INFO").Text("TXT_TRAINER_INFO")
            .Toggle("TOG_TRAINING"));
        Screen("DLG_TRAINING_CONFIRM", d => d.Text("TXT_TITLE").Image("IMG_UNIT_FACE").Text("TXT_XP_INFO", "", 300, 60)
            .Button("BTN_OK", Ok));
        // what a turn shows by itself: the day's income, the hotseat hand-over, the computer's turn and the end
        Screen("DLG_BEGIN_TURN", d =>
        {
            d.Text("TXT_TURN_NUMBER").Text("TXT_INCOME").Text("TXT_INFO", "", 300, 60);
            foreach (var t in "GOLD ORANGE ROUGE JAUNE BLANC BLUE".Split(' ')) d.Text("TXT_INCOME_" + t);
            d.Button("BTN_OK", Ok);
        });
        Screen("DLG_HOTSEAT_POPUP", d => d.Text("TXT_TEXT").Image("IMG_FACE").Button("BTN_OK", Ok));
        Screen("DLG_STRAT_WAIT", d => d.Image("IMG_LORD_FACE", (50, 10, 100, 120)).Image("IMG_LEADER", (50, 140, 100, 120))
            .Text("TXT_LEADER_NAME", "", 0, 0, (10, 270, 180, 24)), 200, 400);
        // the battle: six field cells a side (pairs are a row, front and back), the side panels and the command deck
        Screen("DLG_BATTLE_A", d =>
        {
            for (int p = 0; p < 6; p++)
            {
                d.Place("IMAGE", $"IMG_AUNIT{p + 1}", 200 - p % 2 * 110, 120 + p / 2 * 90, 100, 80, ",")
                    .Place("IMAGE", $"IMG_DUNIT{p + 1}", 500 + p % 2 * 110, 120 + p / 2 * 90, 100, 80, ",");
                foreach (var (side, x) in new[] { ("L", 10), ("R", 630) })
                    d.Place("IMAGE", $"IMG_{side}SLOT{p + 1}", x + p % 2 * 80, 400 + p / 2 * 64, 75, 56, ",")
                        .Place("IMAGE", $"IMG_{side}METER{p + 1}", x + p % 2 * 80, 456 + p / 2 * 64, 75, 4, ",");
            }
            foreach (var (side, x) in new[] { ("L", 170), ("R", 480) })
            {
                d.Place("IMAGE", $"IMG_{side}BIGFACE", x, 400, 150, 150, ",").Place("IMAGE", $"IMG_{side}BIGTEXT", x, 555, 150, 40, ",")
                    .Place("IMAGE", $"IMG_{side}ITEM1", x + 155, 400, 30, 30, ",").Place("IMAGE", $"IMG_{side}ITEM2", x + 155, 435, 30, 30, ",")
                    .Place("IMAGE", $"IMG_{side}ITEMSBG", x + 155, 400, 30, 65, ",");
            }
            d.Place("IMAGE", "IMG_LUNITGROUPBG", 10, 400, 155, 192, ",").Place("IMAGE", "IMG_RUNITGROUPBG", 630, 400, 155, 192, ",")
                .Place("IMAGE", "IMG_BIGFACESBG", 170, 400, 460, 195, ",").Place("IMAGE", "IMG_PUNITGROUP_SPOT", 630, 400, 155, 192, ",");
            int n = 0;
            foreach (var b in "DEFEND WAIT RETREAT RESOLVE CLOSE".Split(' '))
                d.Place("BUTTON", "BTN_" + b, 360 + n % 2 * 45, 470 + n++ / 2 * 30, 40, 26, "BTN_N,BTN_H,BTN_P,BTN_D,,0,0");
            foreach (var t in new[] { "TOG_AUTOBATTLE", "TOG_RIGHTUNITS", "BTN_PAPERDOLL" })
                d.Place("TOGGLE", t, 360 + n % 2 * 45, 470 + n++ / 2 * 30, 40, 26, "BTN_N,BTN_H,BTN_P,BTN_D,BTN_P,BTN_P,BTN_D,,0");
        });
        Screen("DLG_END_WIN_LOSE_", d => d.Image("IMG_END_LOSE").Text("TXT_TEXT_SCROLL", "", 300, 100).Button("BTN_SCROLL_UP")
            .Button("BTN_SCROLL_DOWN").Button("BTN_REPLAY").Button("BTN_CLOSE", Close));
        Cards(Screen);
        Windows(Screen);
        return text.ToString();
    }

    /// <summary>The right-click cards: of the map's squares, and of a unit, an item, a skill, a spell, a building and a player.</summary>
    private static void Cards(Action<string, Action<Dialog>, int, int, int, int> screen)
    {
        void Card(string id, Action<Dialog> body) => screen(id, body, 800, 600, 40, 60);
        // a group's six cells and their names, counted from the given number
        static Dialog Cells(Dialog d, string image, string text, int first)
        {
            for (int i = first; i < first + 6; i++) d.Image(string.Format(image, i)).Text(string.Format(text, i));
            return d;
        }
        Card("DLG_R_C_STACK", d => Cells(d.Text("TXT_NAME").Text("TXT_RACE").Text("TXT_BATTLES").Image("IMG_LEADER"), "IMG_UNIT_{0}", "TXT_UNIT_{0}", 1));
        Card("DLG_R_C_RUIN", d => Cells(d.Text("TXT_NAME"), "IMG_UNIT_{0}", "TXT_UNIT_{0}", 1));
        Card("DLG_R_C_STACK_NOSPY", d => d.Text("TXT_INFO", "", 300, 60).Image("IMG_BOOST").Image("IMG_LOWER"));
        Card("DLG_R_C_CITY", d => Cells(Cells(d.Text("TXT_INFO", "", 300, 60).Text("TXT_STACK_NAME").Text("TXT_REINF"),
            "IMG_STACK_{0}", "TXT_STACK_{0}", 0), "IMG_DEFENSE_{0}", "TXT_DEFENSE_{0}", 0));
        foreach (var id in new[] { "DLG_R_C_MISC", "DLG_R_C_RES", "DLG_R_C_ROD", "DLG_R_C_LANDMARK", "DLG_TOMB", "DLG_R_C_LEADERABIL" })
            Card(id, d => d.Text("TXT_INFO", "", 300, 100));
        Card("DLG_R_C_UNIT", d => d.Image("IMG_UNIT_ICON", (40, 60, 150, 150)).Text("TXT_UNIT_NAME", "", 0, 0, (40, 220, 200, 32))
            .Text("TXT_UNIT_INFO", "", 0, 0, (40, 260, 200, 100)).Text("TXT_STATS", "", 0, 0, (280, 60, 240, 150))
            .Text("TXT_ATTACK_INFO", "", 0, 0, (280, 220, 240, 140)).Image("IMG_UPGRADE", (540, 60, 64, 64))
            .Text("TXT_NEED_UPGRADE", "", 0, 0, (540, 130, 220, 60)).Text("TXT_LEADER_INFO", "", 0, 0, (540, 200, 220, 60))
            .Text("TXT_LABILITIES", "", 0, 0, (540, 270, 220, 32)).Place("LBOX", "MLBOX_ITEM_ICON", 540, 310, 220, 80, "36,36,4,2,,,,,,,,"));
        Card("DLG_R_C_ITEM", d => d.Image("IMG_SPELL_ICON").Text("TXT_SPELL_INFO", "", 300, 100).Text("TXT_PRICE"));
        Card("DLG_R_C_SPELL", d =>
        {
            d.Image("IMG_SPELL_ICON").Text("TXT_SPELL_INFO", "", 300, 100).Text("TXT_BUY_COST").Text("TXT_CASTING_COST");
            foreach (var mana in Manas) d.Text("TXT_" + mana);
            foreach (var mana in Manas[..4]) d.Image("IMG_" + mana);
        });
        Card("DLG_R_C_BUILDING", d => d.Text("TXT_BUILDING_NAME").Text("TXT_BUILDING_INFO", "", 300, 100).Image("IMG_BUILDING")
            .Image("IMG_FROM").Image("IMG_ARROW").Image("IMG_TO"));
        Card("DLG_R_C_PLAYER", d => d.Image("IMG_FACE").Text("TXT_PLAYER", "", 300, 100));
    }

    /// <summary>The mana kinds, in the order the windows name them.</summary>
    private static readonly string[] Manas = ["ORANGE", "BLANC", "JAUNE", "ROUGE", "BLUE"];

    /// <summary>The game's other windows and panels: stack and items, building, diplomacy and offers, thief, turn and end.</summary>
    private static void Windows(Action<string, Action<Dialog>, int, int, int, int> screen)
    {
        const string Ok = "X900TG0219", Cancel = "X900TG0220", Close = "X900TG0221";
        void Window(string id, Action<Dialog> body) => screen(id, body, 800, 600, 40, 60);
        // in place of the command panel (200 by 400) or of the palette (200 by 200)
        void Panel(string id, Action<Dialog> body) => screen(id, body, 200, 400, 10, 10);
        // the hero's seven item slots, beside the unit group of the windows it is laid over
        screen("DLG_PAPERDOLL", d =>
        {
            for (int i = 0; i < Slots.Length; i++) d.Image(Slots[i], (190, 10 + i * 52, 48, 48));
        }, 350, 386, 0, 0);
        Panel("DLG_DROP_BAG", d => d.Image("IMG_SPELL_ICON", (50, 10, 100, 120)).Text("TXT_SPELL_INFO", "", 0, 0, (10, 135, 180, 100))
            .Button("BTN_CLOSE", Close, (10, 350, 180, 30)));
        Panel("DLG_STRAT_SPELL", d =>
        {
            d.Image("IMG_SPELL_ICON", (50, 10, 100, 120)).Text("TXT_SPELL_INFO", "", 0, 0, (10, 135, 180, 60));
            for (int i = 0; i < Manas.Length; i++) d.Text("TXT_" + Manas[i], "", 0, 0, (10, 200 + i * 26, 180, 24));
            d.Button("BTN_CLOSE", Close, (10, 350, 180, 30));
        });
        Panel("DLG_DIPLOMACY", d =>
        {
            d.Image("IMG_LORD_FACE", (50, 10, 100, 120)).Text("TXT_LABEL1", "", 0, 0, (10, 135, 180, 40)).Text("TXT_LABEL2", "", 0, 0, (10, 178, 180, 22));
            string[] buttons = ["PROPOSE_ALLIANCE", "BREAK_ALLIANCE", "EXCHANGE_FOG", "GIVE_RESS", "TRADE_ITEM", "TRADE_SPELL", "BACK"];
            for (int i = 0; i < buttons.Length; i++) d.Button("BTN_" + buttons[i], buttons[i] == "BACK" ? "X900TG0206" : "", (10, 205 + i * 27, 180, 25));
        });
        screen("DLG_BUILDING", d => d.Image("IMG_BUILDING", (10, 10, 180, 100)).Text("TXT_BUILDING", "", 0, 0, (10, 115, 180, 20))
            .Button("BTN_REPORT", "X900TG0227", (10, 140, 56, 32)).Button("BTN_QUESTLOG", "X900TG0226", (72, 140, 56, 32))
            .Button("BTN_OPTIONS", "X900TG0202", (134, 140, 56, 32)), 200, 200, 10, 10);
        // the diplomacy field over the map: the players' faces, names and the meters of the viewer's relations
        screen("DLG_ISO_DIPLO", d =>
        {
            for (int i = 1; i <= 4; i++)
                d.Image($"IMG_RACE{i}", (20 + (i - 1) * 145, 20, 120, 120)).Text($"TXT_RACE{i}", "", 0, 0, (20 + (i - 1) * 145, 145, 120, 24));
            for (int i = 1; i <= 3; i++)
                d.Image($"IMG_METER{i}", (70 + i * 145, 180, 20, 150)).Image($"IMG_TENDENCY{i}_L", (45 + i * 145, 340, 20, 20))
                    .Image($"IMG_TENDENCY{i}_R", (95 + i * 145, 340, 20, 20)).Image($"IMG_TENDENCYA{i}", (70 + i * 145, 365, 20, 20));
            d.Text("TXT_PLAYER_CUR", "", 0, 0, (20, 420, 560, 60)).Text("TXT_PLAYER_SEL", "", 0, 0, (20, 490, 560, 60));
        }, 600, 600, 0, 0);
        // the build window's branch panels of each race (BuildLogic.Shape): an icon IMG_n for building G000BB000n and its name
        foreach (var (id, n) in new[] { ("DLG_H_SUPPORT", 1), ("DLG_H_MAGE", 2), ("DLG_U_SUPPORT", 3), ("DLG_U_MAGE", 4) })
            screen(id, d => d.Image($"IMG_{n}", (140, 160, 80, 80)).Text($"TXT_{n}", "", 0, 0, (100, 245, 160, 24)), 360, 460, 0, 0);
        Window("DLG_WAND_SCROLL", d =>
        {
            d.Cells("LBOX_SPELL_LIST", 235, 85).Image("IMG_SPELL").Text("TXT_AVAILABLE");
            foreach (var mana in Manas) d.Text("TXT_" + mana);
            d.Text("TXT_SPELL_INFO_2").Text("TXT_SPELL_STATS", "", 200, 60).Text("TXT_COST").Text("TXT_LABEL1")
                .Button("BTN_CAST_SPELL").Button("BTN_TRADE_SPELL").Button("BTN_CLOSE", Close);
        });
        Window("DLG_ITEM", d => d.Text("TXT_TITLE").Image("IMG_ITEM").Text("TXT_ITEM", "", 300, 60).Button("BTN_OK", Ok)
            .Button("BTN_YES").Button("BTN_NO"));
        // offers, gifts and trades
        Window("DLG_DIPLO_BOX", d => d.Image("IMG_FACE").Text("TXT_MESSAGE", "", 300, 100).Button("BTN_OK", Ok)
            .Button("BTN_OK2").Button("BTN_CANCEL", Cancel));
        Window("DLG_CHAT_AI", d => d.Image("IMG_FACE").Text("TXT_MESSAGE", "", 300, 100).Button("BTN_OK", Ok));
        Window("DLG_OFFER", d => d.Image("IMG_FACE2").Text("TXT_INFO", "", 300, 100).Image("IMG_TRADED_ITEM").Text("TXT_ITEM_NAME")
            .Text("TXT_GOLD").Button("BTN_ACCEPT").Button("BTN_CANCEL", Cancel));
        foreach (var id in new[] { "DLG_GIVE_RESOURCE", "DLG_GIVE_ITEM_SPELL" })
            Window(id, d =>
            {
                d.Text("TXT_ACTION").Text("TXT_INFO", "", 300, 60).Image("IMG_FACE1").Image("IMG_FACE2");
                if (id == "DLG_GIVE_ITEM_SPELL") d.Image("IMG_ITEM");
                d.Text("TXT_GOLD").Button("BTN_UP").Button("BTN_DOWN").Button("BTN_OK", Ok).Button("BTN_CANCEL", Cancel);
            });
        Window("DLG_TRADE_ITEM", d => d.Text("TXT_TITLE").List("TLBOX_CITY_LISTING").Cells("MLBOX_RINVENTORY", 200, 40)
            .Button("BTN_TRADE").Button("BTN_CLOSE", Close));
        // the thief
        Window("DLG_THIEF_ACTIONS", d => d.List("TLBOX_ACTIONS").Text("TXT_DESC", "", 300, 60).Image("IMG_ACTION")
            .Button("BTN_OK", Ok).Button("BTN_CANCEL", Cancel));
        foreach (var id in new[] { "DLG_STEAL_ITEM", "DLG_STEAL_SPELL" })
            Window(id, d => d.Text("TXT_CHOOSE_ITEM_STR").Cells("MLBOX_LIST", 200, 60).Button("BTN_YES", Ok).Button("BTN_CANCEL", Cancel));
        Window("DLG_ACTION_RESULT", d => d.Text("TXT_ACTION_RESULT").Image("IMG_ACTION").Text("TXT_ACTION_RESULT_2", "", 300, 60)
            .Button("BTN_YES", Ok));
        Window("DLG_THIEF_NOACTIONS", d => d.Text("TXT_MESSAGE", "", 300, 60).Button("BTN_OK", Ok));
        // the turn and the end
        Window("DLG_EVENT_POPUP", d => d.Image("IMG_LEFTSIDE").Image("IMG_RIGHTSIDE").Text("TXT_RIGHTSIDE", "", 300, 100)
            .Button("BTN_RIGHTSIDE", Ok));
        Window("DLG_TURNSUMMARY", d => d.Text("TXT_TITLE").Cells("LBOX_EVENTS", 400, 36).Button("BTN_OK", Ok));
        Window("DLG_UPGRADE_LEADER", d => d.Image("IMG_LEADER").Text("TXT_INSTRUCT", "", 300, 60).List("TLBOX_BONUS_LIST")
            .Text("TXT_INFO", "", 300, 60).Button("BTN_OK", Ok));
        Window("DLG_LEADER_PICKER", d => d.Cells("LBOX_LEADERS", 250, 95).Button("BTN_OK", Ok).Button("BTN_CANCEL", Cancel)
            .Button("BTN_MANAGESTACK"));
        Window("DLG_CARRY_ITEM_LEADER", d => d.Text("TXT_TITLE").Text("TXT_SELECTED_LEADER").Cells("LBOX_LEADER", 150, 146)
            .Text("TXT_LDR_INFO", "", 200, 60).Image("IMG_LEADER_KEEP").Text("TXT_LEADER_INFO", "", 200, 60).Cells("LBOX_ITEMS", 300, 40)
            .Cells("LBOX_ITEMS_KEEP", 40, 40).Button("BTN_CLOSE", Close));
    }

    /// <summary>The paperdoll's slot pictures, banner to boots.</summary>
    private static readonly string[] Slots = ["IMG_BANNER", "IMG_TOME", "IMG_BATTLE1", "IMG_BATTLE2", "IMG_ARTIFACT1", "IMG_ARTIFACT2", "IMG_BOOTS"];

    /// <summary>Interface frames: a background per screen (Dlg first) and the four button states.</summary>
    public static Ff Interf()
    {
        if (Backgrounds.Count == 0) Dlg();
        var ff = new Ff();
        foreach (var (bg, (w, h)) in Backgrounds.OrderBy(p => p.Key, StringComparer.Ordinal)) ff.Frame(bg, w, h, (24, 20, 16));
        return ff.Frame("BTN_N", 200, 32, (90, 70, 40)).Frame("BTN_H", 200, 32, (120, 95, 50))
            .Frame("BTN_P", 200, 32, (70, 55, 30)).Frame("BTN_D", 200, 32, (60, 60, 60));
    }

    /// <summary>Scene frames: the race and lord backdrops the menu logic names.</summary>
    public static Ff Scenes() => new Ff()
        .Frame("DLG_CHOOSE_RACE_GODHU_BG", 800, 600, (40, 50, 80)).Frame("DLG_CHOOSE_RACE_GODUN_BG", 800, 600, (50, 40, 60))
        .Frame("DLG_CHOOSE_LORD_HUMAN_BG", 800, 600, (40, 50, 80)).Frame("DLG_CHOOSE_LORD_UNDEAD_BG", 800, 600, (50, 40, 60))
        .Frame("CAPITAL_HU_BG", 800, 600, (40, 50, 80)).Frame("CAPITAL_HU_GUILD", 80, 80, (90, 90, 120))
        .Frame("CAPITAL_UN_BG", 800, 600, (50, 40, 60)).Frame("CAPITAL_UN_GUILD", 80, 80, (90, 70, 90));

    /// <summary>Menu pictures: race icons, lord faces and a two-frame face animation.</summary>
    public static Ff MenuImages()
    {
        var ff = new Ff().Frame("GODHU", 64, 32, (200, 180, 60)).Frame("GODUN", 64, 32, (120, 160, 120));
        foreach (var code in new[] { "HU", "UN" })
            for (int face = 0; face < 4; face++)
                ff.Frame($"FACE_{code}_{face}", 100, 120, ((byte)(100 + face * 30), 90, 80));
        return ff.Anim("FACE_HU_0_TURN", "FACE_HU_0", "FACE_HU_1");
    }
}
