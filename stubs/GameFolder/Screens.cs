// Stand-in generator for the original game's installed folder: the menu dialogs (Interf.dlg) and their blank pictures.
using System.Text;

namespace GameFolder;

/// <summary>
/// The screens of the main-menu path with the element ids their logic uses. Lines are
/// "KIND ID,x1,y1,x2,y2,..." inside "DIALOG ID,x1,y1,x2,y2,background,cursor" ... BEGIN ... END.
/// </summary>
internal static class Screens
{
    private const string Style = @"\fNormal;\hC;\vC;";
    private static readonly Dictionary<string, (int W, int H)> Backgrounds = [];

    private sealed class Dialog(StringBuilder text, string id)
    {
        private int _row;

        private (int, int, int, int) Next(int w = 200, int h = 32)
        {
            int column = _row / 14, row = _row++ % 14;
            return (40 + column * 240, 60 + row * 38, 40 + column * 240 + w, 60 + row * 38 + h);
        }

        /// <summary>A line with its own place.</summary>
        public Dialog Place(string kind, string element, int x, int y, int w, int h, string rest)
        {
            text.Append($"\t{kind}\t{element},{x},{y},{x + w},{y + h},{rest}\r\n");
            return this;
        }

        public Dialog Button(string element, string textId = "")
        {
            var (a, b, c, d) = Next();
            text.Append($"\tBUTTON\t{element},{a},{b},{c},{d},BTN_N,BTN_H,BTN_P,BTN_D,{textId},0,0\r\n");
            return this;
        }

        public Dialog Text(string element, string textId = "", int w = 200, int h = 32)
        {
            var (a, b, c, d) = Next(w, h);
            text.Append($"\tTEXT\t{element},{a},{b},{c},{d},{Style},{textId}\r\n");
            return this;
        }

        public Dialog Image(string element, string image = "")
        {
            var (a, b, c, d) = Next(64, 32);
            text.Append($"\tIMAGE\t{element},{a},{b},{c},{d},{image},\r\n");
            return this;
        }

        public Dialog Toggle(string element, string textId = "")
        {
            var (a, b, c, d) = Next();
            text.Append($"\tTOGGLE\t{element},{a},{b},{c},{d},BTN_N,BTN_H,BTN_P,BTN_D,BTN_P,BTN_P,BTN_D,{textId},0\r\n");
            return this;
        }

        public Dialog Radio(string element, params string[] members)
        {
            foreach (var m in members) Toggle(m);
            text.Append($"\tRADIO\t{element},{string.Join(',', members)}\r\n");
            return this;
        }

        public Dialog Spin(string element)
        {
            var (a, b, c, d) = Next();
            text.Append($"\tSPIN\t{element},{a},{b},{c},{d},,,{Style},\r\n");
            return this;
        }

        public Dialog Edit(string element)
        {
            var (a, b, c, d) = Next();
            text.Append($"\tEDIT\t{element},{a},{b},{c},{d},{Style}\r\n");
            return this;
        }

        /// <summary>A text list with its scroll buttons.</summary>
        public Dialog List(string element)
        {
            var (a, b, c, d) = Next(200, 32 + 38 * 3);
            _row += 3;
            text.Append($"\tTLBOX\t{element},{a},{b},{c},{d},0,0,0,BTN_{element}_UP,BTN_{element}_DOWN,,,,,,{Style},{Style}\r\n");
            return Button($"BTN_{element}_UP").Button($"BTN_{element}_DOWN");
        }
    }

    public static string Dlg()
    {
        var text = new StringBuilder("; stand-in generator for the original game's installed folder: menu dialogs\r\n");
        void Screen(string id, Action<Dialog> body, int w = 800, int h = 600)
        {
            Backgrounds[id + "_BG"] = (w, h);
            text.Append($"DIALOG\t{id},0,0,{w},{h},{id}_BG,\r\nBEGIN\r\n");
            body(new Dialog(text, id));
            text.Append("END\r\n\r\n");
        }
        Screen("DLG_MAIN_MENU", d => d.Button("BTN_SINGLE_PLAYER", "X900TG0204").Button("BTN_HOTSEAT", "X900TG0205")
            .Button("BTN_INTRO").Button("BTN_CREDITS").Button("BTN_QUIT", "X900TG0203"));
        Screen("DLG_SINGLE_PLAYER", d => d.Button("BTN_NEW_SKIRMISH", "X900TG0200").Button("BTN_NEW_TOURNEMENT")
            .Button("BTN_LOAD", "X900TG0201").Button("BTN_BACK", "X900TG0206"));
        Screen("DLG_HOTSEAT", d => d.Button("BTN_NEW_SKIRMISH", "X900TG0200").Button("BTN_LOAD", "X900TG0201")
            .Button("BTN_BACK", "X900TG0206"));
        Screen("DLG_CHOOSE_SKIRMISH", d => d.List("TLBOX_GAME_SLOT").Text("TXT_DESCRIPTION", "", 200, 100).Text("TXT_MAP_SIZE")
            .Image("IMG_RACE_1").Image("IMG_RACE_2").Image("IMG_RACE_3").Image("IMG_RACE_4")
            .Button("BTN_LOAD", "X900TG0209").Button("BTN_BACK", "X900TG0206"));
        Screen("DLG_CHOOSE_RACE", d => d.Image("IMG_WATER").Image("IMG_FIREFLY").Text("TXT_RACE_DESC", "", 300, 60)
            .Button("BTN_PREV", "X100TA0128").Button("BTN_NEXT", "X100TA0129").Button("BTN_OK", "X900TG0207")
            .Button("BTN_BACK", "X900TG0206"));
        Screen("DLG_CHOOSE_LORD", d => d.Text("TXT_TITLE").Edit("EDIT_LORD_NAME").Button("BTN_FACE")
            .Radio("RAD_LORD", "TOG_LORD_WARRIOR", "TOG_LORD_MAGE", "TOG_LORD_DIPLOMAT").Text("TXT_LORD_TYPE", "", 300, 60)
            .Radio("RAD_DIFF", "TOG_DIFF_EASY", "TOG_DIFF_AVERAGE", "TOG_DIFF_HARD", "TOG_DIFF_VERYHARD").Text("TXT_DIFF")
            .Button("BTN_IMPORT_LEADER").Text("TXT_IMPORT_NAME").Button("BTN_OK", "X900TG0207").Button("BTN_BACK", "X900TG0206"));
        Screen("DLG_SCENARIO_BRIEFING", d => d.Image("IMG_BRIEFING").Text("TXT_DESC", "", 300, 100)
            .Text("TXT_TEXT_SCROLL", "", 300, 100).Button("BTN_SCROLL_UP").Button("BTN_SCROLL_DOWN")
            .Button("BTN_CONTINUE", "X900TG0210").Button("BTN_REPLAY").Button("BTN_BACK", "X900TG0206"));
        Screen("DLG_LOAD", d => d.List("TLBOX_GAME_LIST").Text("TXT_DESCRIPTION", "", 200, 100)
            .Button("BTN_LOAD", "X900TG0201").Button("BTN_BACK", "X900TG0206"));
        Screen("DLG_OPTIONS", d =>
        {
            foreach (var b in "ACKNOLEFT ACKNORIGHT AUDIRGN_LEFT AUDIRGN_RIGHT BATSPEED_LEFT BATSPEED_RIGHT FX_LEFT FX_RIGHT MUSIC_LEFT MUSIC_RIGHT OPPONENT_LEFT OPPONENT_RIGHT PLAYER_LEFT PLAYER_RIGHT SCROLL_LEFT SCROLL_RIGHT HIGHEND LOWEND EXPORT LOAD SAVE QUIT BACK".Split(' '))
                d.Button("BTN_" + b);
            foreach (var s in "ACKNO AUDIORGN BATTLE_SPEED FX_VOLUME MOVEMENT_SPEED MUSIC_VOLUME OPPONENT_SPEED SCROLL_SPEED".Split(' '))
                d.Spin("SPIN_" + s);
            foreach (var t in "ANIMISO AUTOSAVE BATTLEANIM CONFIRM_EOT FLIPBATTLE HIGHALPHA INVERSEDPALMAP ISOCLOUDS ISOHIGHLIGHT LOWENDVIDCARD PATHBATTLE PLAYAIISOANIM SHOWTURNSUMMARY SMOOTHSCROLL STACKSMOOTHSCROLL".Split(' '))
                d.Toggle("TOG_" + t).Text("TXT_" + t);
            foreach (var t in "ACKNO AUDIORGN BATTLE_SPEED FX_VOLUME GAMESETTINGS GRAPHICS HELP MUSIC_VOLUME OPPONENT_MOVEMENT PERFORMANCE SCROLL_SPEED SOUNDMUSIC TITLE UNIT_MOVEMENT".Split(' '))
                d.Text("TXT_" + t);
        });
        // the map screen: the map frame and the frames its panels sit in
        Screen("DLG_ISO_VIEW", d => d.Place("IMAGE", "IMG_MAIN", 0, 0, 600, 600, ",").Place("IMAGE", "IMG_PALETTE", 600, 0, 200, 400, ",")
            .Place("IMAGE", "IMG_RESOURCE", 600, 400, 200, 200, ","));
        Screen("DLG_ISO", d => d.Place("TEXT", "TXT_CHAT_AREA", 10, 10, 380, 60, Style + ","), 400, 80);
        Screen("DLG_ISO_PAL", d => d.Place("IMAGE", "IMG_PALMAP", 10, 10, 180, 120, ",")
            .Place("BUTTON", "BTN_REPORT", 10, 140, 56, 32, "BTN_N,BTN_H,BTN_P,BTN_D,,0,0")
            .Place("BUTTON", "BTN_QUESTLOG", 72, 140, 56, 32, "BTN_N,BTN_H,BTN_P,BTN_D,,0,0")
            .Place("BUTTON", "BTN_OPTIONS", 134, 140, 56, 32, "BTN_N,BTN_H,BTN_P,BTN_D,,0,0"), 200, 200);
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
            foreach (var b in "CAPITAL CONT_MOVE DIPLOMACY DROP_ROD END_TURN EXCHANGE GUARD NEXT_LEADER OPTIONS WAND_SCROLL".Split(' '))
                d.Place("BUTTON", "BTN_" + b, 10 + n % 2 * 95, 230 + n++ / 2 * 34, 85, 30,
                    $"BTN_N,BTN_H,BTN_P,BTN_D,{(b == "END_TURN" ? "X900TG0211" : "")},0,0");
            d.Place("IMAGE", "IMG_LEADER", 50, 10, 100, 120, ",").Place("TEXT", "TXT_LEADER_NAME", 10, 135, 180, 24, Style + ",")
                .Place("TEXT", "TXT_LEADER_STATS", 10, 160, 180, 40, Style + ",").Place("TEXT", "TXT_TURNNB", 10, 202, 180, 24, Style + ",");
        }, 200, 400);
        Screen("DLG_MESSAGE_BOX", d => d.Text("TXT_INFO", "", 300, 100).Button("BTN_OK").Button("BTN_YES").Button("BTN_NO"));
        Screen("DLG_CINEMATIC", d => d.Image("IMG_FULL").Image("IMG_ANIM").Image("IMG_ANIM_OVER"));
        return text.ToString();
    }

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
