/*
 * Drives the main menu end to end. Each test runs the host on the fixture's game folder with a
 * scripted `--input` of waits, keys, clicks and typing, then searches the combined output for
 * `flow step=` and `game scenario=` lines. The helpers depend on each other in a fixed way.
 * `Imported` makes sure a first run has copied the game into the user folder, because `Keeper` and
 * the options check read that copy from `Data`. `Ldr` and `Csg` build the binary leader and
 * campaign files that the host and the stores read. Folders from `Fresh` keep each test's leaders,
 * packs and saves apart.
 */
using System.Buffers.Binary;
using System.Text;
using D2.Data.Game;
using D2.Data.Import;
using D2.Data.Leaders;
using D2.Data.Map;
using D2.Data.Menu;
using D2.Data.Play;
using D2.Data.Ui;

namespace D2.Tests;

/// <summary>The main menu's jobs as the engine host runs them on the stand-in game with an
/// <c>--input</c> script: intro and credits, quitting, settings, hotseat, a saga, a custom
/// campaign, a stored leader, a saved game, and the exported leaders and campaign packs brought in
/// at the menu's start.</summary>
[Collection("GodotHost")]
public class MenuJobTests(StandInGame game) : IClassFixture<StandInGame>
{
    /// <summary>
    /// All runs share this one user folder, so an import done by one test is there for the next;
    /// only the leader, campaign and save folders come fresh.
    /// </summary>
    string User => Path.Combine(game.UserDir, "menu");
    string Data => Path.Combine(User, "game", "data");

    (int Code, string Output) Host(params string[] args)
    {
        // The `--quit-after 600` option goes before `--` and the test's own arguments after it.
        // Standard error is joined onto the output so that refusals and failures printed there can
        // be found too.
        var (code, output, error) = StandInGame.Host(game.GameDir, User, ["--quit-after", "600", "--", .. args]);
        return (code, output + error);
    }

    /// <summary>A temp folder of this run, made empty.</summary>
    string Fresh(string name)
    {
        var dir = Path.Combine(game.UserDir, name);
        // Deleting the folder first means a rerun or an earlier test cannot leave files behind,
        // such as a second pack that would change a count of 1.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>The stand-in game imported into the user folder (the first start does it).</summary>
    void Imported()
    {
        // The import only happens when the copy is not yet complete, so this costs one short host
        // run at most. If that run fails, the test fails here rather than on missing data later.
        if (!GameImporter.IsComplete(Path.Combine(User, "game"))) Assert.Equal(0, Host("--input", "wait 2").Code);
    }

    /// <summary>
    /// `Single` throws if no line or more than one line matches, so a step that was skipped or
    /// logged twice fails the test. The trailing space stops `step=1` from also matching `step=10`.
    /// In every script below, step n is the script's nth action: in `wait 2;click BTN_QUIT` the
    /// quit is step 2.
    /// </summary>
    static string Step(string output, int n) =>
        output.Split('\n').Single(l => l.StartsWith($"flow step={n} ", StringComparison.Ordinal));

    static string GameLine(string output) =>
        output.Split('\n').Single(l => l.StartsWith("game scenario=", StringComparison.Ordinal));

    /// <summary>
    /// Five actions reach a new skirmish's lord screen, so a script that appends to this starts at
    /// step 6.
    /// </summary>
    const string NewSkirmish = "wait 2;click BTN_SINGLE_PLAYER;click BTN_NEW_SKIRMISH;click BTN_LOAD;click BTN_OK";

    [Fact]
    public void TheIntroPlaysAtStartThenTheMenuShowsCreditsAndTheIntroAgain()
    {
        // The nine actions line up with the steps checked below: key, wait, key, wait, credits
        // (5), click (6), intro button (7), click (8), wait (9).
        var (code, output) = Host("--intro", "--input",
            "key 27;wait 1000;key 27;wait 1000;click BTN_CREDITS;click 5,5;click BTN_INTRO;click 5,5;wait 1000");
        Assert.True(code == 0, output);
        Assert.Contains(" stack=DLG_CINEMATIC ", Step(output, 1));
        Assert.Contains(" stack=DLG_MAIN_MENU ", Step(output, 4));
        Assert.Contains(" stack=DLG_MAIN_MENU>DLG_CREDITS ", Step(output, 5));
        // The click at 5,5 closes the credits and leaves the main menu as the only screen.
        Assert.Contains(" go=Close:- stack=DLG_MAIN_MENU ", Step(output, 6));
        Assert.Contains(" stack=DLG_CINEMATIC ", Step(output, 8));
        // The click at step 8 leaves the intro playing. Only after the final wait does it go back
        // to the main menu.
        Assert.Contains(" go=Goto:DLG_MAIN_MENU stack=DLG_MAIN_MENU ", Step(output, 9));
    }

    [Fact]
    public void QuitOnTheMainMenuEndsTheProgramAndNoStepRunsAfterIt()
    {
        var (code, output) = Host("--input", "wait 2;click BTN_QUIT");
        Assert.True(code == 0, output);
        // Step 2 is the quit itself: the stack is empty and `quit=1`.
        Assert.Contains(" go=Close:- stack=- phase=Menu quit=1 ", Step(output, 2));

        (code, output) = Host("--input", "wait 2;click BTN_QUIT;click BTN_OPTIONS");
        // The same quit followed by one more click ends with exit code 1 instead of 0, and the
        // extra click never runs as step 3.
        Assert.Equal(1, code);
        Assert.DoesNotContain("flow step=3 ", output);
    }

    [Fact]
    public void SettingsChangedFromTheMenuStayForTheNextOpeningAndAreSaved()
    {
        var (code, output) = Host("--probe", "SPIN_FX_VOLUME", "--input",
            "wait 2;click BTN_OPTIONS;click BTN_FX_LEFT;click BTN_OK;click BTN_OPTIONS");
        Assert.True(code == 0, output);
        // `--probe` logs the volume spinner each time the options screen shows. The first line is
        // from before the left arrow, the second from after it, and the last from the second
        // opening; so the new value must differ from the first and match the last.
        var probes = output.Split('\n').Where(l => l.StartsWith("probe screen=DLG_OPTIONS", StringComparison.Ordinal)).ToList();
        Assert.NotEqual(probes[0], probes[1]);
        Assert.Equal(probes[1], probes[^1]);

        // The menu's options logic hands every change to the app, which writes the settings file.
        var file = Path.Combine(Fresh("settings"), "settings.json");
        // `SettingsChanged` is the only route by which a change reaches the file; without it the
        // volume would drop in memory while the file stayed untouched.
        var context = new MenuContext(GameCatalog.Load(Path.Combine(Data, "game")), new Dictionary<string, string>(),
            new NewGameSetup(), "user") { SettingsChanged = s => s.Save(file) };
        var logic = MenuLogic.For("DLG_OPTIONS", context)!;
        var ui = new UiScreenState(logic.Shape(UiScreens.Load(Path.Combine(Data, "ui", "screens.json"))
            .Single(s => s.Id == "DLG_OPTIONS")));
        logic.Open(ui);
        var before = context.Settings.FxVolume;
        // The press and release land one pixel inside the arrow's rectangle, so the click counts
        // as on the button even at its edge.
        var r = ui.Screen.Elements.Single(e => e.Id == "BTN_FX_LEFT").Rect;
        ui.Press(r.X + 1, r.Y + 1);
        // A release can yield several events or none, and the logic only sees the ones passed to
        // `Handle`.
        foreach (var e in ui.Release(r.X + 1, r.Y + 1)) logic.Handle(e, ui);
        Assert.True(context.Settings.FxVolume < before);
        Assert.Equal(context.Settings.FxVolume, MapSettings.Load(file).FxVolume);
    }

    [Fact]
    public void AHotseatGameNeedsTwoNamedHumansThenStartsFromTheLobby()
    {
        // The first OK in the lobby comes before any human is named and is refused (steps 5 and
        // 6). Two player slots are then switched and named, and OK at step 11 starts the game.
        var (code, output) = Host("--input", "wait 2;click BTN_HOTSEAT;click BTN_NEW_GAME;click BTN_LOAD;click BTN_OK;"
            + "click BTN_OK;click TOG_PLAYERTYPE_1;type Anna;click TOG_PLAYERTYPE_2;type Boris;click BTN_OK");
        Assert.True(code == 0, output);
        // The refusal is checked by its message id and by the message box stacked on the lobby at
        // step 5.
        Assert.Contains("flow refusal DLG_HOTSEAT_LOBBY.BTN_OK message=X006TA0032", output);
        Assert.Contains(">DLG_HOTSEAT_LOBBY>DLG_MESSAGE_BOX ", Step(output, 5));
        Assert.Contains(" go=Goto:CMenuHotseatLobbyLoaderInterf stack=GAME phase=Game ", Step(output, 11));
        Assert.Contains(" from=new ", GameLine(output));
        // The game line names the first human typed, Anna.
        Assert.Contains(" name=Anna ", GameLine(output));
    }

    [Fact]
    public void ANewSagaStartsOnItsRacesFirstChapter()
    {
        // The stand-in game's empire saga, its one chapter from the Scens tables. Without a saga the race
        // screen offers nothing and no game can start.
        var (code, output) = Host("--input",
            "wait 2;click BTN_SINGLE_PLAYER;click BTN_NEW_TOURNEMENT;click BTN_OK;click BTN_OK;click BTN_CONTINUE");
        Assert.True(code == 0, output);
        Assert.Contains(" go=Goto:DLG_STRATEGIC stack=GAME ", Step(output, 6));
        Assert.Contains(" from=new ", GameLine(output));
        Assert.Contains(" race=G000RR0000 ", GameLine(output));
        // The game line must start with this scenario id, which checks both the chosen chapter and
        // where the line begins.
        Assert.StartsWith("game scenario=First_Banner ", GameLine(output));
    }

    [Fact]
    public void ExportedLeadersAndCampaignPacksOfTheOriginalGameAreBroughtInOnceAtTheMenusStart()
    {
        // By default they come from the original game's Exports and Campaign folders.
        Imported();
        // The Exports folder is already there, since `Csg` reads the chapter scenario from it. The
        // Campaign folder is created here because it might not exist.
        var (ldr, csg) = (Path.Combine(game.GameDir, "Exports"), Directory.CreateDirectory(Path.Combine(game.GameDir, "Campaign")).FullName);
        File.WriteAllBytes(Path.Combine(ldr, "Hero.ldr"), Ldr("Hero", 0, 0x60001, 3));
        // A hundred zero bytes make a file that does not import, so `imported=1` shows it was
        // passed over without stopping the other import.
        File.WriteAllBytes(Path.Combine(ldr, "Broken.ldr"), new byte[100]);
        File.WriteAllBytes(Path.Combine(csg, "Pack.csg"), Csg("Pack", 0, "TWOBANNERS.sg"));
        string[] args = ["--leaders", Fresh("leaders"), "--campaigns", Fresh("campaigns"), "--input", "wait 2"];

        var (code, output) = Host(args);
        Assert.True(code == 0, output);
        Assert.Contains("leaders imported=1", output);
        Assert.Contains("campaigns imported=1", output);
        // `args[1]` and `args[3]` are the fresh leader and campaign folders given after
        // `--leaders` and `--campaigns`.
        Assert.Equal("Hero", LeaderStore.List(args[1]).Single().Leader.Name);
        Assert.Equal("Pack", CampaignStore.List(args[3]).Single().Name);

        (code, output) = Host(args);
        Assert.True(code == 0, output);
        Assert.DoesNotContain("imported=", output);
    }

    [Fact]
    public void ACustomCampaignStartsOnItsFirstChapterWithItsRace()
    {
        var csg = Fresh("custom-csg");
        File.WriteAllBytes(Path.Combine(csg, "Pack.csg"), Csg("Pack", 0, "TWOBANNERS.sg"));
        // `--csg` points the import at the folder holding the one pack. The probe on `TXT_QTY`
        // then shows how many packs the custom campaign screen lists.
        var (code, output) = Host("--csg", csg, "--campaigns", Fresh("custom"), "--probe", "TXT_QTY", "--input",
            "wait 2;click BTN_SINGLE_PLAYER;click BTN_CUSTOM_TOURNEMENT;click BTN_LOAD;click BTN_OK;click BTN_OK;click BTN_CONTINUE");
        Assert.True(code == 0, output);
        // The count of 1 shows the pack came in and nothing else did, since both folders are
        // fresh.
        Assert.Contains("probe screen=DLG_NEW_CUSTOM_TOURNEMENT id=TXT_QTY text=1 ", output);
        Assert.Contains(" go=Goto:DLG_STRATEGIC stack=GAME ", Step(output, 7));
        Assert.Contains(" from=new ", GameLine(output));
        Assert.Contains(" race=G000RR0000 ", GameLine(output));
    }

    [Fact]
    public void ASkirmishChosenAfterBackingOutOfACustomCampaignKeepsNoneOfItsPicks()
    {
        // The pack is the undead's: its race limit would leave only them on the race screen.
        var csg = Fresh("back-csg");
        // The pack is given race 1 instead of the 0 used elsewhere, so any limit it leaves behind
        // would change which race the skirmish can end up with.
        File.WriteAllBytes(Path.Combine(csg, "Pack.csg"), Csg("Pack", 1, "TWOBANNERS.sg"));
        var (code, output) = Host("--csg", csg, "--campaigns", Fresh("back"), "--input",
            "wait 2;click BTN_SINGLE_PLAYER;click BTN_CUSTOM_TOURNEMENT;click BTN_LOAD;click BTN_BACK;click BTN_BACK;"
            + "click BTN_NEW_SKIRMISH;click BTN_LOAD;click BTN_NEXT_RACE;click BTN_OK;click BTN_OK;click BTN_CONTINUE");
        Assert.True(code == 0, output);
        // After two backs (steps 5 and 6) only the main menu and single player screens remain,
        // before the skirmish is picked.
        Assert.Contains(" stack=DLG_MAIN_MENU>DLG_SINGLE_PLAYER ", Step(output, 6));
        // The output goes into the assertion's message, so a failure shows the whole run.
        Assert.True(GameLine(output).Contains(" race=G000RR0000 ", StringComparison.Ordinal), output);
    }

    [Fact]
    public void AStoredLeaderPickedOnTheLordScreenGoesIntoTheNewGame()
    {
        var leaders = Fresh("stored");
        // The leader is saved through `LdrFile.Read`, so the bytes from `Ldr` must parse, or this
        // line throws before the host runs.
        LeaderStore.Save(leaders, LdrFile.Read(Ldr("Hero", 0, 0x60001, 3)));
        // The coordinate click at 140,100 is made on the import screen. The message box at step 8
        // is answered with YES, and the probe shows the lord screen's import name as Hero.
        var (code, output) = Host("--leaders", leaders, "--probe", "TXT_IMPORT_NAME", "--input",
            NewSkirmish + ";click BTN_IMPORT_LEADER;click 140,100;click BTN_OK;click BTN_YES;click BTN_OK;click BTN_CONTINUE");
        Assert.True(code == 0, output);
        Assert.Contains(">DLG_CHOOSE_LORD>DLG_IMPORT_LEADER>DLG_MESSAGE_BOX ", Step(output, 8));
        Assert.Contains("probe screen=DLG_CHOOSE_LORD id=TXT_IMPORT_NAME text=Hero ", output);
        Assert.Contains(" go=Goto:DLG_STRATEGIC stack=GAME ", Step(output, 11));
    }

    [Fact]
    public void ASavedGameLoadedFromTheMenuOpensOnItsBriefingThenPlays()
    {
        var saves = Fresh("saves");
        GameSave.Write(SaveSlots.PathFor(saves, "Keep"), Keeper().State, "Keep");
        // A file with the save extension but text that is not a save sits beside the real one. The
        // list below shows `items=1`, so the bad file is left out.
        File.WriteAllText(Path.Combine(saves, "junk.d2save"), "not a save");

        var (code, output) = Host("--saves", saves, "--probe", "TLBOX_GAME_LIST", "--input",
            "wait 2;click BTN_SINGLE_PLAYER;click BTN_LOAD_SKIRMISH;click BTN_LOAD;click BTN_CONTINUE");
        Assert.True(code == 0, output);
        // The probe line is matched as a prefix, and `items=1@0` must appear in it.
        Assert.Contains("probe screen=DLG_LOAD id=TLBOX_GAME_LIST text=- frame=- video=- items=1@0", output);
        Assert.Contains("load briefing save=Keep.d2save scenario=TWOBANNERS", output);
        Assert.Contains(" stack=DLG_SCENARIO_BRIEFING phase=Game ", Step(output, 4));
        Assert.Contains(" from=save ", GameLine(output));
        Assert.Contains(" name=Keeper ", GameLine(output));

        // The hotseat menu's load takes only games of two humans or more.
        (code, output) = Host("--saves", saves, "--input", "wait 2;click BTN_HOTSEAT;click BTN_LOAD_GAME;click BTN_LOAD");
        Assert.True(code == 0, output);
        Assert.Contains("flow refusal DLG_LOAD.BTN_LOAD message=X006TA0033", output);
        Assert.Contains(" stack=DLG_MAIN_MENU>DLG_HOTSEAT>DLG_LOAD>DLG_MESSAGE_BOX ", Step(output, 4));
    }

    [Fact]
    public void AWonGameShowsItsEndThenLeadsBackToTheMenu()
    {
        var saves = Fresh("won");
        var session = Keeper();
        // The save is changed before writing: the active human is set as winner, so loading it
        // goes straight to the game's end.
        GameSave.Write(SaveSlots.PathFor(saves, "Won"), session.State with { Info = session.State.Info with { Winner = session.ActiveHuman } }, "Won");

        // `--clicks` answers windows as they appear, in order: BTN_NO to the first and BTN_CLOSE
        // to the next. Swapping them would answer the wrong window. `--check` is passed as well.
        var (code, output) = Host("--saves", saves, "--check", "--clicks", "window:BTN_NO;window:BTN_CLOSE", "--input",
            "wait 2;click BTN_SINGLE_PLAYER;click BTN_LOAD_SKIRMISH;click BTN_LOAD");
        Assert.True(code == 0, output);
        // The winner and the viewer are both the saved active human, which is why `won=1`.
        Assert.Contains($"game over winner={session.ActiveHuman} viewer={session.ActiveHuman} won=1", output);
        // The leader export is offered first; declined, the epilogue follows.
        Assert.Contains("export ask answer=BTN_NO", output);
        Assert.Contains("window DLG_END_WIN_LOSE_.BTN_CLOSE ", output);
        Assert.Contains("game over closed → menu", output);
    }

    /// <summary>A new game of the imported stand-in scenario, as a save keeps it.</summary>
    GameSession Keeper()
    {
        Imported();
        // `Single` requires the imported catalog to hold exactly one scenario. The catalog is
        // loaded twice, once for the setup and once for `NewGame.Begin`.
        var setup = new NewGameSetup { Scenario = GameCatalog.Load(Path.Combine(Data, "game")).Scenarios.Single(), LordName = "Keeper" };
        return NewGame.Begin(ScenarioFile.Read(Path.Combine(Data, "scenarios", "TWOBANNERS.json")), setup,
            GameCatalog.Load(Path.Combine(Data, "game")), GameBook.Load(Path.Combine(Data, "rules")), MapArtData.Empty);
    }

    /// <summary>An exported leader file as the reader takes it: a body of the leader's fields,
    /// stored inverted after the tag, version 6 and the sum of the stored bytes.</summary>
    static byte[] Ldr(string name, int race, int unit, int level)
    {
        // The body is built with `BinaryWriter`, which writes each int as four little-endian
        // bytes.
        var body = new MemoryStream();
        var w = new BinaryWriter(body);
        // Each string is written as an int length followed by its ASCII bytes, with no terminator:
        // "Hero" becomes 4, 0, 0, 0 and then four letters.
        void Str(string s) { w.Write(s.Length); w.Write(Encoding.ASCII.GetBytes(s)); }
        Str(name); w.Write(race); w.Write(unit);
        // level, leadership, xp, next xp, battles, hit points, armour, attack id, second attack id
        foreach (var v in new[] { level, 3, 0, 100, 0, 150, 0, 0, 0 }) w.Write(v);
        // attack class, name, power, level, damage, source, initiative, reach
        w.Write(1); Str("Sword");
        foreach (var v in new[] { 80, 1, 50, 0, 50, 1 }) w.Write(v);
        // The empty string is written as just its length, 0.
        Str(""); w.Write(0); w.Write((byte)0); w.Write(20); w.Write(3); w.Write(0); w.Write((byte)0);
        // six lists of immunities, wards, abilities and modifiers, the equipment, the upgrades
        for (int i = 0; i < 8; i++) w.Write(0);
        var raw = body.ToArray();
        // The file is a 14-byte head (6-byte tag, int version at offset 6, uint sum at offset 10)
        // followed by a fixed 4096-byte body. The body must be shorter than 4096 bytes or its end
        // is lost.
        var file = new byte[14 + 4096];
        "D2LDR\0"u8.CopyTo(file);
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(6), 6);
        // Every stored byte is 0xFF minus the raw byte, and the padding past the body is raw zero,
        // so it is stored as 0xFF. A raw 0x03 becomes 0xFC.
        for (int i = 0; i < 4096; i++) file[14 + i] = (byte)(0xFF - (i < raw.Length ? raw[i] : 0));
        // The sum covers all 4096 stored bytes. At most 4096 × 255 = 1,044,480, so it fits in the
        // uint.
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(10), (uint)file.Skip(14).Sum(b => b));
        return file;
    }

    /// <summary>A campaign pack as the reader takes it: an MQDB container whose records are the
    /// file list, HEADER.CPN, ORDER.CPN and one chapter, the stand-in game's own scenario.</summary>
    byte[] Csg(string name, int race, string chapter)
    {
        // The header is 340 zeroed bytes with fields at fixed offsets: name from 4, author
        // "Tester" from 293, race int at 328, and the int 2 at 332. A name is written without a
        // length, so the zeros after it end it.
        var header = new byte[340];
        Encoding.ASCII.GetBytes(name).CopyTo(header, 4);
        Encoding.ASCII.GetBytes("Tester").CopyTo(header, 293);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(328), race);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(332), 2);
        // The order record holds a count of 1 as a little-endian int, then the chapter file name
        // ending in a zero byte.
        byte[] order = [1, 0, 0, 0, .. Encoding.ASCII.GetBytes(chapter), 0];
        (string Name, byte[] Data)[] files = [("HEADER.CPN", header), ("ORDER.CPN", order),
            (chapter, File.ReadAllBytes(Path.Combine(game.GameDir, "Exports", chapter)))];
        // The listing is a count followed by one 260-byte entry per file: the name in the first
        // 256 bytes, then the record id. For three files that is 4 + 780 = 784 bytes.
        var listing = new byte[4 + files.Length * 260];
        BinaryPrimitives.WriteInt32LittleEndian(listing, files.Length);
        for (int i = 0; i < files.Length; i++)
        {
            Encoding.ASCII.GetBytes(files[i].Name).CopyTo(listing, 4 + i * 260);
            // Record ids start at 10, so HEADER.CPN is 10, ORDER.CPN 11 and the chapter 12. The
            // same 10 + i is used when the records are written, so listing and records agree.
            BinaryPrimitives.WriteInt32LittleEndian(listing.AsSpan(4 + i * 260 + 256), 10 + i);
        }
        var db = new MemoryStream();
        // The container opens with "MQDB" and 24 zero bytes, a 28-byte head.
        db.Write([.. "MQDB"u8, .. new byte[24]]);
        // `Prepend` puts the listing first, under id 2, followed by the three files in listing
        // order.
        foreach (var (id, data) in files.Select((f, i) => (10 + i, f.Data)).Prepend((2, listing)))
        {
            var head = new byte[28];
            "MQRC"u8.CopyTo(head);
            // Each record head is "MQRC" followed by ints at 8 (id), 12 and 16 (the data length,
            // twice) and 20 (the value 1). The data follows straight after, with no padding.
            foreach (var (at, v) in new[] { (8, id), (12, data.Length), (16, data.Length), (20, 1) })
                BinaryPrimitives.WriteInt32LittleEndian(head.AsSpan(at), v);
            db.Write(head);
            db.Write(data);
        }
        return db.ToArray();
    }
}
